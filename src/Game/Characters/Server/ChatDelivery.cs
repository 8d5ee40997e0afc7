/*
 * Two plain server-side data holders. ChatDelivery is an immutable record of one chat line,
 * carrying the sender's client number, name, colour character, text and a team-chat flag.
 * GameRulesCvars is a mutable set of match-rule values, and From copies them out of a
 * ServerConfiguration.
 */
using Synotia.JediArena.Runtime.DataManagement;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{

    public readonly struct ChatDelivery
    {
        public readonly int clientNum;
        public readonly string name;
        public readonly char color;
        public readonly string message;
        public readonly bool isTeamChat;

        public ChatDelivery(int clientNum, string name, char color, string message, bool isTeamChat)
        {
            this.clientNum = clientNum;
            this.name = name;
            this.color = color;
            this.message = message;
            this.isTeamChat = isTeamChat;
        }
    }

    public sealed class GameRulesCvars
    {
        /// <summary>
        /// These initial values only hold for instances created directly with new, because From
        /// assigns every field of the object.
        /// </summary>
        public int fraglimit = 20;
        public int duel_fraglimit = 10;
        public int timelimit;
        public int capturelimit = 8;
        public int g_warmup = 20;
        public bool g_doWarmup;
        public bool g_allowVote = true;
        public bool g_teamAutoJoin;
        public bool g_teamForceBalance;
        public int g_maxGameClients;

        /// <summary>
        /// Every field is copied unchanged except g_doWarmup, which is an integer in the
        /// configuration. Any nonzero value turns warmup on, so 2 counts the same as 1.
        /// </summary>
        public static GameRulesCvars From(ServerConfiguration config)
        {
            return new GameRulesCvars
            {
                fraglimit = config.fraglimit,
                duel_fraglimit = config.duel_fraglimit,
                timelimit = config.timelimit,
                capturelimit = config.capturelimit,
                g_warmup = config.g_warmup,
                g_doWarmup = config.g_doWarmup != 0,
                g_allowVote = config.g_allowVote,
                g_teamAutoJoin = config.g_teamAutoJoin,
                g_teamForceBalance = config.g_teamForceBalance,
                g_maxGameClients = config.g_maxGameClients
            };
        }
    }
}
