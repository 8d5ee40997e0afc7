/*
 * Holds the HUD's fixed layout data: texture paths, base colours, and tables of force and ammo
 * tick positions in the 640x480 virtual space. Other code reads them through constants and three
 * lookup methods. Each tick table has k_MaxTics entries. Its second half reuses the first half's
 * textures in reverse order with a negative width, so each arc is built from seven images drawn
 * once as they are and once mirrored.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    ///     Virtuelle 640x480-Geometrie und Artwork des HUD.
    /// </summary>
    internal static class HudArt
    {
        /// <summary>
        /// Scale factor for the virtual 640x480 coordinates used in the tick tables below.
        /// </summary>
        internal const float k_VirtualScale = 2.25f;

        /// <summary>
        ///     Anzahl der HUD-Ticks.
        /// </summary>
        internal const int k_MaxTics = 14;

        internal const string k_LeftInnerFrame = "gfx/hud/hudleft_innerframe";
        internal const string k_ArmorOuter = "gfx/hud/armor1";
        internal const string k_ArmorInner = "gfx/hud/armor2";
        internal const string k_Health = "gfx/hud/health";
        internal const string k_ArmorTic = "gfx/hud/armor_tic";
        internal const string k_RightInnerFrame = "gfx/hud/hudright_innerframe";
        internal const string k_Crosshair = "gfx/2d/crosshairb";
        internal const string k_RageRecovery = "gfx/mp/f_icon_ragerec";
        internal const string k_ForceSelectBackground = "gfx/hud/background_f";
        internal const string k_ProngOff = "gfx/hud/prong_off";
        internal const string k_ProngOnForce = "gfx/hud/prong_on_f";

        // HUD-Grundfarben
        internal static readonly Color s_HudRed = new Color(0.835f, 0.015f, 0.015f, 1.0f);
        /// <summary>
        /// Colours are full-opacity RGBA in the 0 to 1 range, as Unity's Color uses.
        /// </summary>
        internal static readonly Color s_HudGreen = new Color(0.000f, 0.613f, 0.097f, 1.0f);
        // Teamfarben
        internal static readonly Color s_RedTeamTint = new Color(1.0f, 0.5f, 0.5f, 1.0f);
        internal static readonly Color s_BlueTeamTint = new Color(0.5f, 0.5f, 1.0f, 1.0f);
        // Fadenkreuzfarben je Ziel
        internal static readonly Color s_CrosshairHostile = new Color(1.0f, 0.0f, 0.0f, 1.0f);
        internal static readonly Color s_CrosshairAlly = new Color(0.0f, 1.0f, 0.0f, 1.0f);
        /// <summary>
        /// Grey is used when the crosshair target can be neither hostile nor ally.
        /// </summary>
        internal static readonly Color s_CrosshairUntargetable = new Color(0.4f, 0.4f, 0.4f, 1.0f);

        // Force- und Munitions-Ticks, Position virtuell 640x480, Breite -N = horizontal gespiegelt
        private static readonly TicPosition[] s_ForceTicPos =
        {
            new TicPosition(11, 41, 20, 10, "gfx/hud/force_tick1"),
            new TicPosition(12, 45, 20, 10, "gfx/hud/force_tick2"),
            new TicPosition(14, 49, 20, 10, "gfx/hud/force_tick3"),
            new TicPosition(17, 52, 20, 10, "gfx/hud/force_tick4"),
            new TicPosition(22, 55, 10, 10, "gfx/hud/force_tick5"),
            new TicPosition(28, 57, 10, 20, "gfx/hud/force_tick6"),
            new TicPosition(34, 59, 10, 10, "gfx/hud/force_tick7"),
            new TicPosition(46, 59, -10, 10, "gfx/hud/force_tick7"),
            new TicPosition(52, 57, -10, 20, "gfx/hud/force_tick6"),
            new TicPosition(58, 55, -10, 10, "gfx/hud/force_tick5"),
            new TicPosition(63, 52, -20, 10, "gfx/hud/force_tick4"),
            new TicPosition(66, 49, -20, 10, "gfx/hud/force_tick3"),
            new TicPosition(68, 45, -20, 10, "gfx/hud/force_tick2"),
            new TicPosition(69, 41, -20, 10, "gfx/hud/force_tick1"),
        };

        /// <summary>
        /// Same layout as the force ticks: entries 0 to 6 use ammo_tick7 down to ammo_tick1 with
        /// width 10, and entries 7 to 13 use them in reverse with width -10. For example, entries 6
        /// and 7 both use ammo_tick1, at x 34 and x 47.
        /// </summary>
        private static readonly TicPosition[] s_AmmoTicPos =
        {
            new TicPosition(12, 34, 10, 10, "gfx/hud/ammo_tick7"),
            new TicPosition(13, 28, 10, 10, "gfx/hud/ammo_tick6"),
            new TicPosition(15, 23, 10, 10, "gfx/hud/ammo_tick5"),
            new TicPosition(19, 19, 10, 10, "gfx/hud/ammo_tick4"),
            new TicPosition(23, 15, 10, 10, "gfx/hud/ammo_tick3"),
            new TicPosition(29, 12, 10, 10, "gfx/hud/ammo_tick2"),
            new TicPosition(34, 11, 10, 10, "gfx/hud/ammo_tick1"),
            new TicPosition(47, 11, -10, 10, "gfx/hud/ammo_tick1"),
            new TicPosition(52, 12, -10, 10, "gfx/hud/ammo_tick2"),
            new TicPosition(58, 15, -10, 10, "gfx/hud/ammo_tick3"),
            new TicPosition(62, 19, -10, 10, "gfx/hud/ammo_tick4"),
            new TicPosition(66, 23, -10, 10, "gfx/hud/ammo_tick5"),
            new TicPosition(68, 28, -10, 10, "gfx/hud/ammo_tick6"),
            new TicPosition(69, 34, -10, 10, "gfx/hud/ammo_tick7"),
        };

        // Symbole der Force-Maechte, Index = Force-Macht
        private static readonly string[] s_HolocronIcons =
        {
            "gfx/mp/f_icon_lt_heal", "gfx/mp/f_icon_levitation", "gfx/mp/f_icon_speed",
            "gfx/mp/f_icon_push", "gfx/mp/f_icon_pull", "gfx/mp/f_icon_lt_telepathy",
            "gfx/mp/f_icon_dk_grip", "gfx/mp/f_icon_dk_l1", "gfx/mp/f_icon_dk_rage",
            "gfx/mp/f_icon_lt_protect", "gfx/mp/f_icon_lt_absorb", "gfx/mp/f_icon_lt_healother",
            "gfx/mp/f_icon_dk_forceother", "gfx/mp/f_icon_dk_drain", "gfx/mp/f_icon_sight",
            "gfx/mp/f_icon_saber_attack", "gfx/mp/f_icon_saber_defend", "gfx/mp/f_icon_saber_throw",
        };

        /// <summary>
        /// Returns the icon path for a force power index, or null outside 0 to 17. For example, -1
        /// or 18 gives null and 2 gives the speed icon.
        /// </summary>
        internal static string HolocronIcons(int forcePower)
        {
            if (forcePower < 0 || forcePower >= s_HolocronIcons.Length)
            {
                return null;
            }
            return s_HolocronIcons[forcePower];
        }

        /// <summary>
        /// No range check here: index must be 0 to k_MaxTics - 1, or the array access throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static TicPosition ForceTicPos(int index)
        {
            return s_ForceTicPos[index];
        }

        /// <summary>
        /// Same range rule as ForceTicPos, 0 to 13.
        /// </summary>
        internal static TicPosition AmmoTicPos(int index)
        {
            return s_AmmoTicPos[index];
        }

        /// <summary>
        ///     Ein HUD-Tick - x/y/width/height virtuell 640x480, width -N horizontal gespiegelt.
        /// </summary>
        internal readonly struct TicPosition
        {
            /// <summary>
            /// Virtual 640x480 coordinates; x and y are the same for a tick and its mirrored twin
            /// only if the layout makes them so, which the tables set per entry.
            /// </summary>
            public readonly int x;
            public readonly int y;
            /// <summary>
            /// A negative width marks a horizontal mirror, so code using this must take its
            /// absolute value for size and use the sign for flipping.
            /// </summary>
            public readonly int width;
            public readonly int height;
            /// <summary>
            /// Texture path, with no file extension, in the same form as the constants above.
            /// </summary>
            public readonly string file;

            public TicPosition(int x, int y, int width, int height, string file)
            {
                this.x = x;
                this.y = y;
                this.width = width;
                this.height = height;
                this.file = file;
            }
        }
    }
}
