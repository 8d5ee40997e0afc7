using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Wendet ausgewaehlte Texturen auf ein Player-Modell an anhand der vom Skin-Manager
    /// geladenen <see cref="SkinDefinition"/>. Nutzt ausschliesslich <see cref="Renderer.sharedMaterial"/>,
    /// damit ein Skin-Wechsel nie Material-Instanzen anlegt.
    /// </summary>
    public class PlayerSkinApplier
    {
        /// <summary>
        /// Meshes mit diesem Prefix ('*') werden nie sichtbar geschaltet.
        /// </summary>
        private const char k_TagPrefix = '*';

        /// <summary>
        /// Suffix fuer explizit ausgeblendete Meshes, z.B. "eyes_off".
        /// </summary>
        private const string k_OffSuffix = "_off";

        /// <summary>
        /// Skin auf alle Renderer des Modells anwenden.
        /// </summary>
        /// <param name="modelRoot">Wurzel des instanziierten Player-Prefabs.</param>
        /// <param name="skin">Geparste .skin-Definition.</param>
        /// <param name="resolveMaterial">Loest einen Textur-Key in ein (geteiltes) Material auf,
        /// oder <c>null</c>, falls die Textur nicht vorhanden ist.</param>
        public void ApplySkin(GameObject modelRoot, SkinDefinition skin, Func<string, Material> resolveMaterial)
        {
            // Case-insensitive, so a skin surface "Torso" matches a mesh named "torso". If the
            // skin lists one surface name twice, the later entry wins.
            Dictionary<string, SkinSurface> surfacesByName = new Dictionary<string, SkinSurface>(StringComparer.OrdinalIgnoreCase);
            foreach (SkinSurface surface in skin.Surfaces)
            {
                surfacesByName[surface.surfaceName] = surface;
            }

            // The true argument also returns renderers on inactive objects, so hidden parts get
            // the skin too.
            foreach (Renderer renderer in modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Numbered copies such as "torso_1" and "torso_2" both resolve to the surface
                // "torso".
                string surfaceName = GetSurfaceName(renderer.gameObject.name);

                // Checked before the skin lookup, so no skin entry can show a '*' mesh or one
                // ending in "_off".
                if (surfaceName[0] == k_TagPrefix || surfaceName.EndsWith(k_OffSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    renderer.enabled = false;
                    continue;
                }

                // Renderers the skin does not mention keep their current visibility and material.
                if (!surfacesByName.TryGetValue(surfaceName, out SkinSurface surface))
                {
                    continue;
                }

                // Visibility is set before the material lookup, so a surface whose texture is
                // missing still ends up enabled.
                renderer.enabled = !surface.isOff;

                if (surface.isOff)
                {
                    continue;
                }

                Material material = resolveMaterial(surface.textureKey);

                if (material == null)
                {
                    // The renderer keeps whatever material it had before.
                    Debug.LogWarning($"[PlayerSkinApplier] Textur fehlt fuer Surface '{surfaceName}': {surface.textureKey}");
                    continue;
                }

                renderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Entfernt einen trailing Zahlen-Suffix ("_1") vom GameObject-Namen, falls vorhanden.
        /// Namen ohne Zahlen-Suffix (z.B. "eyes_off") bleiben komplett erhalten.
        /// </summary>
        private static string GetSurfaceName(string objectName)
        {
            // Example: "torso_1" gives "torso". "eyes_off", "head_" and "_2" come back unchanged:
            // the tail is not a number, the tail is empty, or the underscore is the first
            // character.
            int separator = objectName.LastIndexOf('_');

            if (separator > 0 && separator < objectName.Length - 1 && int.TryParse(objectName.Substring(separator + 1), out _))
            {
                return objectName.Substring(0, separator);
            }

            return objectName;
        }
    }
}
