using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// What one LateUpdate of a player's presentation acts on: the networked state, where the model is
    /// and whose point of view it is seen from.
    /// </summary>
    internal struct PlayerViewFrame
    {
        public RemotePlayerState state;
        public GameObject model;
        public Vector3 origin;
        public int entityNumber;
        public bool isLocal;
        public bool isSeenFromOutside;
        public bool isHidden;
        public bool isFading;
        public int nowMs;
        public int frameMs;
        public Jk2Team team;
        public Jk2Gametype gametype;

        /// <summary>
        /// Bit n of forcePowersActive is power n, so power index 3 tests mask 8. The index must
        /// stay below 32, because an int shift count wraps at 32.
        /// </summary>
        public readonly bool HasActivePower(ForcePower power)
        {
            return (state.forcePowersActive & (1 << (int)power)) != 0;
        }
    }
}
