using Synotia.JediArena.Runtime.Core;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Management.MapManagement;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Networked
{
    /// <summary>
    /// Shared hooks of a <see cref="RoundFlowStateMachine"/> state on the
    /// dedicated server.
    /// </summary>
    internal abstract class RoundFlowState : State<RoundFlowStateMachine>
    {
        /// <summary>
        /// Resolved through Manager on every access, so a state always sees the game state the
        /// machine currently holds.
        /// </summary>
        protected NetworkedGameState GameState => Manager.GameState;

        internal virtual void OnMapLoadPhase(MapLoadPhase phase) { }
        internal virtual void OnClientReadyForRound() { }
        internal virtual void OnMinPlayersReached() { }
        internal virtual void OnClientConnected() { }
        internal virtual void OnMapRestartRequested(bool isAfterWarmup) { }
        internal virtual void OnMapChangeRequested(string mapName) { }
    }

    /// <summary>
    /// Nothing is simulated while a map loads. Ready reports of clients are
    /// ignored in this state; once loading completes the machine waits for
    /// ready players.
    /// </summary>
    internal sealed class RoundFlowLoadingState : RoundFlowState
    {
        public override void Enter()
        {
            Debug.Log("[RoundFlow] Enter LoadingState");

            // Ready reports from the previous map are dropped, so every client has to report ready
            // again for the new map.
            Manager.ClientsReadyForRound.Clear();
            // A freshly loaded map starts counting its matches from zero.
            Manager.MatchesOnMap = 0;
            Manager.IsRestartAfterWarmup = false;
            GameState.matchCountdown.Value = 0U;
        }

        public override void Exit() { }

        internal override void OnMapLoadPhase(MapLoadPhase phase)
        {
            if (phase == MapLoadPhase.Complete) {
                // Earlier load phases are ignored; only a finished load moves on.
                Manager.ChangeState(Manager.WaitingForReadyState);
            }
        }
    }

    /// <summary>
    /// Waits until enough players are connected and ready and the server
    /// world exists. Only afterwards the match is started.
    /// </summary>
    internal sealed class RoundFlowWaitingForReadyState : RoundFlowState
    {
        public override void Enter()
        {
            Debug.Log("[RoundFlow] Enter WaitingForReadyState");

            GameState.waitingForPlayers.Value = true;
            // Checked on entry as well, because all conditions may already hold when loading
            // completes, and then no further event would trigger the check.
            TryStartMatch();
        }

        public override void Exit()
        {
            // Cleared on every way out of this state, not only when a match starts.
            GameState.waitingForPlayers.Value = false;
        }

        internal override void OnClientReadyForRound() => TryStartMatch();
        internal override void OnMinPlayersReached() => TryStartMatch();
        internal override void OnClientConnected() => TryStartMatch();

        private void TryStartMatch()
        {
            // A non-null server world is required because RunningState.Enter uses it right away
            // without a check.
            if (Manager.MinPlayersReached && Manager.AreEnoughClientsReady()
                && RoundFlowStateMachine.ServerWorld != null) {
                Manager.ChangeState(Manager.RunningState);
            }
        }
    }

    /// <summary>
    /// Runs the match: starts it, publishes the level state every server
    /// tick and handles restart and map change requests. Requests are
    /// deferred to the next server tick.
    /// </summary>
    internal sealed class RoundFlowRunningState : RoundFlowState
    {
        private enum PendingAction
        {
            None,
            Restart,
            ChangeMap
        }

        private ServerCombatWorld m_World;
        private PendingAction m_PendingAction;
        private bool m_IsPendingRestartAfterWarmup;

        public override void Enter()
        {
            Debug.Log("[RoundFlow] Enter RunningState");

            // A request left over from an earlier run must not fire on the first tick.
            m_PendingAction = PendingAction.None;
            m_World = RoundFlowStateMachine.ServerWorld;
            // Match events raised by the world go to the networked game state.
            m_World.MatchEvents = GameState;

            // Pending requests and level state publishing run once per
            // network tick.
            NetworkManager.Singleton.NetworkTickSystem.Tick += OnServerTick;
            StartMatch();
        }

        public override void Exit()
        {
            // During shutdown the singleton may already be gone; then there is no tick system left
            // to unsubscribe from.
            if (NetworkManager.Singleton != null) {
                NetworkManager.Singleton.NetworkTickSystem.Tick -= OnServerTick;
            }
        }

        internal override void OnMapRestartRequested(bool isAfterWarmup)
        {
            // Only one request is held; a later request within the same tick replaces an earlier
            // one.
            m_PendingAction = PendingAction.Restart;
            m_IsPendingRestartAfterWarmup = isAfterWarmup;
        }

        internal override void OnMapChangeRequested(string mapName)
        {
            m_PendingAction = PendingAction.ChangeMap;
            // An empty name means no map was named, and ChangeMapOrRestart may then restart on the
            // same map.
            Manager.RequestedMapName = mapName;
        }

        private void StartMatch()
        {
            // Counted before InitGame, so the first match on a map is 1; ChangeMapOrRestart
            // compares this count with RoundLimit.
            Manager.MatchesOnMap++;
            GameState.currentRound.Value = Manager.MatchesOnMap;
            GameState.roundLimit.Value = GameState.RoundLimit;

            // The body queue is reset per match.
            m_World.BodyQue.Clear();
            GameState.ClearBodyQueue();

            // A latched gametype change starts a new session.
            Manager.IsNewSession |= GameState.ApplyLatchedGametype();

            m_World.Rules.InitGame(Manager.IsRestartAfterWarmup, Manager.IsNewSession);
            // Both flags apply to exactly one InitGame call.
            Manager.IsRestartAfterWarmup = false;
            Manager.IsNewSession = false;

            // Publishes the fresh match state before announcing the match start.
            GameState.PublishLevelState(m_World.Rules, m_World.Time);
            GameState.BroadcastMatchStarted();
        }

        private void OnServerTick()
        {
            // Cleared before handling, so a request raised while handling is kept for the next
            // tick instead of being overwritten.
            PendingAction pendingAction = m_PendingAction;
            m_PendingAction = PendingAction.None;

            switch (pendingAction) {
                case PendingAction.Restart:
                    if (GameState.HasLatchedGametype) {
                        // A latched gametype change reloads the current map
                        // through the map switching state.
                        Manager.RequestedMapName = GameState.currentMapName.Value.ToString();

                        Manager.ChangeState(Manager.SwitchingMapState);
                        break;
                    }

                    Manager.IsRestartAfterWarmup = m_IsPendingRestartAfterWarmup;
                    StartMatch();
                    break;

                case PendingAction.ChangeMap:
                    ChangeMapOrRestart();
                    break;

                // Ticks that handle a request do not publish here; StartMatch publishes on its
                // own.
                default:
                    GameState.PublishLevelState(m_World.Rules, m_World.Time);
                    break;
            }
        }

        private void ChangeMapOrRestart()
        {
            // With RoundLimit 3, the requests after matches 1 and 2 restart the map; after match 3
            // the count is 3, which is not below 3, so the map switches. With a limit of 0 every
            // request switches.
            bool canRestart = string.IsNullOrEmpty(Manager.RequestedMapName)
                && Manager.MatchesOnMap < GameState.RoundLimit
                && !GameState.HasLatchedGametype;

            if (canRestart) {
                // Same map and the limit has not been reached: round restart.
                StartMatch();

                return;
            }

            Manager.ChangeState(Manager.SwitchingMapState);
        }
    }

    /// <summary>
    /// Switches to the next map of the rotation or to a requested map, or
    /// reloads the current one; <see cref="RoundFlowLoadingState"/> follows
    /// once the map load has faded out.
    /// </summary>
    internal sealed class RoundFlowSwitchingMapState : RoundFlowState
    {
        public override void Enter()
        {
            Debug.Log("[RoundFlow] Enter SwitchingMapState");

            // Applied before the map is chosen, so reloading the same map starts a new session.
            Manager.IsNewSession |= GameState.ApplyLatchedGametype();

            string currentMapName = GameState.currentMapName.Value.ToString();
            string nextMapName = string.IsNullOrEmpty(Manager.RequestedMapName)
                ? Manager.GetNextMapFromRotation()
                : Manager.RequestedMapName;
            // The request is consumed; a later switch without a name falls back to the rotation.
            Manager.RequestedMapName = string.Empty;

            Debug.Log($"[RoundFlow] Map-Wechsel: {currentMapName} -> {nextMapName}");

            GameState.nextMapName.Value = new FixedString128Bytes(nextMapName);
            GameState.mapSwitchCountdown.Value = 0U;

            // Writing an equal name would not change the networked value, so a reload of the same
            // map is requested explicitly.
            if (nextMapName == currentMapName) {
                GameState.ReloadCurrentMap();
            } else {
                GameState.currentMapName.Value = new FixedString128Bytes(nextMapName);
            }
        }

        public override void Exit() { }

        internal override void OnMapLoadPhase(MapLoadPhase phase)
        {
            // The next state follows once the old map is gone and the new one starts loading, not
            // on load completion.
            if (phase == MapLoadPhase.Started) {
                Manager.ChangeState(Manager.LoadingState);
            }
        }
    }
}
