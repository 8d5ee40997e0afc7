/*
 * Mutable level-wide match state covering sorted clients, team scores, timing, client counts, vote
 * tallies and duel bookkeeping. Client slots are stored as indices, and k_NoClient (-1) means no
 * client.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class LevelState
    {
        public const int k_NoClient = -1;

        /// <summary>
        /// Both arrays have fixed sizes: 32 client slots and 4 team score entries.
        /// </summary>
        public readonly int[] sortedClients = new int[32];
        public int follow1 = k_NoClient;
        public int follow2 = k_NoClient;
        public readonly int[] teamScores = new int[4];
        public int startTime;
        public int warmupTime;
        public int intermissionQueued;
        public int intermissiontime;
        /// <summary>
        /// Derived rather than stored, so any nonzero intermissiontime counts as being in
        /// intermission.
        /// </summary>
        public bool IsIntermission => intermissiontime != 0;
        public bool readyToExit;
        public int exitTime;
        public bool restarted;
        public int numConnectedClients;
        public int numNonSpectatorClients;
        public int numPlayingClients;
        public int numVotingClients;
        public int voteTime;
        public int voteExecuteTime;
        public int voteYes;
        public int voteNo;
        public string voteString = string.Empty;
        public string voteDisplayString = string.Empty;
        public int gDuelist1 = k_NoClient;
        public int gDuelist2 = k_NoClient;
        public int duelWinner = k_NoClient;
        /// <summary>
        /// Both start at -9999 rather than zero.
        /// </summary>
        public int scores1 = -9999;
        public int scores2 = -9999;
        public bool gDuelExit;
        public bool gDidDuelStuff;
    }
}
