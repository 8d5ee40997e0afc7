/*
 * Resolves a map instance's sky and sun settings into an immutable struct. The values come from
 * the parsed shader definition of the map's sky shader when one is found. Otherwise they come from
 * numbered properties on the first Ghoul2Meta below the map that carries a sky_types_json entry.
 * Resolve drives the whole path: it looks up the shader, finds that metadata component, and then
 * asks the private helpers for the far box, sun and surface light, each of which consults the
 * shader before or instead of the metadata. Raw metadata strings may be wrapped in brackets and
 * quotes, which are stripped before splitting on spaces and parsing numbers in the invariant
 * culture.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Resolved sky/sun configuration for a single map instance. Prefers the parsed map shader data
    /// and falls back to reading the raw "sky_types_json_N" and "sun_N" values from Ghoul2Meta.
    /// Keeps the parsing rules in one place so MapSkyboxApplier and other consumers agree on what
    /// "this map's sky" means.
    /// </summary>
    public readonly struct MapSkySettings
    {
        private const string k_SkyTypesJsonPrefix = "sky_types_json_";
        private const string k_SunPrefix = "sun_";
        private const string k_SurfaceLightPrefix = "surfacelight_";
        /// <summary>
        /// Property keys are probed with suffixes 0 through 31 only, so a value stored at slot 32
        /// or higher is never found.
        /// </summary>
        private const int k_MaxSlots = 32;
        private const int k_SunValueCount = 6;

        /// <summary>
        /// Only the private constructor sets this to true, so default(MapSkySettings), which
        /// Resolve returns when neither source exists, is the "no sky" value with every other field
        /// zero or null.
        /// </summary>
        public readonly bool HasSky;
        public readonly string ShaderName;
        public readonly string FarBox;
        public readonly bool HasSun;
        public readonly Color SunColor;
        public readonly float SunIntensity;
        public readonly float SunDegrees;
        public readonly float SunElevation;
        public readonly float SurfaceLight;

        private MapSkySettings(string shaderName, string farBox, bool hasSun, Color sunColor, float sunIntensity, float sunDegrees, float sunElevation, float surfaceLight)
        {
            HasSky = true;
            ShaderName = shaderName;
            FarBox = farBox;
            HasSun = hasSun;
            SunColor = sunColor;
            SunIntensity = sunIntensity;
            SunDegrees = sunDegrees;
            SunElevation = sunElevation;
            SurfaceLight = surfaceLight;
        }

        /// <summary>
        /// Resolves the sky/sun settings for the given map instance. Prefers the parsed map shader
        /// data and falls back to reading the raw Ghoul2Meta values. Returns an empty
        /// (HasSky == false) settings object when the map specifies no sky at all.
        /// </summary>
        public static MapSkySettings Resolve(GameObject mapInstance)
        {
            Synotia.JediArena.Runtime.DataManagement.MapShaderDataLoader shaderData = Synotia.JediArena.Runtime.DataManagement.MapShaderDataLoader.GetOrCreate();
            string mapName = MapSurfaceClassifier.GetMapName(mapInstance);

            string shaderName = shaderData.GetSkyShader(mapName);
            MapShaderDefinition skyShader = null;
            // The lookup is tried only when a sky shader name came back; if it fails, skyShader
            // stays null and every value below falls back to the metadata.
            if (!string.IsNullOrEmpty(shaderName))
            {
                shaderData.TryGetShader(shaderName, out skyShader);
            }

            Ghoul2Meta skyMeta = FindSkyMeta(mapInstance);
            // Either source alone is enough to produce a sky.
            if (skyShader == null && skyMeta == null)
            {
                return default;
            }

            string farBox = skyShader?.Sky?.FarBox;
            // This fallback also covers a shader that was found but has no FarBox of its own.
            if (string.IsNullOrEmpty(farBox) && skyMeta != null)
            {
                farBox = ParseBasePath(GetFirstPropertyValue(skyMeta, k_SkyTypesJsonPrefix));
            }

            bool hasSun = TryGetSun(skyShader, skyMeta, out Color sunColor, out float sunIntensity, out float sunDegrees, out float sunElevation);
            // skyMeta cannot be null on the metadata-only branch because the earlier return
            // catches the case where both are null; its GameObject name then serves as the shader
            // name in the applier's log messages.
            string resolvedShaderName = skyShader != null ? shaderName : skyMeta.gameObject.name;

            return new MapSkySettings(
                shaderName: resolvedShaderName,
                farBox: string.IsNullOrEmpty(farBox) ? null : farBox,
                hasSun: hasSun,
                sunColor: sunColor,
                sunIntensity: sunIntensity,
                sunDegrees: sunDegrees,
                sunElevation: sunElevation,
                surfaceLight: GetSurfaceLight(skyShader, skyMeta));
        }

        /// <summary>
        /// Parses the raw "sun_N" format: "r g b intensity degrees elevation".
        /// </summary>
        public static bool TryParseSunParameters(string sunRaw, out Color color, out float intensity, out float degrees, out float elevation)
        {
            color = Color.white;
            intensity = 0f;
            degrees = 0f;
            elevation = 0f;

            if (string.IsNullOrEmpty(sunRaw))
                return false;

            // Example: "[ 1 0.9 0.8 300 45 60 ]" gives six tokens, so the color is (1, 0.9, 0.8,
            // 1), intensity 300, degrees 45 and elevation 60; tokens beyond the sixth are ignored.
            string[] tokens = StripJsonWrapper(sunRaw).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
                return false;

            if (tokens.Length < k_SunValueCount)
            {
                Debug.LogWarning($"[MapSkySettings] Sun parameter needs {k_SunValueCount} values (r g b intensity degrees elevation), got {tokens.Length}");
                return false;
            }

            if (!TryParseFloat(tokens[0], out float r) || !TryParseFloat(tokens[1], out float g) || !TryParseFloat(tokens[2], out float b) ||
                !TryParseFloat(tokens[3], out intensity) || !TryParseFloat(tokens[4], out degrees) || !TryParseFloat(tokens[5], out elevation))
            {
                return false;
            }

            color = new Color(r, g, b, 1f);
            return true;
        }

        /// <summary>
        /// Parses the first token out of a raw sky value ("[ basePath ... ]" form).
        /// Returns the base path, or null for an empty or "-" value.
        /// </summary>
        public static string ParseBasePath(string skyParmsRaw)
        {
            if (string.IsNullOrEmpty(skyParmsRaw))
                return null;

            string[] tokens = StripJsonWrapper(skyParmsRaw).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A first token of "-" means no far box.
            if (tokens.Length == 0 || tokens[0] == "-")
                return null;

            return tokens[0];
        }

        private static bool TryGetSun(MapShaderDefinition skyShader, Ghoul2Meta skyMeta, out Color color, out float intensity, out float degrees, out float elevation)
        {
            color = Color.white;
            intensity = 0f;
            degrees = 0f;
            elevation = 0f;

            // Once a shader definition exists, the metadata sun is never consulted, even when the
            // shader has no sun.
            if (skyShader != null)
            {
                MapShaderSun sun = skyShader.Sun;
                if (sun == null)
                    return false;

                // With fewer than three color entries the color stays white, while intensity and
                // angles are still taken from the shader.
                if (sun.Color != null && sun.Color.Length >= 3)
                {
                    color = new Color(sun.Color[0], sun.Color[1], sun.Color[2], 1f);
                }

                intensity = sun.Intensity;
                degrees = sun.Degrees;
                elevation = sun.Elevation;
                return true;
            }

            return TryParseSunParameters(GetFirstPropertyValue(skyMeta, k_SunPrefix), out color, out intensity, out degrees, out elevation);
        }

        private static float GetSurfaceLight(MapShaderDefinition skyShader, Ghoul2Meta skyMeta)
        {
            // A shader value of zero or below counts as unset and falls through to the metadata.
            if (skyShader != null && skyShader.SurfaceLight > 0f)
            {
                return skyShader.SurfaceLight;
            }

            string surfaceLightRaw = GetFirstPropertyValue(skyMeta, k_SurfaceLightPrefix);
            if (string.IsNullOrEmpty(surfaceLightRaw))
                return 0f;

            // The return value is ignored because a failed parse leaves surfaceLight at 0, which
            // is also the "no surface light" result.
            TryParseFloat(StripJsonWrapper(surfaceLightRaw), out float surfaceLight);
            return surfaceLight;
        }

        private static Ghoul2Meta FindSkyMeta(GameObject mapInstance)
        {
            // Inactive children are included, and the first match in the returned order wins.
            Ghoul2Meta[] metas = mapInstance.GetComponentsInChildren<Ghoul2Meta>(true);
            for (int i = 0; i < metas.Length; i++)
            {
                if (!string.IsNullOrEmpty(GetFirstPropertyValue(metas[i], k_SkyTypesJsonPrefix)))
                {
                    return metas[i];
                }
            }
            return null;
        }

        private static string GetFirstPropertyValue(Ghoul2Meta meta, string prefix)
        {
            if (meta == null)
                return null;

            // Slots are scanned in ascending order and an empty value keeps the scan going, so
            // with "sun_0" empty and "sun_3" set, the value of "sun_3" is returned.
            for (int slot = 0; slot < k_MaxSlots; slot++)
            {
                string key = prefix + slot;
                if (!meta.HasProperty(key))
                    continue;

                string value = meta.GetString(key, "");
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
            return null;
        }

        // Strips a bracket wrapper ("[ a b c ]") and surrounding quotes.
        private static string StripJsonWrapper(string raw)
        {
            // Example: [ "a b" ] loses its brackets, then the surrounding quotes and spaces,
            // leaving a b; the closing bracket is removed only when the value starts with one.
            string content = raw.Trim();
            if (content.StartsWith("[", StringComparison.Ordinal))
            {
                content = content.TrimStart('[').TrimEnd(']');
            }
            return content.Trim('"', '\'', ' ');
        }

        private static bool TryParseFloat(string text, out float value)
        {
            // The invariant culture makes "0.5" parse with a dot on every system locale.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
