/*
 * Turns raw game values (force-power and stance indices, seconds, scores, ranks, team scores and
 * game types) into the strings the HUD shows, and holds the fixed labels it uses. Every method is
 * a stateless static that reads only its arguments and the read-only tables here, so calls can
 * come in any order. Out-of-range indices and unlisted game types give an empty string instead of
 * throwing. PlaceString is shared by the place and kill-message formatters, so both spell ordinals
 * the same way.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The formatting rules behind the player HUD. Every function here is pure.
    /// </summary>
    internal static class PlayerHudText
    {
        /// <summary>
        /// Fixed labels with no formatting applied; callers use them exactly as they stand.
        /// </summary>
        internal const string k_WaitingForPlayers = "Waiting for players";
        internal const string k_Spectator = "SPECTATOR";
        internal const string k_SpectatorHint = "Choose 'Join' from the menu to enter the game";
        internal const string k_Dueling = "Dueling";
        internal const string k_RespawnHint = "Press ATTACK to respawn";
        internal const string k_GameOver = "GAME OVER";
        internal const string k_Go = "GO!";

        internal const string k_Spectators = "Spectators";
        internal const string k_ColumnName = "Name";
        internal const string k_ColumnScore = "Score";
        internal const string k_ColumnPing = "Ping";
        internal const string k_ColumnTime = "Time";

        /// <summary>
        /// Names of the force powers the HUD can show as the selected power.
        /// </summary>
        private static readonly string[] s_ShowPowersName = new string[]
        {
            "Heal",          // FP_HEAL
            "Jump",          // FP_LEVITATION
            "Speed",         // FP_SPEED
            "Push",          // FP_PUSH
            "Pull",          // FP_PULL
            "Mind Trick",    // FP_TELEPATHY
            "Grip",          // FP_GRIP
            "Lightning",     // FP_LIGHTNING
            "Dark Rage",     // FP_RAGE
            "Protect",       // FP_PROTECT
            "Absorb",        // FP_ABSORB
            "Team Heal",     // FP_TEAM_HEAL
            "Team Replenish",// FP_TEAM_FORCE
            "Drain",         // FP_DRAIN
            "Seeing",        // FP_SEE
            "Saber Attack",  // FP_SABERATTACK
            "Saber Defend",  // FP_SABERDEFEND
            "Saber Throw"    // FP_SABERTHROW
        };

        /// <summary>
        /// Indexed by stance level minus one, so level 1 reads FAST and level 3 reads STRONG; see
        /// GetSaberStanceName.
        /// </summary>
        private static readonly string[] s_SaberStanceNames = new string[] { "FAST", "MEDIUM", "STRONG" };
        private const string k_TiedFor = "Tied for ";
        private const int k_SecondsPerMinute = 60;

        internal static string GetForcePowerName(int forcePower)
        {
            // The force-power number is the index itself, 0 to 17. Anything outside the table,
            // negatives included, gives an empty string, so the HUD shows nothing instead of
            // throwing.
            if (forcePower < 0 || forcePower >= s_ShowPowersName.Length)
            {
                return string.Empty;
            }

            return s_ShowPowersName[forcePower];
        }

        internal static string GetSaberStanceName(int saberAnimLevel)
        {
            // Stance levels are 1-based: levels 1 to 3 map to indices 0 to 2. Zero, negatives and
            // anything above 3 give an empty string.
            if (saberAnimLevel < 1 || saberAnimLevel > s_SaberStanceNames.Length)
            {
                return string.Empty;
            }

            return s_SaberStanceNames[saberAnimLevel - 1];
        }

        /// <summary>Minutes and seconds, e.g. "9:05".</summary>
        internal static string FormatTimer(uint totalSeconds)
        {
            // Integer division and remainder split the total. Seconds are zero-padded to two
            // digits but minutes are not, so 545 gives "9:05" and 3725 gives "62:05".
            return string.Format("{0}:{1:00}",
                totalSeconds / k_SecondsPerMinute, totalSeconds % k_SecondsPerMinute);
        }

        internal static string FormatScore(int score)
        {
            return string.Format("Score: {0}", score);
        }

        internal static string FormatLeader(int score)
        {
            return string.Format("Leader: {0}", score);
        }

        internal static string FormatStartsIn(uint seconds)
        {
            return string.Format("Starts in: {0}", seconds);
        }

        /// <summary>With no limit the current round is shown bare.</summary>
        internal static string FormatRound(int currentRound, int roundLimit)
        {
            // A zero or negative limit counts as no limit, so (3, 0) gives "Round 3" and (3, 5)
            // gives "Round 3/5".
            if (roundLimit <= 0)
            {
                return string.Format("Round {0}", currentRound);
            }

            return string.Format("Round {0}/{1}", currentRound, roundLimit);
        }

        internal static string FormatKilledBy(string killerName)
        {
            return "Killed by " + killerName;
        }

        internal static string FormatHitConfirm(int damage)
        {
            return string.Format("-{0}", damage);
        }

        internal static string FormatFps(int framesPerSecond)
        {
            return string.Format("{0}fps", framesPerSecond);
        }

        internal static string FormatPing(int pingMs)
        {
            return string.Format("{0} ms", pingMs);
        }

        internal static string FormatNextMap(string mapName, uint secondsRemaining)
        {
            // The count is unsigned, so this branch runs only at exactly zero and replaces the
            // countdown with a loading message.
            if (secondsRemaining <= 0)
            {
                return "Loading " + mapName + "...";
            }

            return string.Format("Next map: {0} in {1}...", mapName, secondsRemaining);
        }

        /// <summary>
        /// The ordinal placing: tied players get "Tied for ", placings get "1st/2nd/3rd"/"Nth",
        /// with 11-13 taking "th".
        /// </summary>
        internal static string PlaceString(int rank, bool isTied)
        {
            string suffix;
            // 11, 12 and 13 are caught before the last-digit rule, which would otherwise give
            // 11st, 12nd and 13rd.
            if (rank == 11 || rank == 12 || rank == 13)
            {
                suffix = "th";
            }
            else
            {
                // The last digit picks the suffix: 21 gives 21st, 22 gives 22nd, 4 gives 4th.
                suffix = (rank % 10) switch
                {
                    1 => "st",
                    2 => "nd",
                    3 => "rd",
                    _ => "th"
                };
            }

            // A tied rank 2 gives "Tied for 2nd"; untied it gives "2nd".
            return string.Format("{0}{1}{2}", isTied ? k_TiedFor : string.Empty, rank, suffix);
        }

        internal static string FormatPlace(int rank, bool isTied, int playerCount, int score)
        {
            // Rank 3, untied, out of 8 players with 15 points gives "3rd place (of 8) with 15".
            return string.Format("{0} place (of {1}) with {2}", PlaceString(rank, isTied), playerCount, score);
        }

        /// <summary>'x leads y to z' / 'Teams are tied at z'.</summary>
        internal static string FormatTeamStanding(int redScore, int blueScore)
        {
            // Equal scores report the shared value. Otherwise the higher side is named first, so
            // red 5 and blue 8 give "Blue leads 8 to 5".
            if (redScore == blueScore)
            {
                return string.Format("Teams are tied at {0}", redScore);
            }

            return redScore < blueScore
                ? string.Format("Blue leads {0} to {1}", blueScore, redScore)
                : string.Format("Red leads {0} to {1}", redScore, blueScore);
        }

        /// <summary>
        /// The 'You killed X' message; the place line is added only once the player is ranked.
        /// </summary>
        /// <param name="isRanked">Whether the leaderboard is known yet; before it, no place string.</param>
        /// <param name="rank">1-based placing.</param>
        internal static string FormatKillMessage(string victimName, bool isRanked, int rank, bool isTied,
            int score)
        {
            // Both forms put the same ^7 suffix straight after the name. The ranked form moves the
            // placing to a second line, so rank 1, untied, with 4 points gives "1st place with 4."
            // after the break.
            if (!isRanked)
            {
                return "You killed " + victimName + "^7";
            }

            return string.Format("You killed {0}^7.\n{1} place with {2}.",
                victimName, PlaceString(rank, isTied), score);
        }

        internal static string GetGametypeName(Jk2Gametype gametype)
        {
            // Game types not listed here, including any value outside the enum's named members,
            // map to an empty string.
            return gametype switch
            {
                Jk2Gametype.GT_FFA => "Free For All",
                Jk2Gametype.GT_HOLOCRON => "Holocron FFA",
                Jk2Gametype.GT_JEDIMASTER => "Jedi Master",
                Jk2Gametype.GT_TOURNAMENT => "Duel",
                Jk2Gametype.GT_TEAM => "Team FFA",
                Jk2Gametype.GT_SAGA => "N/A",
                Jk2Gametype.GT_CTF => "Capture the Flag",
                Jk2Gametype.GT_CTY => "Capture the Ysalamiri",
                _ => string.Empty
            };
        }

        /// <summary>
        /// The rules line for Free For All and Team FFA; other game types have none.
        /// </summary>
        internal static string GetRules(Jk2Gametype gametype)
        {
            // The team rule carries its own line break, so it always takes two lines.
            return gametype switch
            {
                Jk2Gametype.GT_FFA => "Rules:  Defeat your enemies to score points!",
                Jk2Gametype.GT_TEAM => "Rules:  Join with your teammates to defeat the players\non the other team.",
                _ => string.Empty
            };
        }
    }
}
