// Stand-in for the networking library: NetworkObject, the identity of a networked game object.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        /// <summary>The registered prefab this object is (a clone of); Instantiate copies it. Null for a scene object.</summary>
        internal string m_PrefabName;
        [NonSerialized] internal ulong m_Id;
        [NonSerialized] internal ulong m_Owner;
        [NonSerialized] internal bool m_Spawned;
        [NonSerialized] internal bool m_PlayerObject;
        [NonSerialized] internal bool m_SceneObject;
        [NonSerialized] internal NetworkBehaviour[] m_Behaviours;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public ulong NetworkObjectId => m_Id;
        public ulong OwnerClientId => m_Owner;
        public bool IsSpawned => m_Spawned;
        public bool IsPlayerObject => m_PlayerObject;
        public bool IsOwner => m_Spawned && NetworkManager != null && m_Owner == NetworkManager.LocalClientId;
        public bool IsLocalPlayer => m_PlayerObject && IsOwner;
        public bool DestroyWithScene { get; set; }

        public void Spawn(bool destroyWithScene = false) => SpawnAs(NetworkManager.ServerClientId, false, destroyWithScene);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnAs(clientId, false, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnAs(clientId, true, destroyWithScene);

        void SpawnAs(ulong owner, bool player, bool destroyWithScene)
        {
            DestroyWithScene = destroyWithScene;
            Manager().SpawnObject(this, owner, player, false);
        }

        public void Despawn(bool destroy = true) => Manager().DespawnObject(this, destroy);

        public void ChangeOwnership(ulong newOwnerClientId) => Manager().ChangeOwnership(this, newOwnerClientId);

        NetworkManager Manager()
        {
            var manager = NetworkManager;
            // A call from a non-server side throws InvalidOperationException in this stub, unlike
            // the library, which throws its own NotServerException.
            if (manager == null || !manager.IsServer)
                throw new InvalidOperationException("Only the server can spawn, despawn or change the ownership of a NetworkObject.");
            return manager;
        }

        internal static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>Destroying a spawned object despawns it (on the server: on every client too).</summary>
        void OnDestroy()
        {
            if (m_Spawned && NetworkManager != null)
                NetworkManager.DespawnObject(this, true);
        }
    }
}
