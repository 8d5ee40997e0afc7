using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Fadenkreuze der Optionsseite Spiel. Wertebereich wie drawCrosshair: 0 = aus, sonst die
    /// Grafik crosshair%c mit c = 'a' + n % NUM_CROSSHAIRS. Angeboten werden Off, 10 ('a') und
    /// 1..8 ('b'..'i'); andere Werte fallen auf k_DefaultCrosshair zurueck. Dazu die waehlbaren
    /// Fadenkreuzfarben.
    /// </summary>
    public static class CrosshairCatalog
    {
        /// <summary>
        /// Anzahl der Fadenkreuzwerte, nach der sich die Buchstaben wiederholen.
        /// </summary>
        public const int NUM_CROSSHAIRS = 10;

        /// <summary>
        /// drawCrosshair-Wert fuer kein Fadenkreuz.
        /// </summary>
        public const int k_Off = 0;

        /// <summary>
        /// Ersatzwert fuer ungueltige drawCrosshair-Werte.
        /// </summary>
        public const int k_DefaultCrosshair = 1;

        /// <summary>
        /// Farbindex der Standardfarbe (Weiss).
        /// </summary>
        public const int k_DefaultColor = 0;

        /// <summary>
        /// Waehlbare drawCrosshair-Werte in Listenreihenfolge: Off, dann 10 und 1..8.
        /// </summary>
        public static IReadOnlyList<int> Choices
        {
            get { return s_Choices; }
        }

        /// <summary>
        /// Bezeichnungen der Farben; der Index entspricht GameSettings.crosshairColor.
        /// </summary>
        public static IReadOnlyList<string> ColorLabels
        {
            get { return s_ColorLabels; }
        }

        /// <summary>
        /// Begrenzt einen Farbindex auf die waehlbaren Farben.
        /// </summary>
        public static int SanitizeColor(int colorIndex)
        {
            // The valid range is 0..4 for the five colours; for example, -1 or 5 gives 0.
            return colorIndex < 0 || colorIndex >= s_Colors.Length
                ? k_DefaultColor
                : colorIndex;
        }

        /// <summary>
        /// RGB einer Farbe; ungueltige Indizes ergeben die Standardfarbe.
        /// </summary>
        public static int GetColorRgb(int colorIndex)
        {
            return s_Colors[SanitizeColor(colorIndex)];
        }

        /// <summary>
        /// Ob ein drawCrosshair-Wert zu den waehlbaren Werten gehoert (siehe Sanitize).
        /// </summary>
        public static bool IsValid(int drawCrosshair)
        {
            // Only the ten listed values count as valid; for example, 9, 11 and 20 are invalid,
            // even though 20 % 10 is 0.
            return Array.IndexOf(s_Choices, drawCrosshair) >= 0;
        }

        /// <summary>
        /// Begrenzt ein eingelesenes drawCrosshair auf die waehlbaren Werte; andere Werte
        /// fallen auf k_DefaultCrosshair zurueck.
        /// </summary>
        public static int Sanitize(int drawCrosshair)
        {
            // For example, 9 gives 1, which is shown as B.
            return IsValid(drawCrosshair) ? drawCrosshair : k_DefaultCrosshair;
        }

        /// <summary>
        /// Schluessel der Fadenkreuzgrafik fuer den TextureManager, null bei 0 (aus).
        /// </summary>
        public static string GetTextureKey(int drawCrosshair)
        {
            // For example, 0 gives null, 10 gives "gfx/2d/crosshaira", and 3 gives
            // "gfx/2d/crosshaird".
            int value = Sanitize(drawCrosshair);
            return value == 0
                ? null
                : k_TexturePrefix + GetLetter(value);
        }

        /// <summary>
        /// Bezeichnung des Listeneintrags: Off (0) oder der Buchstabe der Grafik (A..I).
        /// </summary>
        public static string GetLabel(int drawCrosshair)
        {
            int value = Sanitize(drawCrosshair);
            // For example, 10 gives "A", 1 gives "B", and 8 gives "I".
            return value == 0 ? k_OffLabel : char.ToUpperInvariant(GetLetter(value)).ToString();
        }

        /// <summary>
        /// Listenindex des gewaehlten Fadenkreuzes; ungueltige Werte zaehlen als k_DefaultCrosshair.
        /// </summary>
        public static int IndexOf(int drawCrosshair)
        {
            // This never returns -1, because Sanitize always yields a value contained in
            // s_Choices.
            return Array.IndexOf(s_Choices, Sanitize(drawCrosshair));
        }

        /// <summary>
        /// Buchstabe der Grafik fuer ein waehlbares drawCrosshair: 10 -> 'a', 1..8 -> 'b'..'i'.
        /// </summary>
        private static char GetLetter(int drawCrosshair)
        {
            // After Sanitize only the remainders 0..8 occur; remainder 9 would throw. 0 itself is
            // handled by the callers before this.
            int crosshair = drawCrosshair % NUM_CROSSHAIRS;
            if (crosshair >= k_TextureCount)
            {
                throw new ArgumentOutOfRangeException(nameof(drawCrosshair), drawCrosshair,
                    "Keine Grafik fuer diesen Wert.");
            }
            return (char)('a' + crosshair);
        }

        // drawCrosshair: 0 (aus), 10, 1..8
        private static readonly int[] s_Choices = { 0, 10, 1, 2, 3, 4, 5, 6, 7, 8 };

        // Weiss, Gelb, Tuerkis, Magenta, Orange
        private static readonly int[] s_Colors = { 0xFFFFFF, 0xFFFF00, 0x00FFFF, 0xFF00FF, 0xFF8000 };
        private static readonly string[] s_ColorLabels = { "White", "Yellow", "Cyan", "Magenta", "Orange" };

        private const string k_TexturePrefix = "gfx/2d/crosshair";
        private const string k_OffLabel = "Off";

        /// <summary>
        /// Anzahl der vorhandenen Fadenkreuzgrafiken ('a'..'i').
        /// </summary>
        private const int k_TextureCount = 9;
    }
}
