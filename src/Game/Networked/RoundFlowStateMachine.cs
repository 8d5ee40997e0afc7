using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Core;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Management.MapManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Networked
{
    /// <summary>
    /// The dedicated server's round flow: a map loads, the server waits for enough connected and
    /// ready players, runs matches on the map and switches maps. It sits beside the
    /// <see cref="NetworkedGameState"/> it drives and does nothing on clients.
    /// </summary>
    internal sealed class RoundFlowStateMachine : NetworkStateMachine<RoundFlowState, RoundFlowStateMachine>
    {
        /// <summary>The combat world the matches run in; null until the combat world has spawned on the server.</summary>
        internal static ServerCombatWorld ServerWorld
        {
            get
            {
                NetworkedCombatWorld combatWorld = NetworkedCombatWorld.Singleton;
                return combatWorld != null ? combatWorld.ServerWorld : null;
            }
        }

        internal RoundFlowLoadingState LoadingState { get; } = new RoundFlowLoadingState();
        internal RoundFlowWaitingForReadyState WaitingForReadyState { get; } = new RoundFlowWaitingForReadyState();
        internal RoundFlowRunningState RunningState { get; } = new RoundFlowRunningState();
        internal RoundFlowSwitchingMapState SwitchingMapState { get; } = new RoundFlowSwitchingMapState();

        internal NetworkedGameState GameState { get; private set; }

        /// <summary>Clients that loaded the current map and reported ready.</summary>
        internal HashSet<ulong> ClientsReadyForRound { get; } = new HashSet<ulong>();
        internal int MatchesOnMap { get; set; }
        internal bool IsRestartAfterWarmup { get; set; }
        /// <summary>A fresh server starts a new session with its first match.</summary>
        internal bool IsNewSession { get; set; } = true;
        /// <summary>Empty when no map was named.</summary>
        internal string RequestedMapName { get; set; } = string.Empty;

        bool m_HadMinPlayers;

        static ServerConfiguration Configuration => ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration ?? new ServerConfiguration();

        /// <summary>sv_minclients players, and at least one.</summary>
        static int RequiredPlayers => Mathf.Max(1, Configuration.sv_minclients);

        internal bool MinPlayersReached => ConnectedPlayers(null) >= RequiredPlayers;

        /// <summary>Only the running state acts on map and restart requests.</summary>
        internal bool IsMatchRunning => m_CurrentState == RunningState;

        /// <summary>True when at least the required number of connected players reported ready.</summary>
        internal bool AreEnoughClientsReady()
        {
            int ready = 0;
            foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
            {
                if (ClientsReadyForRound.Contains(clientId))
                    ready++;
            }
            return ready >= RequiredPlayers;
        }

        public override void OnNetworkSpawn()
        {
            if (!IsServer)
                return;
            GameState = GetComponent<NetworkedGameState>();
            InitializeStates(new RoundFlowState[] { LoadingState, WaitingForReadyState, RunningState, SwitchingMapState }, null);
            GameState.OnMapLoadProgress += OnMapLoadProgress;
            NetworkManager.OnClientConnectedCallback += OnClientConnected;
            NetworkManager.OnClientDisconnectCallback += OnClientDisconnected;
            m_HadMinPlayers = MinPlayersReached;
            // The game state loads the start map once it has spawned.
            ChangeState(LoadingState);
        }

        public override void OnNetworkDespawn()
        {
            if (GameState == null)
                return;
            GameState.OnMapLoadProgress -= OnMapLoadProgress;
            if (NetworkManager != null)
            {
                NetworkManager.OnClientConnectedCallback -= OnClientConnected;
                NetworkManager.OnClientDisconnectCallback -= OnClientDisconnected;
            }
            m_CurrentState?.Exit();
            m_CurrentState = null;
            ClientsReadyForRound.Clear();
            GameState = null;
        }

        internal void ClientReadyForRound(ulong clientId)
        {
            // Recorded in every state, so a client that finished loading early counts once the
            // server waits; a repeated report changes nothing.
            if (ClientsReadyForRound.Add(clientId))
                m_CurrentState?.OnClientReadyForRound();
        }

        internal void RequestMapRestart(bool isAfterWarmup)
        {
            m_CurrentState?.OnMapRestartRequested(isAfterWarmup);
        }

        internal void RequestMapChange(string mapName)
        {
            m_CurrentState?.OnMapChangeRequested(mapName ?? string.Empty);
        }

        /// <summary>
        /// The map after the current one in sv_mapRotation, wrapping to the first; the first when
        /// the current map is not in it; the current map when the rotation is empty.
        /// </summary>
        internal string GetNextMapFromRotation()
        {
            string currentMapName = GameState != null ? GameState.currentMapName.Value.ToString() : string.Empty;
            string[] rotation = Configuration.sv_mapRotation;
            if (rotation == null || rotation.Length == 0)
                return currentMapName;
            int index = Array.FindIndex(rotation, name => string.Equals(name, currentMapName, StringComparison.OrdinalIgnoreCase));
            return rotation[(index + 1) % rotation.Length];
        }

        void OnMapLoadProgress(MapLoadPhase phase)
        {
            m_CurrentState?.OnMapLoadPhase(phase);
        }

        void OnClientConnected(ulong clientId)
        {
            bool hasMinPlayers = MinPlayersReached;
            bool reached = hasMinPlayers && !m_HadMinPlayers;
            m_HadMinPlayers = hasMinPlayers;
            if (reached)
                m_CurrentState?.OnMinPlayersReached();
            m_CurrentState?.OnClientConnected();
        }

        void OnClientDisconnected(ulong clientId)
        {
            ClientsReadyForRound.Remove(clientId);
            m_HadMinPlayers = ConnectedPlayers(clientId) >= RequiredPlayers;
        }

        /// <summary>The connected clients, without the one leaving.</summary>
        int ConnectedPlayers(ulong? leavingClientId)
        {
            if (NetworkManager == null)
                return 0;
            int count = 0;
            foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
            {
                if (clientId != leavingClientId)
                    count++;
            }
            return count;
        }
    }
}
