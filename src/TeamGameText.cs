using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Wording, sounds and icons of the team/flag HUD strip and its chat lines.
    /// </summary>
    internal static class TeamGameText
    {
        // Replaced by the team name in the message formats.
        private const string k_TeamPlaceholder = "%s";

        // Announcer sounds for the GTS_* team events.
        private const string k_RedScoredSound = "sound/chars/mothma/misc/40MOM044";
        private const string k_BlueScoredSound = "sound/chars/mothma/misc/40MOM043";
        private const string k_RedFlagReturnedSound = "sound/chars/mothma/misc/40MOM042";
        private const string k_BlueFlagReturnedSound = "sound/chars/mothma/misc/40MOM041";
        private const string k_RedTookFlagSound = "sound/chars/mothma/misc/40MOM040";
        private const string k_BlueTookFlagSound = "sound/chars/mothma/misc/40MOM039";
        private const string k_RedYsalReturnedSound = "sound/chars/mothma/misc/40MOM050";
        private const string k_BlueYsalReturnedSound = "sound/chars/mothma/misc/40MOM049";
        private const string k_RedTookYsalSound = "sound/chars/mothma/misc/40MOM048";
        private const string k_BlueTookYsalSound = "sound/chars/mothma/misc/40MOM047";
        private const string k_RedLeadsSound = "sound/chars/mothma/misc/40MOM046";
        private const string k_BlueLeadsSound = "sound/chars/mothma/misc/40MOM045";
        private const string k_TeamsTiedSound = "sound/chars/mothma/misc/40MOM032";

        // HUD flag-state icons.
        private const string k_RedFlagTakenIcon = "gfx/hud/mpi_rflag_x";
        private const string k_BlueFlagTakenIcon = "gfx/hud/mpi_bflag_x";
        private const string k_RedFlagIcon = "gfx/hud/mpi_rflag";
        private const string k_BlueFlagIcon = "gfx/hud/mpi_bflag";
        private const string k_RedYsalamiriIcon = "gfx/hud/mpi_rflag_ys";
        private const string k_BlueYsalamiriIcon = "gfx/hud/mpi_bflag_ys";

        /// <summary>Display name of a team number.</summary>
        internal static string TeamName(int team)
        {
            // Any value not listed, including out-of-range ints, is shown as FREE.
            switch ((Jk2Team)team)
            {
                case Jk2Team.TEAM_RED:
                    return "RED";
                case Jk2Team.TEAM_BLUE:
                    return "BLUE";
                case Jk2Team.TEAM_SPECTATOR:
                    return "SPECTATOR";
                default:
                    return "FREE";
            }
        }

        /// <summary>A ctfmessage in chat form: the player's name followed by the message, with the team
        /// placeholder replaced by the team name.</summary>
        internal static string FormatCtfMessage(
            CtfMessage message,
            string playerName,
            string teamName)
        {
            string format;
            switch (message)
            {
                case CtfMessage.CTFMESSAGE_FRAGGED_FLAG_CARRIER:
                    // Uses the literal "%s" rather than the constant. Both are the same text, so
                    // Replace still finds it.
                    format = "killed %s's flag carrier";
                    break;
                case CtfMessage.CTFMESSAGE_FLAG_RETURNED:
                    format = "The " + k_TeamPlaceholder + " flag has returned!";
                    break;
                case CtfMessage.CTFMESSAGE_PLAYER_RETURNED_FLAG:
                    format = "returned the " + k_TeamPlaceholder + " flag!";
                    break;
                case CtfMessage.CTFMESSAGE_PLAYER_CAPTURED_FLAG:
                    format = "captured the " + k_TeamPlaceholder + " flag!";
                    break;
                case CtfMessage.CTFMESSAGE_PLAYER_GOT_FLAG:
                    format = "got the " + k_TeamPlaceholder + " flag!";
                    break;
                default:
                    format = string.Empty;
                    break;
            }

            // An unknown message gives an empty string, not the player name alone.
            if (format.Length == 0)
                return string.Empty;
            // With a null or empty team name, %s is left in the text unchanged.
            if (!string.IsNullOrEmpty(teamName))
                format = format.Replace(k_TeamPlaceholder, teamName);

            // For example, player "Kyle", team "RED" and got-flag give "Kyle got the RED flag!".
            return string.IsNullOrEmpty(playerName) ? format : playerName + " " + format;
        }

        /// <summary>Sound for one GTS_* event; null for events that play no sound.</summary>
        internal static string GetTeamSound(GlobalTeamSound sound, bool isYsalamiri)
        {
            // Only the return and taken events have Ysalamiri variants; the score, lead and tie
            // sounds ignore isYsalamiri.
            switch (sound)
            {
                case GlobalTeamSound.GTS_RED_RETURN:
                    return isYsalamiri ? k_BlueYsalReturnedSound : k_BlueFlagReturnedSound;
                case GlobalTeamSound.GTS_BLUE_RETURN:
                    return isYsalamiri ? k_RedYsalReturnedSound : k_RedFlagReturnedSound;
                case GlobalTeamSound.GTS_RED_TAKEN:
                    return isYsalamiri ? k_RedTookYsalSound : k_RedTookFlagSound;
                case GlobalTeamSound.GTS_BLUE_TAKEN:
                    return isYsalamiri ? k_BlueTookYsalSound : k_BlueTookFlagSound;
                case GlobalTeamSound.GTS_REDTEAM_SCORED:
                    return k_RedScoredSound;
                case GlobalTeamSound.GTS_BLUETEAM_SCORED:
                    return k_BlueScoredSound;
                case GlobalTeamSound.GTS_REDTEAM_TOOK_LEAD:
                    return k_RedLeadsSound;
                case GlobalTeamSound.GTS_BLUETEAM_TOOK_LEAD:
                    return k_BlueLeadsSound;
                case GlobalTeamSound.GTS_TEAMS_ARE_TIED:
                    return k_TeamsTiedSound;
                // Callers must handle null; any other GTS value plays no sound.
                default:
                    return null;
            }
        }

        /// <summary>Icon of the opposing team's flag — the red team sees blue art, every other team red art;
        /// Ysalamiri games use the _ys variants.</summary>
        internal static string GetTheirFlagIcon(Jk2Team localTeam, bool isYsalamiri)
        {
            if (localTeam == Jk2Team.TEAM_RED)
                return isYsalamiri ? k_BlueYsalamiriIcon : k_BlueFlagIcon;

            return isYsalamiri ? k_RedYsalamiriIcon : k_RedFlagIcon;
        }

        /// <summary>Taken icon of this team's own flag; every team but red uses the blue art.</summary>
        internal static string GetOurFlagTakenIcon(Jk2Team localTeam)
        {
            return localTeam == Jk2Team.TEAM_RED ? k_RedFlagTakenIcon : k_BlueFlagTakenIcon;
        }

        /// <summary>True when this team is carrying the opposing team's flag.</summary>
        internal static bool YourTeamHasFlag(Jk2Team localTeam, FlagStatus redFlag, FlagStatus blueFlag)
        {
            // Only red and blue count here; for any other local team the result is always false.
            return (localTeam == Jk2Team.TEAM_RED && blueFlag == FlagStatus.FLAG_TAKEN)
                   || (localTeam == Jk2Team.TEAM_BLUE && redFlag == FlagStatus.FLAG_TAKEN);
        }

        /// <summary>True when this team's own flag has been taken.</summary>
        internal static bool OtherTeamHasFlag(Jk2Team localTeam, FlagStatus redFlag, FlagStatus blueFlag)
        {
            // Same rule as YourTeamHasFlag: a team other than red or blue always gets false.
            return (localTeam == Jk2Team.TEAM_RED && redFlag == FlagStatus.FLAG_TAKEN)
                   || (localTeam == Jk2Team.TEAM_BLUE && blueFlag == FlagStatus.FLAG_TAKEN);
        }
    }
}
