using System.Globalization;
using Synotia.JediArena.Runtime.DataManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Resolves a map surface to one of the special-purpose JK2 shader families using the per-map
    /// shader data, the per-texture "q3map_material" / "surface_types" metadata values, and the
    /// object-name brush tokens (e.g. "COL_46" brush volumes, "COL_*_clip" clip volumes).
    /// The helpers here are pure (no logging) so every caller shares one definition of each rule.
    /// </summary>
    public static class MapSurfaceClassifier
    {
        public const string k_WaterShaderName = "JK2/Water";
        public const string k_GlassShaderName = "JK2/Glass";
        /// <summary>
        /// Texture slots 0 to 31 are the only ones scanned by the slot-based helpers.
        /// </summary>
        public const int k_MaxTextureSlots = 32;
        public const string k_SurfaceTypesJsonPrefix = "surface_types_json_";

        private const string k_MapInstancePrefix = "Map_";
        private const string k_SurfaceIdProperty = "surface_id";
        private const string k_Q3MapMaterialPrefix = "q3map_material_";
        private const string k_Q3MapMaterialSingle = "q3map_material";
        private const string k_BrushVolumePrefix = "COL_";
        private const string k_ClipVolumePrefix = "COL_*";
        private const string k_ClipVolumeSuffix = "_clip";

        /// <summary>
        /// Returns the map name from the map instance's GameObject name, stripping the "Map_" prefix
        /// when present.
        /// </summary>
        public static string GetMapName(GameObject mapInstance)
        {
            string name = mapInstance.name;
            // The match is ordinal and case-sensitive, so "map_X" keeps its full name.
            if (!name.StartsWith(k_MapInstancePrefix, System.StringComparison.Ordinal))
            {
                return name;
            }
            return name.Substring(k_MapInstancePrefix.Length);
        }

        /// <summary>
        /// Resolves the shader name for one renderer: prefers the per-map surface id, then falls
        /// back to matching the renderer's own object name against the per-map data.
        /// </summary>
        public static string ResolveShaderName(MapShaderDataLoader shaderData, string mapName, Ghoul2Meta meta, string objectName)
        {
            if (meta.HasProperty(k_SurfaceIdProperty)
                && double.TryParse(meta.GetString(k_SurfaceIdProperty, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double surfaceId))
            {
                // The id is parsed as a double and rounded with Math.Round's default to-even rule,
                // so "12.0" gives 12 and 2.5 gives 2.
                string idShader = shaderData.GetSurfaceShader(mapName, (int)System.Math.Round(surfaceId));
                // A null result from the id lookup falls back to matching the object name.
                if (idShader != null)
                {
                    return idShader;
                }
            }

            return shaderData.ResolveShaderFromObjectName(mapName, objectName);
        }

        /// <summary>
        /// Maps a surface shader kind to a special shader constant, or null when it should keep
        /// its regular JK2 shader.
        /// </summary>
        public static string SpecialShaderFor(MapSurfaceShaderKind kind)
        {
            switch (kind)
            {
                case MapSurfaceShaderKind.Glass:
                    return k_GlassShaderName;
                case MapSurfaceShaderKind.Water:
                    return k_WaterShaderName;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resolves a texture slot's material string: prefers the per-texture "q3map_material_N" tag,
        /// then a single scalar "q3map_material" (applies to every texture in the map), then derives a
        /// value from the per-texture "surface_types_json_N" string. Returns null when the slot carries
        /// no material intent at all.
        /// </summary>
        public static string GetSurfaceMaterialValue(Ghoul2Meta meta, int slotIndex)
        {
            string material = GetQ3MapMaterial(meta, slotIndex);
            if (string.IsNullOrEmpty(material))
            {
                material = GetSurfaceTypeFromJson(meta, slotIndex);
            }

            if (!string.IsNullOrEmpty(material))
            {
                // An empty string is normalized to null so callers test a single case.
                return material;
            }
            return null;
        }

        /// <summary>
        /// Maps a q3map_material / surface_types value to a JK2 shader, or null when the material has
        /// no pinned shader. Only water and glass are accepted.
        /// </summary>
        public static string MapMaterialToShader(string materialValue)
        {
            if (string.IsNullOrEmpty(materialValue)) return null;

            // Matching ignores case, so "water" and "WATER" both select the water shader.
            switch (materialValue.ToUpperInvariant())
            {
                case "WATER":
                    return k_WaterShaderName;
                case "GLASS":
                case "BPGLASS":
                case "SHATTERGLASS":
                    return k_GlassShaderName;
                default:
                    return null;
            }
        }

        /// <summary>
        /// True when any of the renderer's texture slots has a surface type containing "sky".
        /// </summary>
        public static bool IsSkyboxSurface(Ghoul2Meta meta)
        {
            for (int slot = 0; slot < k_MaxTextureSlots; slot++)
            {
                string key = k_SurfaceTypesJsonPrefix + slot;
                if (!meta.HasProperty(key)) continue;

                string value = meta.GetString(key, "");
                if (string.IsNullOrEmpty(value)) continue;

                // Any substring "sky", in any case and at any position, marks the whole renderer
                // as sky.
                if (value.IndexOf("sky", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when the object name marks a brush "COL_&lt;id&gt;" volume rather than real world
        /// geometry.
        /// </summary>
        public static bool IsBrushVolume(GameObject go)
        {
            string name = go.name;
            if (!name.StartsWith(k_BrushVolumePrefix, System.StringComparison.Ordinal)) return false;
            // "COL_46" matches. "COL_" (no digits), "COL_4a" and clip names like "COL_*12_clip" do
            // not, because '*' is not a digit.
            return AreDigits(name, k_BrushVolumePrefix.Length, name.Length);
        }

        /// <summary>
        /// True when the object name marks a "COL_*&lt;id&gt;_clip" clip volume.
        /// </summary>
        public static bool IsClipVolume(GameObject go)
        {
            string name = go.name;
            if (!name.StartsWith(k_ClipVolumePrefix, System.StringComparison.Ordinal)) return false;
            if (!name.EndsWith(k_ClipVolumeSuffix, System.StringComparison.Ordinal)) return false;
            // "COL_*12_clip" matches, and "COL_*_clip" does not because the id range is empty.
            // char.IsDigit also accepts non-ASCII digits.
            return AreDigits(name, k_ClipVolumePrefix.Length, name.Length - k_ClipVolumeSuffix.Length);
        }

        private static bool AreDigits(string text, int start, int end)
        {
            // An empty range counts as not all digits.
            if (end <= start) return false;
            for (int i = start; i < end; i++)
            {
                if (!char.IsDigit(text[i])) return false;
            }
            return true;
        }

        private static string GetQ3MapMaterial(Ghoul2Meta meta, int slotIndex)
        {
            // The per-slot tag takes priority over the scalar tag that applies to every slot.
            string entryKey = k_Q3MapMaterialPrefix + slotIndex;
            if (meta.HasProperty(entryKey))
            {
                string value = meta.GetString(entryKey, "");
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }

            // A single scalar value applies to every texture slot.
            if (meta.HasProperty(k_Q3MapMaterialSingle))
            {
                string value = meta.GetString(k_Q3MapMaterialSingle, "");
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }

            return null;
        }

        private static string GetSurfaceTypeFromJson(Ghoul2Meta meta, int slotIndex)
        {
            string key = k_SurfaceTypesJsonPrefix + slotIndex;
            if (!meta.HasProperty(key)) return null;
            string raw = meta.GetString(key, "");
            if (string.IsNullOrEmpty(raw)) return null;

            string s = raw.ToLowerInvariant();
            // The first keyword found wins, so a value naming both water and glass yields "Water".
            // The metal, ice, marble and tiles results map to no special shader in
            // MapMaterialToShader.
            if (s.Contains("water")) return "Water";
            if (s.Contains("glass") || s.Contains("bpglass") || s.Contains("shatterglass")) return "Glass";
            if (s.Contains("solidmetal") || s.Contains("hollowmetal") || s.Contains("armor")) return "SolidMetal";
            if (s.Contains("ice")) return "Ice";
            if (s.Contains("marble")) return "Marble";
            if (s.Contains("tiles")) return "Tiles";
            return null;
        }
    }
}
