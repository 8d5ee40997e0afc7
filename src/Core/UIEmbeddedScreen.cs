using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.Core
{
    /// <summary>
    /// Shared initialization for UXML screen roots embedded below another
    /// UIDocument. Embedded roots get a marker class and absolute positioning
    /// so they can fill the parent panel; standalone documents keep the
    /// root's natural UXML size.
    /// </summary>
    public static class UIEmbeddedScreen
    {
        public const string k_EmbeddedClass = "ja-embedded-screen";

        public static bool Apply(UIDocument document)
        {
            // A missing document or root counts as not embedded.
            if (document == null || document.rootVisualElement == null)
                return false;

            bool embedded = document.parentUI != null;
            var root = document.rootVisualElement;
            // A false value removes the class, so reapplying on a standalone document clears a
            // stale marker.
            root.EnableInClassList(k_EmbeddedClass, embedded);
            if (embedded)
                root.style.position = Position.Absolute;
            return embedded;
        }
    }
}
