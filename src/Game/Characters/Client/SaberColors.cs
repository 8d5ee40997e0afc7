/*
 * Maps a saber colour to its glow and core texture paths, its light colour and its trail colour,
 * held in parallel tables indexed by the colour's integer value. Every lookup first passes the
 * colour through Normalize, so out-of-range values read the blue entries. Resolve also forces team
 * colours in team game types.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Lightsaber palette shared by the saber meshes and the blade light (JK2 CG_AddSaberBlade /
    /// CG_AddSaberBladeLight): glow and core texture paths, light colours and trail colours.
    /// </summary>
    public static class SaberColors
    {
        private const string k_TextureDirectory = "gfx/effects/sabers/";
        private const string k_GlowSuffix = "_glow2";
        private const string k_CoreSuffix = "_line";
        private const int k_ColorCount = 6;

        /// <summary>
        /// This order must match SaberColor's integer values, since every table is indexed by
        /// (int)color. The field must also stay above the two path arrays, because static
        /// initialisers run in textual order and BuildPaths reads s_Names.
        /// </summary>
        private static readonly string[] s_Names =
        {
            "red", "orange", "yellow", "green", "blue", "purple",
        };

        /// <summary>
        /// Built once at type initialisation; index 3, for example, gives
        /// gfx/effects/sabers/green_glow2.
        /// </summary>
        private static readonly string[] s_GlowTextures = BuildPaths(k_GlowSuffix);
        private static readonly string[] s_CoreTextures = BuildPaths(k_CoreSuffix);

        private static readonly Color[] s_LightColors =
        {
            new Color(1f, 0.2f, 0.2f),
            new Color(1f, 0.5f, 0.1f),
            new Color(1f, 1f, 0.2f),
            new Color(0.2f, 1f, 0.2f),
            new Color(0.2f, 0.4f, 1f),
            new Color(0.9f, 0.2f, 1f),
        };

        private static readonly Color32[] s_TrailColors =
        {
            new Color32(255, 0, 0, 255),
            new Color32(255, 64, 0, 255),
            new Color32(255, 255, 0, 255),
            new Color32(0, 255, 0, 255),
            new Color32(0, 64, 255, 255),
            new Color32(220, 0, 255, 255),
        };

        /// <summary>
        /// Team sabers: in team modes a team always fights in its colour - red team SABER_RED, blue team
        /// SABER_BLUE. Anything else, and any out-of-range colour, resolves to the invalid-colour default (blue).
        /// </summary>
        public static SaberColor Resolve(SaberColor chosenColor, Jk2Gametype gametype, Jk2Team team)
        {
            // Relies on the game types being ordered so that every team mode compares at or above
            // GT_TEAM. In those modes, a team other than red or blue falls through to the chosen
            // colour.
            if (gametype >= Jk2Gametype.GT_TEAM)
            {
                if (team == Jk2Team.TEAM_RED)
                {
                    return SaberColor.SABER_RED;
                }

                if (team == Jk2Team.TEAM_BLUE)
                {
                    return SaberColor.SABER_BLUE;
                }
            }

            return Normalize(chosenColor);
        }

        public static string GetGlowTexture(SaberColor color)
        {
            return s_GlowTextures[(int)Normalize(color)];
        }

        public static string GetCoreTexture(SaberColor color)
        {
            return s_CoreTextures[(int)Normalize(color)];
        }

        public static Color GetLightColor(SaberColor color)
        {
            return s_LightColors[(int)Normalize(color)];
        }

        public static Color32 GetTrailColor(SaberColor color)
        {
            return s_TrailColors[(int)Normalize(color)];
        }

        private static SaberColor Normalize(SaberColor color)
        {
            // A value of 6 or -1 becomes SABER_BLUE, while 0 to 5 pass through unchanged.
            return (int)color < 0 || (int)color >= k_ColorCount ? SaberColor.SABER_BLUE : color;
        }

        private static string[] BuildPaths(string suffix)
        {
            string[] paths = new string[s_Names.Length];
            for (int index = 0; index < paths.Length; index++)
            {
                paths[index] = k_TextureDirectory + s_Names[index] + suffix;
            }

            return paths;
        }
    }
}
