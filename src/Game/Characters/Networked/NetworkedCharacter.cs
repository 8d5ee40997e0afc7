using System;
using Unity.Netcode;

namespace Synotia.JediArena.Runtime.Game.Characters.Networked
{
    /// <summary>
    /// Base of the networked characters: runs the server's spawn step, then tells the character's
    /// other components that the network spawned or despawned it.
    /// </summary>
    public abstract class NetworkedCharacter : NetworkBehaviour
    {
        /// <summary>Raised on every side after the spawn, once OnServerSpawn has run on the server.</summary>
        public event Action OnNetworkSpawnHook;
        public event Action OnNetworkDespawnHook;

        public override void OnNetworkSpawn()
        {
            if (IsServer)
                OnServerSpawn();
            OnNetworkSpawnHook?.Invoke();
        }

        public override void OnNetworkDespawn()
        {
            OnNetworkDespawnHook?.Invoke();
        }

        /// <summary>Runs on the server only, before the spawn hook.</summary>
        protected virtual void OnServerSpawn() { }
    }
}
