using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Setzt geladene Texturen als Hintergrund in UI-Toolkit-Elementen.
    /// </summary>
    public static class UITextureApplier
    {
        /// <summary>
        /// Sucht die Unity-Texture zu einem Texture-Schluessel, z. B. "gfx/ingame/powers/speed".
        /// Gibt null zurueck, wenn die Textur fehlt.
        /// </summary>
        public static Texture2D Find(string textureKey)
        {
            // Null or empty keys yield null without a service lookup.
            if (string.IsNullOrEmpty(textureKey))
            {
                return null;
            }

            // If the locator yields no manager, or the manager has nothing for the key, the result
            // is null.
            TextureManager textureManager = ApplicationLifecycle.ServiceLocator.Get<TextureManager>();
            TextureData textureData = textureManager?.GetTextureData(textureKey);
            return textureData?.Texture;
        }

        public static bool TryApply(VisualElement element, string textureKey)
        {
            if (element == null)
            {
                return false;
            }

            Texture2D texture = Find(textureKey);
            if (texture == null)
            {
                return false;
            }

            // Only reached on success; a failed lookup leaves any earlier background unchanged.
            element.style.backgroundImage = new StyleBackground(texture);
            return true;
        }

        /// <summary>
        /// Setzt den Hintergrund; die Textur-Klasse wird bei Erfolg gesetzt, sonst entfernt.
        /// </summary>
        public static bool TryApply(VisualElement element, string textureKey, string texturedClass)
        {
            bool found = TryApply(element, textureKey);
            // With a null element nothing is toggled and the result is false.
            element?.EnableInClassList(texturedClass, found);
            return found;
        }
    }
}
