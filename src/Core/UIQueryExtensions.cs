using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.Core
{
    /// <summary>
    /// Small query helpers shared by UI Toolkit screen controllers.
    /// </summary>
    public static class UIQueryExtensions
    {
        /// <summary>
        /// Queries a mandatory element from a UXML root and reports missing names clearly.
        /// </summary>
        public static T Require<T>(this VisualElement root, string elementName, string owner) where T : VisualElement
        {
            // A null root yields null and logs an error instead of throwing.
            var element = root?.Q<T>(elementName);
            if (element == null)
                Debug.LogError($"[{owner}] UXML-Element '{elementName}' ({typeof(T).Name}) fehlt.");
            // Still returns null after logging, so callers should check the results with AllFound.
            return element;
        }

        /// <summary>
        /// Returns true only when every supplied element was found.
        /// </summary>
        public static bool AllFound(params VisualElement[] elements)
        {
            // An empty argument list returns true.
            foreach (var element in elements)
            {
                if (element == null)
                    return false;
            }
            return true;
        }
    }
}
