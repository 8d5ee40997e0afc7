namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    using System;
    using System.Text;
    using Synotia.JediArena.Runtime.Game.Characters.Shared;

    /// <summary>
    /// Die Namens- und Skin-Regeln aus g_client.c ClientUserinfoChanged: was als
    /// Spielername gilt und welcher Skin einem Client unter einem Teammodus
    /// aufgezwungen wird.
    /// </summary>
    public static class ClientUserinfoRules
    {
        public const string k_DefaultName = "Padawan";

        private const char k_ColorEscape = '^';
        private const int k_ColorIndexMask = 7;
        private const int k_MaxConsecutiveSpaces = 3;

        // Trenner zwischen Modell und Skin im Model-String und die beiden
        // Team-Skins.
        private const char k_SkinSeparator = '/';
        private const string k_RedSkin = "red";
        private const string k_BlueSkin = "blue";

        /// <summary>
        /// ClientCleanName: entfernt fuehrende Leerzeichen, laesst hoechstens
        /// drei aufeinanderfolgende Leerzeichen stehen, streicht schwarze
        /// Farbcodes und kuerzt den Namen. Ein Name ohne sichtbare Zeichen wird
        /// zu "Padawan".
        /// </summary>
        public static string ClientCleanName(string input)
        {
            // Capped at 35 characters: a two-character color code is added only while the length
            // is at most 33, and a plain character while it is at most 34.
            const int maxNameLength = 35;
            const int trailingSpacesKept = maxNameLength - 2;
            const int trailingSlotKept = maxNameLength - 1;
            var trimmed = new StringBuilder(maxNameLength);
            var visibleCharacters = 0;
            var consecutiveSpaces = 0;
            input ??= string.Empty;

            for (var index = 0; index < input.Length; index++)
            {
                char character = input[index];
                // Only spaces before anything has been appended are dropped; spaces after a
                // leading color code are kept.
                if (trimmed.Length == 0 && character == ' ')
                {
                    continue;
                }

                if (character == k_ColorEscape)
                {
                    // A lone '^' at the end stops the name there.
                    if (index + 1 >= input.Length)
                    {
                        break;
                    }

                    char colorCharacter = input[index + 1];
                    index++;
                    // Subtraction binds before &, so codes whose digit offset is a multiple of 8,
                    // such as "^0" and "^8", are black and dropped together with their '^'.
                    if ((colorCharacter - '0' & k_ColorIndexMask) != 0)
                    {
                        if (trimmed.Length > trailingSpacesKept)
                        {
                            // Running out of room ends the whole name; nothing after it is added.
                            break;
                        }

                        trimmed.Append(character).Append(colorCharacter);
                    }

                    continue;
                }

                if (character == ' ')
                {
                    consecutiveSpaces++;
                    // The fourth and later spaces in a row are dropped. Color codes skip this
                    // step, so they neither reset nor add to the count.
                    if (consecutiveSpaces > k_MaxConsecutiveSpaces)
                    {
                        continue;
                    }
                }
                else
                {
                    consecutiveSpaces = 0;
                }

                if (trimmed.Length > trailingSlotKept)
                {
                    break;
                }

                trimmed.Append(character);
                // Spaces count as visible, so a name made only of color codes, e.g. "^1", becomes
                // "Padawan".
                visibleCharacters++;
            }

            return trimmed.Length != 0 && visibleCharacters != 0 ? trimmed.ToString() : k_DefaultName;
        }

        /// <summary>
        /// Der Team-Skin unter einem Teammodus: blau fuer TEAM_BLUE, sonst rot.
        /// </summary>
        public static string TeamModel(string model, Jk2Team team, Jk2Gametype gametype)
        {
            // A null or empty model, or a gametype ordered before GT_TEAM, is returned unchanged.
            if (string.IsNullOrEmpty(model) || gametype < Jk2Gametype.GT_TEAM)
            {
                return model;
            }

            var skin = team == Jk2Team.TEAM_BLUE ? k_BlueSkin : k_RedSkin;
            // Everything after the first '/' is replaced: "kyle/default" and "kyle" both become
            // "kyle/red"; every team but blue gets red.
            var separator = model.IndexOf(k_SkinSeparator);
            var prefix = separator < 0 ? model : model.Substring(0, separator);
            return $"{prefix}{k_SkinSeparator}{skin}";
        }
    }
}
