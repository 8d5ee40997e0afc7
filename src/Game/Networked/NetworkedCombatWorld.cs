/*
 * Replicates the host's missiles, map-spawned world entities and holdables to clients. Each
 * server-side publish call stores the newest state per entity number and sends it to non-server
 * peers. A client that joins later asks the server for everything stored and gets the reply as
 * RPCs aimed only at itself. Map-load phases drive the round. Started clears stored state, the
 * client presenter and the music. Complete spawns entities from the map's entity string on the
 * host, or on a client loads the map into the presenter, requests the snapshot and starts music.
 * The Start and Stop methods here are called from network spawn and despawn.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.ChatManagement;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.World.Client;
using Synotia.JediArena.Runtime.Game.World.Server;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.Management.MapManagement;
using Synotia.JediArena.Runtime.SoundManagement;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Networked
{
    /// <summary>
    ///     The replicated host of the authoritative combat simulation. On the
    ///     host, network spawn loads the server configuration and builds the
    ///     server world; on despawn it is torn down. Clients get presenters
    ///     for combat, world entities and missiles instead.
    ///     <para>
    ///         <b>Setup.</b> The scene must hold a
    ///         <see cref="ServerConfigurationLoader" /> and a
    ///         <see cref="CharacterTables" /> registered with the service locator
    ///         before this object spawns - without them there is no
    ///         simulation.
    ///     </para>
    ///     <para>
    ///         <b>Simulation ticks.</b> <c>RunFrame</c> is driven from
    ///         <c>NetworkTickSystem.Tick</c> - the engine's fixed
    ///         simulation tick (<c>NetworkConfig.TickRate</c>).
    ///     </para>
    /// </summary>
    public partial class NetworkedCombatWorld :
        NetworkBehaviour,
        IServerCombatEvents,
        IMissileEvents,
        IHoldableEntityEvents,
        IWorldEntityEvents,
        IWorldEntityScene
    {
        /// <summary>
        /// Assigned on network spawn and cleared on despawn when it still points here.
        /// </summary>
        public static NetworkedCombatWorld Singleton { get; private set; }

        /// <summary>The authoritative world on the host; null on clients.</summary>
        internal ServerCombatWorld ServerWorld => m_ServerWorld;

        /// <summary>
        /// Newest holdable state per entity number. It is used only to answer late joiners,
        /// filtered by entities that are still published.
        /// </summary>
        private readonly Dictionary<int, HoldableEntityState> m_PublishedHoldables =
            new Dictionary<int, HoldableEntityState>();
        /// <summary>
        /// Reused buffer for building the holdable snapshot array.
        /// </summary>
        private readonly List<HoldableEntityState> m_HoldableSnapshot =
            new List<HoldableEntityState>();
        /// <summary>
        /// Newest missile state per entity number, read when a client requests missiles.
        /// </summary>
        private readonly Dictionary<int, MissileState> m_PublishedMissiles =
            new Dictionary<int, MissileState>();
        private readonly List<MissileState> m_MissileSnapshot = new List<MissileState>();
        /// <summary>
        /// Looked up like m_GameState but kept separately, so the missile subscription is removed
        /// independently.
        /// </summary>
        private NetworkedGameState m_MissileGameState;
        private MissilePresenter m_MissilePresenter;

        public event Action<WeaponEvent> OnWeaponEvent;
        public event Action<MissileState> OnMissileStateChanged;
        public event Action<int> OnMissileRemoved;

        /// <summary>
        /// Prefers a game state on the same object and falls back to the singleton.
        /// </summary>
        private void StartMissiles()
        {
            m_MissileGameState = GetComponent<NetworkedGameState>();
            if (m_MissileGameState == null)
                m_MissileGameState = NetworkedGameState.Singleton;

            // The host only subscribes to map loads and never creates a missile presenter.
            if (IsServer)
            {
                /* Missiles belong to the round: a new round clears them. */
                if (m_MissileGameState != null)
                    m_MissileGameState.OnMapLoadProgress += OnMapLoadProgressForMissiles;
                return;
            }

            // On clients the presenter is added as a component and initialized. The current
            // missiles are then requested, so missiles already in flight at join time still show
            // up.
            m_MissilePresenter = gameObject.AddComponent<MissilePresenter>();
            m_MissilePresenter.Initialize(this);
            RequestMissilesRpc();
        }

        private void StopMissiles()
        {
            if (m_MissileGameState != null)
            {
                m_MissileGameState.OnMapLoadProgress -= OnMapLoadProgressForMissiles;
                m_MissileGameState = null;
            }

            if (m_MissilePresenter != null)
            {
                m_MissilePresenter.Shutdown();
                // Shutdown runs before the component is destroyed.
                Destroy(m_MissilePresenter);
                m_MissilePresenter = null;
            }

            // The stored missile states are dropped on despawn.
            m_PublishedMissiles.Clear();
        }

        /// <summary>A map reset is a round reset: drop every missile.</summary>
        private void OnMapLoadProgressForMissiles(MapLoadPhase phase)
        {
            // Only the start of a map load ends a round.
            if (phase == MapLoadPhase.Started && m_ServerWorld != null)
                m_ServerWorld.ClearMissiles();
        }

        /// <summary>
        /// Overwrites by entity number, so only the newest state per missile is kept for late
        /// joiners.
        /// </summary>
        public void PublishMissileState(in MissileState state)
        {
            m_PublishedMissiles[state.entityNumber] = state;
            MissileStateRpc(state);
        }

        /// <summary>
        /// Removal also erases the stored state, so a later snapshot no longer includes that
        /// missile.
        /// </summary>
        public void RemoveMissileState(int entityNumber)
        {
            m_PublishedMissiles.Remove(entityNumber);
            RemoveMissileRpc((ushort)entityNumber);
        }

        /// <summary>
        ///     Server half of the interface; the client half is the
        ///     <see cref="OnWeaponEvent" /> event.
        /// </summary>
        public void WeaponEvent(in WeaponEvent weaponEvent)
        {
            // Weapon events are not stored, so a client that joins later never receives earlier
            // ones.
            WeaponEventRpc(weaponEvent);
        }

        /// <summary>
        /// Any client may send this request, and the reply goes only to the sender. When nothing is
        /// stored, no reply is sent at all.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        private void RequestMissilesRpc(RpcParams rpcParams = default)
        {
            if (m_PublishedMissiles.Count == 0)
                return;

            m_MissileSnapshot.Clear();
            // Copies the dictionary values into a list and then into an array the RPC can
            // serialize.
            m_MissileSnapshot.AddRange(m_PublishedMissiles.Values);
            MissileSnapshotRpc(
                m_MissileSnapshot.ToArray(),
                RpcTarget.Single(rpcParams.Receive.SenderClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void MissileSnapshotRpc(MissileState[] states, RpcParams rpcParams)
        {
            // Snapshot entries raise the same event as live updates, so listeners treat both
            // alike.
            for (int i = 0; i < states.Length; i++)
                OnMissileStateChanged?.Invoke(states[i]);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void RemoveMissileRpc(ushort entityNumber)
        {
            OnMissileRemoved?.Invoke(entityNumber);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void MissileStateRpc(MissileState state)
        {
            OnMissileStateChanged?.Invoke(state);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void WeaponEventRpc(WeaponEvent weaponEvent)
        {
            OnWeaponEvent?.Invoke(weaponEvent);
        }

        // ---------------------------------- world entities ----------------------------------
        /* Entities the server spawns from the map's entity string. State is
         * replicated as change snapshots; a late joiner requests the full
         * set of published states. */

        private const string k_MusicKey = "music";
        /// <summary>
        /// Game state whose map-load phases drive the world-entity lifecycle.
        /// </summary>
        private NetworkedGameState m_GameState;
        private ItemTable m_ItemTable;
        private WorldEntityBodies m_Bodies;
        private WorldEntitiesPresenter m_WorldPresenter;
        private MapMusicPlayer m_Music;
        /// <summary>
        /// Converts server time in seconds to milliseconds for the presenter. For example, 3.5 s
        /// becomes 3500.
        /// </summary>
        private const double k_MillisecondsPerSecond = 1000d;
        private readonly Dictionary<int, WorldEntityState> m_PublishedStates =
            new Dictionary<int, WorldEntityState>();
        /// <summary>
        /// Entity numbers removed since the last round reset. They are sent to late joiners so the
        /// client presenter removes them too.
        /// </summary>
        private readonly HashSet<int> m_RemovedEntities = new HashSet<int>();
        /// <summary>
        /// Active loop sound per entity, replayed one by one to late joiners.
        /// </summary>
        private readonly Dictionary<int, string> m_LoopSounds = new Dictionary<int, string>();
        private readonly List<WorldEntityState> m_SnapshotStates =
            new List<WorldEntityState>();

        /// <summary>
        /// Without a game state, the method logs and subscribes to nothing, so no world entities
        /// appear on either side.
        /// </summary>
        private void StartWorldEntities()
        {
            m_GameState = GetComponent<NetworkedGameState>();
            if (m_GameState == null)
                m_GameState = NetworkedGameState.Singleton;
            if (m_GameState == null)
            {
                Debug.LogError("[NetworkedCombatWorld] NetworkedGameState fehlt - keine Welt-Entities.", this);
                return;
            }
            var loader = ServiceLocator.Get<ItemDataLoader>();
            // The item table is null when no ItemDataLoader is registered.
            // SpawnServerWorldEntities then refuses to spawn.
            m_ItemTable = loader != null ? new ItemTable(loader.Items) : null;

            if (!IsServer)
                m_WorldPresenter = new WorldEntitiesPresenter(m_ItemTable);
            m_GameState.OnMapLoadProgress += OnMapLoadProgress;
        }

        private void StopWorldEntities()
        {
            if (m_GameState != null)
            {
                m_GameState.OnMapLoadProgress -= OnMapLoadProgress;
                m_GameState = null;
            }
            m_WorldPresenter?.Dispose();
            m_WorldPresenter = null;
            m_Music?.Dispose();
            m_Music = null;
            // Server-side world-entity state is cleared on every peer. On clients these
            // collections are normally empty.
            ClearServerWorldEntities();
        }

        /// <summary>
        /// Drives the client presenter every frame once it reports ready, using server time in
        /// milliseconds. On the host the presenter is null, so this does nothing.
        /// </summary>
        private void Update()
        {
            if (m_WorldPresenter != null && m_WorldPresenter.IsReady)
                m_WorldPresenter.Update(
                    (int)(NetworkManager.ServerTime.Time * k_MillisecondsPerSecond));
        }

        /// <summary>
        /// Only Started and Complete are handled. Any other phase is ignored.
        /// </summary>
        private void OnMapLoadProgress(MapLoadPhase phase)
        {
            switch (phase)
            {
                case MapLoadPhase.Started:
                    /* New round: the prior map's entities must leave both
                     * sides before anything spawns. */
                    ClearServerWorldEntities();
                    m_WorldPresenter?.Clear();
                    /* The music stops with the world's entities. */
                    m_Music?.Stop();
                    break;
                case MapLoadPhase.Complete:
                {
                    var mapLoader = ServiceLocator.Get<MapDataLoader>();
                    // The map is found by the replicated current map name. A missing loader or an
                    // unknown map spawns nothing and starts no music.
                    MapDefinition map = mapLoader?.GetByMapId(m_GameState.currentMapName.Value.ToString());
                    if (map == null)
                        break;
                    if (IsServer)
                        SpawnServerWorldEntities(map);
                    else
                    {
                        // The presenter gets the map before the snapshot is requested, because it
                        // drops states that arrive before its map.
                        m_WorldPresenter.OnMapLoaded(map);
                        RequestWorldEntitiesRpc();
                        /* Music comes from the worldspawn's music field. */
                        StartMusic(map);
                    }
                    break;
                }
            }
        }

        private void SpawnServerWorldEntities(MapDefinition map)
        {
            // The bodies are captured when entities spawn and released again in
            // ClearServerWorldEntities.
            m_Bodies = WorldEntityBodies.Current;
            if (m_ServerWorld == null || m_ItemTable == null || m_Bodies == null)
            {
                Debug.LogWarning(
                    "[NetworkedCombatWorld] Kampfwelt, Item-Tabelle oder Map-Koerper fehlen - keine Welt-Entities.",
                    this);
                return;
            }
            ServerConfigurationView config = m_ServerWorld.WorldConfiguration;
            var rules = new WorldRules(
                config.gravity, config.weaponDisable, config.duelWeaponDisable,
                config.forcePowerDisable, true, config.weaponRespawn);
            // Takes the server world for two parameters and this object for two more, since it
            // implements both the world-entity event and scene interfaces. It also gets a fresh
            // unseeded Random.
            var worldEntities = new ServerWorldEntities(
                m_ServerWorld, m_ServerWorld, this, this, m_ItemTable,
                m_ServerWorld.Weapons, rules, new System.Random());
            worldEntities.HoldableEvents = this;
            /* Mines share the missile flight: the launcher spawns and
             * detonates them. */
            worldEntities.MissileLauncher = m_ServerWorld.MissileLauncher;
            // The new world entities are attached to the server world before any entity is spawned
            // from the map's string.
            m_ServerWorld.WorldEntities = worldEntities;
            worldEntities.SpawnEntitiesFromString(map.entities);
        }

        /// <summary>
        /// Detaches the world entities from the server world and forgets every published state,
        /// removal, loop sound and holdable, so a new round starts empty.
        /// </summary>
        private void ClearServerWorldEntities()
        {
            if (m_ServerWorld != null)
                m_ServerWorld.WorldEntities = null;
            m_PublishedStates.Clear();
            m_RemovedEntities.Clear();
            m_LoopSounds.Clear();
            ClearHoldableStates();
            m_Bodies = null;
        }

        /// <summary>
        /// Publishing an entity number clears its removal mark, so a reused number is not removed
        /// again for late joiners.
        /// </summary>
        public void PublishEntityState(in WorldEntityState state)
        {
            m_PublishedStates[state.entityNumber] = state;
            m_RemovedEntities.Remove(state.entityNumber);
            WorldEntityStateRpc(state);
        }

        /// <summary>
        /// Also drops the entity's loop sound so late joiners do not restart it.
        /// </summary>
        public void RemoveEntityState(int entityNumber)
        {
            m_PublishedStates.Remove(entityNumber);
            m_LoopSounds.Remove(entityNumber);
            m_RemovedEntities.Add(entityNumber);
            RemoveWorldEntityRpc((ushort)entityNumber);
        }

        public void PlaySound(Vector3 origin, string soundPath)
        {
            WorldSoundRpc(origin, soundPath);
        }

        public void PlayGlobalSound(string soundPath)
        {
            GlobalSoundRpc(soundPath);
        }

        /// <summary>
        /// A null or empty path stops the loop. The path is sent as an empty string in that case.
        /// </summary>
        public void SetLoopSound(int entityNumber, string soundPath)
        {
            if (string.IsNullOrEmpty(soundPath))
                m_LoopSounds.Remove(entityNumber);
            else
                m_LoopSounds[entityNumber] = soundPath;
            LoopSoundRpc((ushort)entityNumber, soundPath ?? string.Empty);
        }

        public void GlassShatter(int entityNumber, Vector3 damagePoint,
            Vector3 damageDirection, float damageRadius, int maxShards)
        {
            GlassShatterRpc((ushort)entityNumber, damagePoint, damageDirection, damageRadius, maxShards);
        }

        /// <summary>
        /// Null model or sound names are replaced by empty strings before sending.
        /// </summary>
        public void Debris(Vector3 origin, Vector3 absMins, Vector3 absMaxs,
            int debrisKind, string debrisModel, string bounceSound)
        {
            DebrisRpc(origin, absMins, absMaxs, debrisKind,
                debrisModel ?? string.Empty, bounceSound ?? string.Empty);
        }

        public void ItemPickup(int itemEntityNumber, int clientNumber, int itemIndex)
        {
            ItemPickupRpc((ushort)itemEntityNumber, (byte)clientNumber, (ushort)itemIndex);
        }

        public void ItemRespawn(int itemEntityNumber)
        {
            ItemRespawnRpc((ushort)itemEntityNumber);
        }

        /// <summary>
        /// These body calls use m_Bodies, which is set only by SpawnServerWorldEntities and set
        /// back to null by ClearServerWorldEntities.
        /// </summary>
        public void BindBody(int entityNumber, int modelIndex, int firstLine,
            Vector3 origin, Vector3 mins, Vector3 maxs, bool needsCollider)
        {
            m_Bodies.Bind(entityNumber, modelIndex, firstLine, origin, mins, maxs, needsCollider);
        }

        public void SetBodyPose(int entityNumber, Vector3 offset, Vector3 angles)
        {
            m_Bodies.SetPose(entityNumber, offset, angles);
            /* The mover's schedule runs mid-frame: its collider must reach
             * the physics world before this frame's movement resolution. */
            Physics.SyncTransforms();
        }

        public void SetBodySolid(int entityNumber, bool isSolid)
        {
            m_Bodies.SetSolid(entityNumber, isSolid);
        }

        public void SetBodyVisible(int entityNumber, bool isVisible)
        {
            m_Bodies.SetVisible(entityNumber, isVisible);
        }

        /// <summary>
        /// Sends a late joiner everything it needs, in this order: states and removals, then
        /// holdables, then one RPC per loop sound. Unlike the missile request, the state snapshot
        /// is sent even when it is empty.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        private void RequestWorldEntitiesRpc(RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            var target = RpcTarget.Single(sender, RpcTargetUse.Temp);
            m_SnapshotStates.Clear();
            m_SnapshotStates.AddRange(m_PublishedStates.Values);
            // The removal set is copied into a ushort array for the RPC.
            var removed = new ushort[m_RemovedEntities.Count];
            int i = 0;
            foreach (int n in m_RemovedEntities)
                removed[i++] = (ushort)n;
            WorldEntitySnapshotRpc(m_SnapshotStates.ToArray(), removed, target);
            SendHoldableSnapshot(target);
            foreach (var loop in m_LoopSounds)
                LoopSoundTargetRpc((ushort)loop.Key, loop.Value, target);
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void WorldEntitySnapshotRpc(
            WorldEntityState[] states, ushort[] removed, RpcParams rpcParams)
        {
            // Ignored on a peer without a presenter. States are applied before removals.
            if (m_WorldPresenter == null)
                return;
            for (int i = 0; i < states.Length; i++)
                m_WorldPresenter.ApplyState(states[i]);
            for (int i = 0; i < removed.Length; i++)
                m_WorldPresenter.Remove(removed[i]);
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void LoopSoundTargetRpc(ushort entityNumber, string soundPath, RpcParams rpcParams)
        {
            m_WorldPresenter?.SetLoopSound(entityNumber, soundPath);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void RemoveWorldEntityRpc(ushort entityNumber)
        {
            m_WorldPresenter?.Remove(entityNumber);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void WorldEntityStateRpc(WorldEntityState state)
        {
            // Dropped like snapshots while no presenter exists; the presenter itself drops states
            // that arrive before its map.
            m_WorldPresenter?.ApplyState(state);
        }

        /// <summary>
        ///     Plays a match-wide sound locally on every client.
        /// </summary>
        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void GlobalSoundRpc(string soundPath)
        {
            // When no SoundPlayer is registered, the sound is skipped.
            ServiceLocator.Get<SoundPlayer>()?.PlayLocal(soundPath, SoundChannel.LocalSound);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void LoopSoundRpc(ushort entityNumber, string soundPath)
        {
            m_WorldPresenter?.SetLoopSound(entityNumber, soundPath);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void GlassShatterRpc(ushort entityNumber, Vector3 point,
            Vector3 direction, float radiusUnits, int maxShards)
        {
            m_WorldPresenter?.GlassShatter(entityNumber, point, direction, radiusUnits, maxShards);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void DebrisRpc(Vector3 origin, Vector3 absMins, Vector3 absMaxs,
            int debrisKind, string debrisModel, string bounceSound)
        {
            m_WorldPresenter?.Debris(origin, absMins, absMaxs, debrisKind, debrisModel, bounceSound);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void ItemPickupRpc(ushort itemEntityNumber, byte clientNumber, ushort itemIndex)
        {
            m_WorldPresenter?.ItemPickup(itemEntityNumber, clientNumber, itemIndex);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void ItemRespawnRpc(ushort itemEntityNumber)
        {
            m_WorldPresenter?.ItemRespawn(itemEntityNumber);
        }

        private void StartMusic(MapDefinition map)
        {
            // The music player is created on first use and reused for later maps. Without a
            // SoundManager, no music plays.
            if (m_Music == null)
            {
                var soundManager = ServiceLocator.Get<SoundManager>();
                if (soundManager == null)
                    return;
                m_Music = new MapMusicPlayer(soundManager, transform);
            }
            /* "" when the worldspawn names none. */
            m_Music.Play(map.GetWorldspawnValue(k_MusicKey, ""));
        }

        /* ---------------------------- holdable-entity state ---------------------------- */

        /// <summary>Sends the published holdables of live entities to a late joiner.</summary>
        private void SendHoldableSnapshot(RpcParams target)
        {
            // Keeps only holdables whose entity still has a published state. When none remain, no
            // RPC is sent.
            m_HoldableSnapshot.Clear();
            foreach (var pair in m_PublishedHoldables)
                if (m_PublishedStates.ContainsKey(pair.Key))
                    m_HoldableSnapshot.Add(pair.Value);
            if (m_HoldableSnapshot.Count > 0)
                HoldableEntitySnapshotRpc(m_HoldableSnapshot.ToArray(), target);
        }

        /// <summary>
        ///     Drops every published holdable.
        /// </summary>
        private void ClearHoldableStates()
        {
            m_PublishedHoldables.Clear();
        }

        /// <summary>
        ///     Records a holdable's state for late joiners and replicates it.
        /// </summary>
        public void PublishHoldableState(in HoldableEntityState state)
        {
            // Entries are not removed with their entity, so SendHoldableSnapshot filters them
            // instead.
            m_PublishedHoldables[state.entityNumber] = state;
            HoldableEntityStateRpc(state);
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void HoldableEntitySnapshotRpc(
            HoldableEntityState[] states, RpcParams rpcParams)
        {
            // Ignored on a peer without a presenter.
            if (m_WorldPresenter == null)
                return;
            for (int i = 0; i < states.Length; i++)
                m_WorldPresenter.Holdables.ApplyHoldableState(states[i]);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void HoldableEntityStateRpc(HoldableEntityState state)
        {
            // Only the presenter is null-checked here; its Holdables is used directly.
            m_WorldPresenter?.Holdables.ApplyHoldableState(state);
        }
    }
}
