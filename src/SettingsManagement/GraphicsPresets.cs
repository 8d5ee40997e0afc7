/*
 * Maps the three fixed graphics presets to full quality settings and back, and converts single
 * settings between menu enums and the renderer's numbers. Detect rebuilds each preset with Create
 * and compares it to the stored settings, so a preset is recognized only on an exact match of all
 * details.
 */
using System;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Feste Grafikprofile eines Spielers: Low, Medium und High; jede andere Kombination gilt als Custom.
    /// </summary>
    public static class GraphicsPresets
    {
        /// <summary>
        /// A sample count of 1 is a single sample per pixel, meaning no multisampling.
        /// </summary>
        private const int k_NoMultisampling = 1;

        private const int k_LowShadowResolution = 1024;
        private const int k_MediumShadowResolution = 2048;
        private const int k_VeryHighShadowResolution = 4096;

        private const int k_SingleCascade = 1;
        private const int k_TwoCascades = 2;
        private const int k_FourCascades = 4;

        private const int k_NoAnisotropy = 0;
        private const int k_LegacyForcedAnisotropic = 2;

        /// <summary>
        /// Custom is left out because Create throws for it; Detect tries these three in order and
        /// returns the first match.
        /// </summary>
        private static readonly GraphicsPreset[] s_Presets =
        {
            GraphicsPreset.Low,
            GraphicsPreset.Medium,
            GraphicsPreset.High,
        };

        /// <summary>
        /// Each call builds a new object marked initialized, so callers may change it freely.
        /// </summary>
        public static GraphicsQualitySettings Create(GraphicsPreset preset)
        {
            switch (preset)
            {
                case GraphicsPreset.Low: return new GraphicsQualitySettings
                {
                    initialized = true,
                    renderScale = 0.75f,
                    antiAliasing = (int) AntiAliasingMode.Off,
                    shadowQuality = (int) ShadowQuality.Off,
                    shadowDistance = 30,
                    anisotropicFiltering = (int) AnisotropicMode.Off,
                    dynamicLights = false,
                    ambientOcclusion = false,
                    bloom = false,
                };
                case GraphicsPreset.Medium: return new GraphicsQualitySettings
                {
                    initialized = true,
                    renderScale = 1f,
                    antiAliasing = (int) AntiAliasingMode.Msaa2x,
                    shadowQuality = (int) ShadowQuality.Medium,
                    shadowDistance = 50,
                    anisotropicFiltering = (int) AnisotropicMode.X4,
                    dynamicLights = true,
                    ambientOcclusion = true,
                    bloom = false,
                };
                case GraphicsPreset.High: return new GraphicsQualitySettings
                {
                    initialized = true,
                    renderScale = 1f,
                    antiAliasing = (int) AntiAliasingMode.Smaa,
                    shadowQuality = (int) ShadowQuality.VeryHigh,
                    shadowDistance = 80,
                    anisotropicFiltering = (int) AnisotropicMode.X16,
                    dynamicLights = true,
                    ambientOcclusion = true,
                    bloom = true,
                };
                default: throw new ArgumentOutOfRangeException("preset", preset, "Keine Werte fuer diese Voreinstellung.");
            }
        }

        /// <summary>
        /// Comparison uses HasSameDetails, so the initialized flag doesn't affect which preset is
        /// found.
        /// </summary>
        public static GraphicsPreset Detect(GraphicsQualitySettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            foreach (GraphicsPreset preset in s_Presets)
            {
                if (Create(preset).HasSameDetails(settings))
                {
                    return preset;
                }
            }

            return GraphicsPreset.Custom;
        }

        /// <summary>
        /// Off and the post-process modes all map to 1 sample.
        /// </summary>
        public static int GetMsaaSampleCount(AntiAliasingMode mode)
        {
            switch (mode)
            {
                case AntiAliasingMode.Msaa2x: return 2;
                case AntiAliasingMode.Msaa4x: return 4;
                case AntiAliasingMode.Msaa8x: return 8;
                default: return k_NoMultisampling;
            }
        }

        /// <summary>
        /// Rounds down to the nearest supported count: 6 gives Msaa4x, and 1 or 0 gives Off.
        /// </summary>
        public static AntiAliasingMode FromMsaaSampleCount(int sampleCount)
        {
            if (sampleCount >= 8)
            {
                return AntiAliasingMode.Msaa8x;
            }

            if (sampleCount >= 4)
            {
                return AntiAliasingMode.Msaa4x;
            }

            return sampleCount >= 2 ? AntiAliasingMode.Msaa2x : AntiAliasingMode.Off;
        }

        public static bool IsPostProcessAntiAliasing(AntiAliasingMode mode)
        {
            return mode == AntiAliasingMode.Fxaa
                || mode == AntiAliasingMode.Smaa
                || mode == AntiAliasingMode.Taa;
        }

        /// <summary>
        /// True when any one of the three needs the post-processing pass.
        /// </summary>
        public static bool NeedsPostProcessing(
            AntiAliasingMode mode,
            bool isBrightnessChanged,
            bool isBloomEnabled)
        {
            return IsPostProcessAntiAliasing(mode)
                | isBrightnessChanged
                | isBloomEnabled;
        }

        /// <summary>
        /// Medium and High share the 2048 resolution and differ only in cascade count.
        /// </summary>
        public static int GetShadowResolution(ShadowQuality quality)
        {
            switch (quality)
            {
                case ShadowQuality.Off:
                    return 0;
                case ShadowQuality.Low:
                    return k_LowShadowResolution;
                case ShadowQuality.Medium:
                case ShadowQuality.High:
                    return k_MediumShadowResolution;
                case ShadowQuality.VeryHigh:
                    return k_VeryHighShadowResolution;
                default:
                    throw new ArgumentOutOfRangeException("quality", quality, "Unbekannte Schatten-Qualitaet.");
            }
        }

        public static int GetShadowCascadeCount(ShadowQuality quality)
        {
            switch (quality)
            {
                case ShadowQuality.Off:
                case ShadowQuality.Low:
                    return k_SingleCascade;
                case ShadowQuality.Medium:
                    return k_TwoCascades;
                case ShadowQuality.High:
                case ShadowQuality.VeryHigh:
                    return k_FourCascades;
                default:
                    throw new ArgumentOutOfRangeException("quality", quality, "Unbekannte Schatten-Qualitaet.");
            }
        }

        /// <summary>
        /// Inverts the two mappings above. Resolutions above 2048 give VeryHigh and those below
        /// give Low; at exactly 2048, up to two cascades give Medium and more give High. Each
        /// quality level passes through its own resolution and cascade count back to itself.
        /// </summary>
        public static ShadowQuality FromPipelineShadows(
            float shadowDistance,
            int resolution,
            int cascadeCount)
        {
            // A distance or resolution of zero or below means shadows are off, whatever the
            // cascade count.
            if (shadowDistance <= 0f || resolution <= 0)
            {
                return ShadowQuality.Off;
            }

            if (resolution > k_MediumShadowResolution)
            {
                return ShadowQuality.VeryHigh;
            }

            if (resolution < k_MediumShadowResolution)
            {
                return ShadowQuality.Low;
            }

            return cascadeCount <= k_TwoCascades ? ShadowQuality.Medium : ShadowQuality.High;
        }

        /// <summary>
        /// Off maps to level 0; the other modes map to their sample factor.
        /// </summary>
        public static int GetAnisotropicLevel(AnisotropicMode mode)
        {
            switch (mode)
            {
                case AnisotropicMode.Off: return k_NoAnisotropy;
                case AnisotropicMode.X2: return 2;
                case AnisotropicMode.X4: return 4;
                case AnisotropicMode.X8: return 8;
                case AnisotropicMode.X16: return 16;
                default: throw new ArgumentOutOfRangeException("mode", mode, "Unbekannte anisotrope Stufe.");
            }
        }

        /// <summary>
        /// A forced engine setting is taken as X8, and anything else as Off.
        /// </summary>
        public static AnisotropicMode FromEngineAnisotropic(bool isForced)
        {
            return isForced ? AnisotropicMode.X8 : AnisotropicMode.Off;
        }

        /// <summary>
        /// Legacy values below 2 give Off, and any higher value gives X8, so both 2 and 5 give X8.
        /// </summary>
        public static AnisotropicMode FromLegacyAnisotropic(int legacyValue)
        {
            return legacyValue < k_LegacyForcedAnisotropic ? AnisotropicMode.Off : AnisotropicMode.X8;
        }
    }
}
