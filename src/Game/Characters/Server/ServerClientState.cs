/*
 * Per-client mutable server record holding button masks, water and timing counters, and spawn and
 * inactivity flags. Only the player reference is fixed at construction; every other field starts
 * at its default and is written by callers.
 */
using Unity.Netcode;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class ServerClientState
    {
        public int buttons;
        public int oldbuttons;
        public int timeResidual;
        public int waterlevel;
        public int watertype;
        public int sentEventSequence;
        public bool hasSpawned;
        public int inactivityTime;
        public bool inactivityWarning;
        public GameRulesClient rules;
        public readonly IServerPlayer player;
        public string userinfoModel;
        public ServerClientState(IServerPlayer player)
        {
            this.player = player;
        }
    }
}
