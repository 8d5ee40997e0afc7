/*
 * Stores the crosshair, HUD, camera and display options as one serializable value. Sanitize pulls
 * the numeric fields back into their valid ranges, Clone gives an independent copy, and IsSameAs
 * compares every field, for example to tell whether an edited copy differs from the stored one.
 */
using System;

using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Persistente Gameplay- und HUD-Einstellungen.
    /// </summary>
    [Serializable]
    public sealed class GameSettings
    {
        public int drawCrosshair = 1;
        public bool drawCrosshairNames = true;
        public int crosshairSize = 24;
        public int crosshairColor;

        public float hudScale = 1f;
        public bool drawKillFeed = true;
        public int notifyTime = 3;

        // Kamera
        public int thirdPersonRange = 80;
        public int thirdPersonVertOffset = 16;

        // Fortbewegung / Anzeige
        public bool alwaysRun = true;
        public bool drawTimer = true;
        public bool drawFps = true;
        public bool showNetworkStats = true;

        /// <summary>
        /// All fields are value types, so the member-wise copy shares nothing with the source.
        /// </summary>
        public GameSettings Clone()
        {
            return (GameSettings) MemberwiseClone();
        }

        /// <summary>
        /// Only the numeric fields go through their range helpers; the booleans are kept as they
        /// are.
        /// </summary>
        public void Sanitize()
        {
            drawCrosshair = CrosshairCatalog.Sanitize(drawCrosshair);
            crosshairSize = SettingsMath.ClampCrosshairSize(crosshairSize);
            crosshairColor = CrosshairCatalog.SanitizeColor(crosshairColor);
            hudScale = SettingsMath.ClampHudScale(hudScale);
            notifyTime = SettingsMath.ClampNotifyTime(notifyTime);
            thirdPersonRange = SettingsMath.ClampThirdPersonRange(thirdPersonRange);
            thirdPersonVertOffset = SettingsMath.ClampThirdPersonVertOffset(thirdPersonVertOffset);
        }

        /// <summary>
        /// Null compares unequal. hudScale uses exact float equality, so 1f and 1.0001f count as
        /// different.
        /// </summary>
        public bool IsSameAs(GameSettings other)
        {
            return other != null
                && drawCrosshair == other.drawCrosshair
                && drawCrosshairNames == other.drawCrosshairNames
                && crosshairSize == other.crosshairSize
                && crosshairColor == other.crosshairColor
                && hudScale == other.hudScale
                && drawKillFeed == other.drawKillFeed
                && notifyTime == other.notifyTime
                && thirdPersonRange == other.thirdPersonRange
                && thirdPersonVertOffset == other.thirdPersonVertOffset
                && alwaysRun == other.alwaysRun
                && drawTimer == other.drawTimer
                && drawFps == other.drawFps
                && showNetworkStats == other.showNetworkStats;
        }
    }
}
