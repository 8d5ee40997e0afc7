/*
 * Resettable flag-game state. TeamGameState holds match-wide flag statuses, the last capture and
 * the times flags were taken. PlayerTeamState holds one player's flag-related tallies and time
 * stamps. Each class's Clear restores its starting values.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class TeamGameState
    {
        /// <summary>
        /// This is -1 cast to FlagStatus, a value that Clear never assigns.
        /// </summary>
        public const FlagStatus k_InvalidStatus = (FlagStatus)(-1);

        public int last_flag_capture;
        public Jk2Team last_capture_team;
        public FlagStatus redStatus;
        public FlagStatus blueStatus;
        public FlagStatus flagStatus;
        public int redTakenTime;
        public int blueTakenTime;

        /// <summary>
        /// Sets all three flag statuses to FLAG_ATBASE and the last capturing team to TEAM_FREE,
        /// and zeroes the capture and taken times.
        /// </summary>
        public void Clear()
        {
            last_flag_capture = 0;
            last_capture_team = Jk2Team.TEAM_FREE;
            redStatus = FlagStatus.FLAG_ATBASE;
            blueStatus = FlagStatus.FLAG_ATBASE;
            flagStatus = FlagStatus.FLAG_ATBASE;
            redTakenTime = 0;
            blueTakenTime = 0;
        }
    }

    public sealed class PlayerTeamState
    {
        public PlayerTeamStateState state;
        public int captures;
        public int basedefense;
        public int carrierdefense;
        public int flagrecovery;
        public int fragcarrier;
        public int assists;
        public int lasthurtcarrier;
        public int lastreturnedflag;
        public int flagsince;
        public int lastfraggedcarrier;

        /// <summary>
        /// Returns state to TEAM_BEGIN and zeroes every counter and time stamp.
        /// </summary>
        public void Clear()
        {
            state = PlayerTeamStateState.TEAM_BEGIN;
            captures = 0;
            basedefense = 0;
            carrierdefense = 0;
            flagrecovery = 0;
            fragcarrier = 0;
            assists = 0;
            lasthurtcarrier = 0;
            lastreturnedflag = 0;
            flagsince = 0;
            lastfraggedcarrier = 0;
        }
    }
}
