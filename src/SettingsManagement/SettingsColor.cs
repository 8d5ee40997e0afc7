/*
 * Converts a packed 0xRRGGBB integer into a Unity Color, scaling each channel to 0..1 with alpha
 * 1.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    public static class SettingsColor
    {
        private const float k_ChannelMax = 255f;
        private const int k_RedShift = 16;
        private const int k_GreenShift = 8;
        private const int k_ChannelMask = 0xFF;

        // 0xRRGGBB als UnityEngine.Color.
        public static Color FromRgb(int rgb)
        {
            // Example: 0xFF8000 gives red 255/255 = 1, green 128/255 ≈ 0.502, blue 0; bits above
            // the low 24 are masked away.
            return new Color(
                ((rgb >> k_RedShift) & k_ChannelMask) / k_ChannelMax,
                ((rgb >> k_GreenShift) & k_ChannelMask) / k_ChannelMax,
                (rgb & k_ChannelMask) / k_ChannelMax);
        }
    }
}
