/*
 * Pairs a client's number and its PlayerState with the session fields that the game rules read and
 * update, such as team, spectator mode, win and loss counts, and vote count.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class GameRulesClient
    {
        private const int PERS_SCORE = 0;

        public readonly int clientNum;
        public readonly PlayerState ps;
        public readonly PlayerTeamState teamState = new();

        public ClientConnected connected;
        public string netname = string.Empty;
        public int voteCount;
        public Jk2Team sessionTeam;
        public int spectatorTime;
        public SpectatorState spectatorState;
        public int spectatorClient;
        public int wins;
        public int losses;
        public bool readyToExit;
        public int switchTeamTime;

        public GameRulesClient(int clientNum, PlayerState ps)
        {
            this.clientNum = clientNum;
            this.ps = ps;
        }

        /// <summary>
        /// Health and Score read ps on each access, so they follow any change made to the
        /// PlayerState.
        /// </summary>
        public int Health => this.ps.stats[0];

        public int Score => this.ps.persistant[PERS_SCORE];

        /// <summary>
        /// Following requires both the spectator team and the follow state; a spectator in any
        /// other state is not following.
        /// </summary>
        public bool IsFollowing => this.sessionTeam == Jk2Team.TEAM_SPECTATOR
                                   && this.spectatorState == SpectatorState.SPECTATOR_FOLLOW;
    }
}
