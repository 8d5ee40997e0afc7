/*
 * Stores one player's graphics quality as plain serializable fields, with enum values kept as
 * ints. Sanitize repairs loaded values. HasSameDetails compares only the visual fields, which is
 * what preset detection uses, while IsSameAs also includes the initialized flag.
 */
using System;

using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Persistente Grafikqualität eines Spielers.
    /// </summary>
    [Serializable]
    public sealed class GraphicsQualitySettings
    {
        /// <summary>
        /// Compared by IsSameAs but ignored by HasSameDetails and thus by preset detection.
        /// </summary>
        public bool initialized;

        public float renderScale = 1f;
        public int antiAliasing;
        /// <summary>
        /// No preset uses High shadows, so a freshly constructed object detects as Custom.
        /// </summary>
        public int shadowQuality = (int) ShadowQuality.High;
        public int shadowDistance = 50;
        public int anisotropicFiltering = (int) AnisotropicMode.X8;

        public bool dynamicLights = true;
        public bool ambientOcclusion = true;
        public bool bloom;

        /// <summary>
        /// All fields are value types, so the copy is independent of the source.
        /// </summary>
        public GraphicsQualitySettings Clone()
        {
            return (GraphicsQualitySettings) MemberwiseClone();
        }

        public void Sanitize()
        {
            renderScale = SettingsMath.ClampRenderScale(renderScale);
            // Out-of-range values fall back to a fixed default instead of the nearest edge, e.g.
            // shadowQuality 9 becomes High. Msaa8x, VeryHigh and X16 are taken as the highest valid
            // values.
            antiAliasing = ClampEnum(antiAliasing, (int) AntiAliasingMode.Msaa8x, (int) AntiAliasingMode.Off);
            shadowQuality = ClampEnum(shadowQuality, (int) ShadowQuality.VeryHigh, (int) ShadowQuality.High);
            shadowDistance = SettingsMath.ClampShadowDistance(shadowDistance);
            anisotropicFiltering = ClampEnum(anisotropicFiltering, (int) AnisotropicMode.X16, (int) AnisotropicMode.X8);
        }

        public bool IsSameAs(GraphicsQualitySettings other)
        {
            return other != null
                && initialized == other.initialized
                && HasSameDetails(other);
        }

        public bool HasSameDetails(GraphicsQualitySettings other)
        {
            return other != null
                && renderScale == other.renderScale
                && antiAliasing == other.antiAliasing
                && shadowQuality == other.shadowQuality
                && shadowDistance == other.shadowDistance
                && anisotropicFiltering == other.anisotropicFiltering
                && dynamicLights == other.dynamicLights
                && ambientOcclusion == other.ambientOcclusion
                && bloom == other.bloom;
        }

        /// <summary>
        /// Values outside 0..max are replaced by the fallback, not by the nearest edge; for example
        /// -1 becomes the fallback.
        /// </summary>
        private static int ClampEnum(int value, int max, int fallback)
        {
            return value >= 0 && value <= max ? value : fallback;
        }
    }
}
