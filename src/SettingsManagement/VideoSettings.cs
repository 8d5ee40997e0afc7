/*
 * Holds the serializable video options and normalises them. Clone gives an independent copy,
 * Sanitize keeps each value within its range, and IsSameAs compares two instances field by field,
 * for example to detect changes.
 */
using System;
using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    [Serializable]
    public sealed class VideoSettings
    {
        private const int k_MaxFullScreenMode = 3;
        private const int k_MaximizedWindowMode = 2;
        private const int k_BorderlessWindowMode = 1;

        public bool initialized;
        public int width;
        public int height;
        public int fullScreenMode = 1;
        public bool vSync;
        public int frameRateCap;
        public int qualityLevel;
        public int fieldOfView;
        public int displayIndex = -1;
        public float brightness = 1.0f;

        /// <summary>
        /// Every field is a value type, so the shallow MemberwiseClone copy shares no state with
        /// the original.
        /// </summary>
        public VideoSettings Clone()
        {
            return (VideoSettings)MemberwiseClone();
        }

        public void Sanitize()
        {
            // If either dimension is zero or negative, both are set to zero, so a half-valid
            // resolution is never kept.
            if (width <= 0 || height <= 0)
            {
                width = 0;
                height = 0;
            }

            // The mode is clamped into 0 to k_MaxFullScreenMode, and then the maximized mode is
            // replaced with the borderless one. For example, 7 becomes 3, -1 becomes 0, and 2
            // becomes 1.
            fullScreenMode = Math.Min(Math.Max(fullScreenMode, 0), k_MaxFullScreenMode);
            if (fullScreenMode == k_MaximizedWindowMode)
            {
                fullScreenMode = k_BorderlessWindowMode;
            }
            frameRateCap = SettingsMath.ClampFrameRateCap(frameRateCap);
            qualityLevel = Math.Max(qualityLevel, 0);
            fieldOfView = SettingsMath.ClampFieldOfView(fieldOfView);
            // Values below -1 are raised to -1, the field's default.
            displayIndex = Math.Max(displayIndex, -1);
            brightness = SettingsMath.ClampBrightness(brightness);
        }

        /// <summary>
        /// A null argument returns false. Brightness is compared with exact float equality, so two
        /// values that differ only by rounding count as different.
        /// </summary>
        public bool IsSameAs(VideoSettings other)
        {
            return other != null
                && initialized == other.initialized
                && width == other.width
                && height == other.height
                && fullScreenMode == other.fullScreenMode
                && vSync == other.vSync
                && frameRateCap == other.frameRateCap
                && qualityLevel == other.qualityLevel
                && fieldOfView == other.fieldOfView
                && displayIndex == other.displayIndex
                && brightness == other.brightness;
        }
    }
}
