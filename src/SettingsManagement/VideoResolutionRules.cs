/*
 * Chooses the screen size to apply from a requested size, the windowed flag, the list of supported
 * fullscreen resolutions and the current display size. ScreenSize clamps negative dimensions to 0,
 * counts a size as empty when either side is 0, and compares by width and height. Windowed
 * requests are kept between the 640 x 480 minimum and the display size; fullscreen requests must
 * exactly match a supported entry.
 */
using System;
using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    public readonly struct ScreenSize : IEquatable<ScreenSize>
    {
        public readonly int Width;
        public readonly int Height;

        public ScreenSize(int width, int height)
        {
            // Negative input becomes 0, which makes the size empty.
            Width = Math.Max(width, 0);
            Height = Math.Max(height, 0);
        }

        public bool IsEmpty => Width == 0 || Height == 0;

        public bool Equals(ScreenSize other)
        {
            return Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj)
        {
            return obj is ScreenSize other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Width, Height);
        }

        public override string ToString()
        {
            return $"{Width} x {Height}";
        }
    }

    public static class VideoResolutionRules
    {
        public const int k_MinWindowWidth = 640;
        public const int k_MinWindowHeight = 480;

        // Fenstermodus: gewünschte Größe auf Mindestgröße und Bildschirm begrenzt, leer bleibt leer.
        // Vollbild: nur unterstützte Auflösungen, sonst die des Bildschirms.
        public static ScreenSize Resolve(ScreenSize requested, bool isWindowed, IReadOnlyList<ScreenSize> supported, ScreenSize display)
        {
            if (isWindowed)
                return requested.IsEmpty ? default : ClampWindow(requested, display);

            // A null or non-matching list falls back to the display size.
            if (requested.IsEmpty || !Contains(supported, requested))
                return display;

            return requested;
        }

        // Ein leerer Bildschirm begrenzt nicht nach oben.
        private static ScreenSize ClampWindow(ScreenSize requested, ScreenSize display)
        {
            int width = Math.Max(requested.Width, k_MinWindowWidth);
            int height = Math.Max(requested.Height, k_MinWindowHeight);
            // The minimum is applied first and the display cap second, so a display smaller than
            // 640 x 480 wins.
            if (!display.IsEmpty)
            {
                width = Math.Min(width, display.Width);
                height = Math.Min(height, display.Height);
            }
            return new ScreenSize(width, height);
        }

        private static bool Contains(IReadOnlyList<ScreenSize> supported, ScreenSize size)
        {
            if (supported == null)
                return false;
            for (int i = 0; i < supported.Count; i++)
            {
                if (supported[i].Equals(size))
                    return true;
            }
            return false;
        }
    }
}
