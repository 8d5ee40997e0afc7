/*
 * Holds the ranges and defaults for the player options, along with clamp functions that normalise
 * stored or entered values before use. Most clamps turn zero, negative and NaN input into the
 * default, then keep the value between its min and max; frame rate and field of view instead treat
 * such input as 0, their special "unlimited" or "camera default" value. The float factors
 * (brightness, render scale, HUD scale) are also rounded to whole percent via ToPercent and
 * FromPercent. Conversions to decibels, log2 post exposure and Unity's targetFrameRate build on
 * these clamps.
 */
using System;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    public static class SettingsMath
    {
        // -80 dB gilt als Stille.
        public const float k_SilenceDecibel = -80f;

        // Linearer Pegel, unter dem Stille gilt.
        public const float k_SilenceLinear = 0.0001f;

        // 0 = keine Begrenzung der Bildrate.
        public const int k_UnlimitedFrameRate = 0;

        public const int k_MinFrameRateCap = 30;
        public const int k_MaxFrameRateCap = 1000;

        // 0 = Standard-Sichtfeld der Kamera.
        public const int k_CameraDefaultFieldOfView = 0;
        public const int k_MinFieldOfView = 60;
        public const int k_MaxFieldOfView = 120;

        public const float k_MinMouseSensitivity = 0.1f;
        public const float k_MaxMouseSensitivity = 5f;
        public const float k_DefaultMouseSensitivity = 1f;

        public const int k_CurrentDisplay = -1;

        public const float k_MinBrightness = 0.5f;
        public const float k_MaxBrightness = 2f;
        public const float k_DefaultBrightness = 1f;

        public const float k_MinRenderScale = 0.5f;
        public const float k_MaxRenderScale = 2f;
        public const float k_DefaultRenderScale = 1f;

        public const int k_MinShadowDistance = 10;
        public const int k_MaxShadowDistance = 150;
        public const int k_DefaultShadowDistance = 50;

        public const int k_MinThirdPersonRange = 40;
        public const int k_MaxThirdPersonRange = 160;
        public const int k_DefaultThirdPersonRange = 80;
        public const int k_MinThirdPersonVertOffset = 0;
        public const int k_MaxThirdPersonVertOffset = 48;
        public const int k_DefaultThirdPersonVertOffset = 16;

        public const int k_MinCrosshairSize = 12;
        public const int k_MaxCrosshairSize = 48;
        public const int k_DefaultCrosshairSize = 24;

        public const float k_MinHudScale = 0.75f;
        public const float k_MaxHudScale = 1.25f;
        public const float k_DefaultHudScale = 1f;

        public const int k_MinNotifyTime = 1;
        public const int k_MaxNotifyTime = 10;
        public const int k_DefaultNotifyTime = 3;

        // 20 dB pro Dekade.
        private const double k_DecibelPerDecade = 20.0;

        private const double k_PercentScale = 100.0;

        // Linearer Pegel in dB; sehr leise Pegel ergeben Stille.
        public static float LinearToDecibel(float linear)
        {
            // Example: 0.5 gives log10(0.5) × 20 ≈ -6.02 dB, values above 1 are capped to 0 dB,
            // and the threshold 0.0001 maps to -80 dB both ways, so the curve has no jump.
            if (float.IsNaN(linear) || linear <= k_SilenceLinear)
                return k_SilenceDecibel;
            return (float)(Math.Log10(Math.Min(linear, 1f)) * k_DecibelPerDecade);
        }

        // Lautstärke auf 0..1
        public static float ClampVolume(float volume)
        {
            // NaN becomes full volume, not silence.
            if (float.IsNaN(volume))
                return 1f;
            return Math.Min(Math.Max(volume, 0f), 1f);
        }

        public static int ClampFrameRateCap(int frameRateCap)
        {
            // Example: 10 becomes 30, 5000 becomes 1000, and 0 or any negative value means
            // unlimited.
            if (frameRateCap <= k_UnlimitedFrameRate)
                return k_UnlimitedFrameRate;
            return Math.Min(Math.Max(frameRateCap, k_MinFrameRateCap), k_MaxFrameRateCap);
        }

        public static int ClampFieldOfView(int fieldOfView)
        {
            // Example: 30 becomes 60 and 200 becomes 120.
            if (fieldOfView <= 0)
                return 0; // Standard-Sichtfeld
            return Math.Min(Math.Max(fieldOfView, k_MinFieldOfView), k_MaxFieldOfView);
        }

        public static float ClampMouseSensitivity(float sensitivity)
        {
            // Zero or negative returns the default 1, while a small positive value like 0.05 is
            // raised to 0.1.
            if (float.IsNaN(sensitivity) || sensitivity <= 0f)
                return k_DefaultMouseSensitivity;
            return Math.Min(Math.Max(sensitivity, k_MinMouseSensitivity), k_MaxMouseSensitivity);
        }

        public static float ClampBrightness(float brightness)
        {
            if (float.IsNaN(brightness) || brightness <= 0f)
                return k_DefaultBrightness;
            // Example: 1.234 becomes 123 percent and then 1.23.
            return RoundToPercent(Math.Min(Math.Max(brightness, k_MinBrightness), k_MaxBrightness));
        }

        // Helligkeit als postExposure in Blendenstufen (log2).
        public static float BrightnessToPostExposure(float brightness)
        {
            // Example: 2 gives +1 stop, 0.5 gives -1, and invalid input falls back to 1, which
            // gives 0.
            return (float)Math.Log(ClampBrightness(brightness), 2.0);
        }

        // true, wenn die Helligkeit vom Standard abweicht.
        public static bool IsBrightnessChanged(float brightness)
        {
            // The comparison runs on the clamped, rounded value, so 1.004 rounds to 100 percent,
            // which is exactly 1 and counts as unchanged.
            return ClampBrightness(brightness) != k_DefaultBrightness;
        }

        public static float ClampRenderScale(float renderScale)
        {
            if (float.IsNaN(renderScale) || renderScale <= 0f)
                return k_DefaultRenderScale;
            return RoundToPercent(Math.Min(Math.Max(renderScale, k_MinRenderScale), k_MaxRenderScale));
        }

        public static int ClampShadowDistance(int shadowDistance)
        {
            // 0 or negative returns the default 50 rather than a zero distance.
            if (shadowDistance <= 0)
                return k_DefaultShadowDistance;
            return Math.Min(Math.Max(shadowDistance, k_MinShadowDistance), k_MaxShadowDistance);
        }

        public static int ClampThirdPersonRange(int range)
        {
            if (range <= 0)
                return k_DefaultThirdPersonRange;
            return Math.Min(Math.Max(range, k_MinThirdPersonRange), k_MaxThirdPersonRange);
        }

        public static int ClampThirdPersonVertOffset(int vertOffset)
        {
            // There is no default fallback here because 0 is a valid offset; negatives clamp to 0.
            return Math.Min(Math.Max(vertOffset, k_MinThirdPersonVertOffset), k_MaxThirdPersonVertOffset);
        }

        public static int ClampCrosshairSize(int size)
        {
            if (size <= 0)
                return k_DefaultCrosshairSize;
            return Math.Min(Math.Max(size, k_MinCrosshairSize), k_MaxCrosshairSize);
        }

        public static float ClampHudScale(float hudScale)
        {
            if (float.IsNaN(hudScale) || hudScale <= 0f)
                return k_DefaultHudScale;
            return RoundToPercent(Math.Min(Math.Max(hudScale, k_MinHudScale), k_MaxHudScale));
        }

        public static int ClampNotifyTime(int seconds)
        {
            if (seconds <= 0)
                return k_DefaultNotifyTime;
            return Math.Min(Math.Max(seconds, k_MinNotifyTime), k_MaxNotifyTime);
        }

        // Faktor in Prozent.
        public static int ToPercent(float factor)
        {
            // Example: 0.125 gives 12.5, which rounds away from zero to 13.
            return (int)Math.Round(factor * k_PercentScale, MidpointRounding.AwayFromZero);
        }

        // Prozent in Faktor.
        public static float FromPercent(int percent)
        {
            // Example: 123 becomes 1.23, stored as the nearest float.
            return (float)(percent / k_PercentScale);
        }

        // targetFrameRate in Unity: -1 = unbegrenzt.
        public static int ToTargetFrameRate(int frameRateCap)
        {
            int capped = ClampFrameRateCap(frameRateCap);
            // Example: 144 stays 144, while 0 or negative input becomes -1.
            return capped == k_UnlimitedFrameRate ? -1 : capped;
        }

        private static float RoundToPercent(float factor)
        {
            return FromPercent(ToPercent(factor));
        }
    }
}
