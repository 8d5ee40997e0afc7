/*
 * Runs the combat world's network lifecycle and relays server-side combat events to clients. On
 * spawn, a client builds its presenter and starts world entities and missiles. The host builds the
 * authoritative ServerCombatWorld from the registered configuration and tables, adds already
 * spawned characters to it, drives it from the network tick and spawns practice targets.
 * Server-side calls such as TempEntityEvent or UpdateSaberEntity become RPCs sent to non-server
 * peers, which raise the matching C# events. The latest thrown-saber position per owner is kept on
 * clients so TryGetSaberFlight can read it for a short time.
 */
using System;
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
    public partial class NetworkedCombatWorld
    {
        /// <summary>
        /// Seconds of Time.time after which a flight entry counts as stale, even while it is still
        /// marked active.
        /// </summary>
        private const float k_SaberFlightTimeout = 0.25f;
        private ServerCombatWorld m_ServerWorld;
        private CombatWorldPresenter m_Presenter;
        /// <summary>
        /// One slot per owner number. Owners 0 to 31 are stored and anything else is ignored. Only
        /// SaberEntityRpc writes it, so it fills only on non-server peers.
        /// </summary>
        private readonly SaberFlight[] m_SaberFlights = new SaberFlight[32];

        public event Action<EntityEvent, Vector3, Vector3, int> OnTempEntityEvent;
        public event Action<Vector3, string> OnWorldSound;
        public event Action<string, Vector3, Vector3> OnEffect;
        public event Action<int, int, Vector3, Vector3> OnSaberEntityUpdated;
        public event Action<int> OnSaberEntityRemoved;
        public event Action<string, bool> OnPrint;

        /// <summary>
        /// Reports the newest saber flight for an owner while it is fresh. For example, an update
        /// recorded at Time.time 10.0 is returned at 10.2 but not at 10.3, because 0.3 is more than
        /// the 0.25 timeout.
        /// </summary>
        public bool TryGetSaberFlight(int ownerNumber, out Vector3 origin, out Vector3 direction)
        {
            // Outputs are zeroed first so every early return leaves them defined.
            origin = default;
            direction = default;
            if (ownerNumber < 0 || ownerNumber >= m_SaberFlights.Length)
                return false;

            SaberFlight flight = m_SaberFlights[ownerNumber];
            if (!flight.isActive || Time.time - flight.time > k_SaberFlightTimeout)
                return false;

            origin = flight.origin;
            direction = flight.direction;
            return true;
        }

        public override void OnNetworkSpawn()
        {
            // Set on every peer before the server/client split, so clients can reach this instance
            // too.
            Singleton = this;
            if (!IsServer)
            {
                // Clients stop after this branch: they get no server world and no tick
                // subscription.
                m_Presenter = new CombatWorldPresenter(this);
                StartWorldEntities();
                StartMissiles();
                return;
            }

            var configLoader = ServiceLocator.Get<ServerConfigurationLoader>();
            var tables = ServiceLocator.Get<CharacterTables>();
            // When either service is missing, the host logs and returns before world entities or
            // missiles start. m_ServerWorld stays null, and OnNetworkDespawn checks for that.
            if (configLoader == null || tables == null)
            {
                Debug.LogError(
                    "[NetworkedCombatWorld] ServerConfigurationLoader oder CharacterTables nicht registriert - keine Simulation.");
                return;
            }

            m_ServerWorld = new ServerCombatWorld(
                configLoader.Configuration, tables, this, GetGametype);

            // Characters that spawned before this object are added to the new world here.
            foreach (NetworkedPlayerCharacter character in NetworkedPlayerCharacter.Spawned)
                character.ServerJoinWorld(m_ServerWorld);

            // The subscription exists only when a server world was built. Despawn unsubscribes
            // under the same null check.
            NetworkManager.NetworkTickSystem.Tick += OnNetworkTick;
            StartWorldEntities();
            StartMissiles();
            // Runs after StartWorldEntities and StartMissiles, so those subsystems are set up
            // before targets exist.
            SpawnPracticeTargets(configLoader.Configuration.g_practiceTargets);
        }

        public override void OnNetworkDespawn()
        {
            // Missiles and world entities stop before the server world is disposed, because
            // clearing world entities still uses m_ServerWorld.
            StopMissiles();
            StopWorldEntities();
            m_Presenter?.Dispose();
            m_Presenter = null;
            if (m_ServerWorld != null)
            {
                // Unsubscribes before Dispose so no tick can reach a disposed world.
                NetworkManager.NetworkTickSystem.Tick -= OnNetworkTick;
                m_ServerWorld.Dispose();
                m_ServerWorld = null;
            }
            // Clears the static only if it still refers to this instance.
            if (Singleton == this)
                Singleton = null;
        }

        /// <summary>
        ///     Spawns the configured number of practice targets from the player
        ///     prefab; each resolves its character model from the player-model
        ///     catalog.
        /// </summary>
        private void SpawnPracticeTargets(int count)
        {
            // With no player prefab the loop body never runs. A count of zero or less also spawns
            // nothing.
            GameObject playerPrefab = NetworkManager.NetworkConfig.PlayerPrefab;
            var catalog = ServiceLocator.Get<PlayerModelCatalog>();
            for (int i = 0; i < count && playerPrefab != null; i++)
            {
                GameObject target = Instantiate(playerPrefab);
                // Spawns the object for the network before it is turned into a target. The true
                // argument asks Netcode to destroy it together with its scene.
                target.GetComponent<NetworkObject>().Spawn(true);
                // The model name is whatever the catalog resolves for a null request.
                target.GetComponent<NetworkedPlayerCharacter>().ServerBecomePracticeTarget(
                    catalog.ResolveModelName(null));
            }
        }

        private void OnNetworkTick()
        {
            // Converts server time in seconds to whole milliseconds, with a minimum of 1. For
            // example, 12.3456 s gives 12345, and 0.0004 s gives 0, which is raised to 1.
            int timeMs = Mathf.Max((int)(NetworkManager.ServerTime.Time * 1000), 1);
            /* Moved colliders must reach the physics world before movement
             * resolves. */
            Physics.SyncTransforms();
            m_ServerWorld.RunFrame(timeMs);
        }

        /// <summary>
        /// Passed to ServerCombatWorld as a delegate, so the gametype is read on each call. It
        /// falls back to GT_FFA when no game state exists.
        /// </summary>
        private static Jk2Gametype GetGametype()
        {
            NetworkedGameState gameState = NetworkedGameState.Singleton;
            return gameState != null ? gameState.ActiveJk2Gametype : Jk2Gametype.GT_FFA;
        }

        /// <summary>
        /// The event enum is narrowed to ushort for the wire and cast back on receipt.
        /// </summary>
        public void TempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int parameter)
        {
            TempEntityEventRpc((ushort)entityEvent, origin, direction, parameter);
        }

        public void PlaySoundAtPosition(Vector3 origin, string soundPath)
        {
            WorldSoundRpc(origin, soundPath);
        }

        public void PlayEffect(string effectName, Vector3 origin, Vector3 direction)
        {
            EffectRpc(effectName, origin, direction);
        }

        /// <summary>
        /// Entity and owner numbers are sent as bytes.
        /// </summary>
        public void UpdateSaberEntity(int entityNumber, int ownerNumber, Vector3 origin, Vector3 angles)
        {
            SaberEntityRpc((byte)entityNumber, (byte)ownerNumber, origin, angles);
        }

        public void RemoveSaberEntity(int entityNumber)
        {
            RemoveSaberEntityRpc((byte)entityNumber);
        }

        /// <summary>
        /// Obituaries go through the chat bridge's kill feed rather than an RPC here, and are
        /// skipped when no bridge exists. The means of death is sent as its enum name.
        /// </summary>
        public void BroadcastObituary(string killerName, string victimName, MeansOfDeath meansOfDeath)
        {
            NetworkedChatBridge bridge = NetworkedChatBridge.Instance;
            if (bridge != null)
                bridge.BroadcastKillFeed(killerName, victimName, meansOfDeath.ToString());
        }

        public void BroadcastPrint(string message, bool isCenterPrint)
        {
            PrintRpc(message, isCenterPrint);
        }

        public void TestLine(Vector3 start, Vector3 end, int color, int time)
        {
        }

        public void TestBox(Vector3 mins, Vector3 maxs, int color, int time)
        {
        }

        /// <summary>
        /// NotServer means these relay RPCs run only on clients, so handlers on the host never see
        /// these events.
        /// </summary>
        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void TempEntityEventRpc(
            ushort entityEvent, Vector3 origin, Vector3 direction, int parameter)
        {
            OnTempEntityEvent?.Invoke((EntityEvent)entityEvent, origin, direction, parameter);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void WorldSoundRpc(Vector3 origin, string soundPath)
        {
            OnWorldSound?.Invoke(origin, soundPath);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void EffectRpc(string effectName, Vector3 origin, Vector3 direction)
        {
            OnEffect?.Invoke(effectName, origin, direction);
        }

        /// <summary>
        /// Unreliable delivery can drop updates. The flight timeout limits how long the last
        /// received one is trusted.
        /// </summary>
        [Rpc(SendTo.NotServer, Delivery = RpcDelivery.Unreliable, InvokePermission = RpcInvokePermission.Server)]
        private void SaberEntityRpc(byte entityNumber, byte ownerNumber, Vector3 origin, Vector3 angles)
        {
            // A byte is never negative, so only the upper bound needs checking.
            if (ownerNumber < m_SaberFlights.Length)
            {
                // Only the forward vector from the angles is kept as the flight direction.
                PmoveMath.AngleVectors(angles, out Vector3 forward, out _, out _);
                m_SaberFlights[ownerNumber] = new SaberFlight
                {
                    isActive = true,
                    entityNumber = entityNumber,
                    origin = origin,
                    direction = forward,
                    time = Time.time
                };
            }
            OnSaberEntityUpdated?.Invoke(entityNumber, ownerNumber, origin, angles);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void RemoveSaberEntityRpc(byte entityNumber)
        {
            // Removal carries only the entity number, so every owner slot with that number is
            // deactivated. Unused slots already have isActive false, so matching them changes
            // nothing.
            for (int i = 0; i < m_SaberFlights.Length; i++)
                if (m_SaberFlights[i].entityNumber == entityNumber)
                    m_SaberFlights[i].isActive = false;

            OnSaberEntityRemoved?.Invoke(entityNumber);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void PrintRpc(string message, bool isCenterPrint)
        {
            OnPrint?.Invoke(message, isCenterPrint);
        }

        /// <summary>
        /// One owner's last received saber position and forward direction, plus the local Time.time
        /// at which it arrived.
        /// </summary>
        private struct SaberFlight
        {
            public bool isActive;
            public int entityNumber;
            public Vector3 origin;
            public Vector3 direction;
            public float time;
        }
    }
}
