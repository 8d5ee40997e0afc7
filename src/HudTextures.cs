/*
 * Resolves texture keys to Texture2D through the TextureManager from the ServiceLocator and sets
 * them as background images on UI Toolkit elements. Apply reports whether an image was set, and
 * callers use that to switch to no-art styling.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
   /// <summary>
   /// Aufloesung der Pack-Texturen fuer UI-Toolkit-Elemente. Texturen kommen
   /// ausschliesslich aus dem TextureManager (ueber den ServiceLocator).
   /// </summary>
   internal static class HudTextures
   {
      /// <summary>
      /// HashSet.Add returns false for a key already reported, which stops the warning from
      /// repeating for that key.
      /// </summary>
      private static readonly HashSet<string> s_ReportedMissing = new HashSet<string>();

      internal static Texture2D Find(string textureKey)
      {
         if (string.IsNullOrEmpty(textureKey))
         {
            return null;
         }

         var textureManager = ServiceLocator.Get<TextureManager>();
         if (textureManager == null)
         {
            // A missing manager returns null without logging; only a missing texture is reported.
            return null;
         }

         Texture2D texture = textureManager.GetTextureData(textureKey)?.Texture;
         if (texture == null && s_ReportedMissing.Add(textureKey))
         {
            Debug.LogWarning("[HudTextures] Textur '" + textureKey + "' fehlt - das HUD-Element bleibt ohne Bild.");
         }

         return texture;
      }

      internal static bool Apply(VisualElement element, string textureKey)
      {
         return Apply(element, Find(textureKey));
      }

      internal static bool Apply(VisualElement element, Texture2D texture)
      {
         if (texture == null)
         {
            // Setting None clears an image applied earlier, so a missing texture also removes the
            // old image.
            element.style.backgroundImage = StyleKeyword.None;
            return false;
         }

         element.style.backgroundImage = new StyleBackground(texture);
         return true;
      }

      /// <summary>
      /// Clears the reported keys at startup, so a play session without a domain reload warns
      /// again.
      /// </summary>
      [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
      private static void ResetStatics()
      {
         s_ReportedMissing.Clear();
      }
   }
}
