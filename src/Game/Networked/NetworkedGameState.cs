using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.ConsoleManagement;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.GametypeManagement;
using Synotia.JediArena.Runtime.Management.MapManagement;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Networked
{
    /// <summary>
    /// The match as every side sees it, written by the server: the current map, which each side
    /// loads and reports through <see cref="OnMapLoadProgress"/>, the round, scores, countdowns,
    /// the level snapshot, the server's rules and the body queue. On the server it takes the match
    /// events of the rules and hands map requests to the <see cref="RoundFlowStateMachine"/> on the
    /// same object; a passed vote runs through the server console.
    /// </summary>
    public class NetworkedGameState : NetworkBehaviour, IServerMatchEvents
    {
        const int k_MillisecondsPerSecond = 1000;
        const int k_SecondsPerMinute = 60;
        const string k_GametypeBroadcastFormat = "Gametype: {0}";

        /// <summary>Set on network spawn, and cleared on despawn only while it still points here.</summary>
        public static NetworkedGameState Singleton { get; private set; }

        public NetworkVariable<FixedString128Bytes> currentMapName = new NetworkVariable<FixedString128Bytes>();
        public NetworkVariable<FixedString128Bytes> nextMapName = new NetworkVariable<FixedString128Bytes>();
        /// <summary>Seconds left of the time limit; with no limit the seconds the match has run.</summary>
        public NetworkVariable<uint> matchCountdown = new NetworkVariable<uint>();
        public NetworkVariable<uint> mapSwitchCountdown = new NetworkVariable<uint>();
        /// <summary>Seconds until the warmup ends; 0 while no warmup counts down.</summary>
        public NetworkVariable<uint> warmupCountdown = new NetworkVariable<uint>();
        public NetworkVariable<bool> waitingForPlayers = new NetworkVariable<bool>();
        public NetworkVariable<int> redTeamScore = new NetworkVariable<int>();
        public NetworkVariable<int> blueTeamScore = new NetworkVariable<int>();
        public NetworkVariable<int> currentRound = new NetworkVariable<int>();
        public NetworkVariable<int> roundLimit = new NetworkVariable<int>();
        public NetworkVariable<byte> redFlagStatus = new NetworkVariable<byte>();
        public NetworkVariable<byte> blueFlagStatus = new NetworkVariable<byte>();

        // Changes reach the clients in declaration order: the gametype before the server info and
        // the vote text before the level, so each change event already sees what it reads.
        readonly NetworkVariable<int> m_Gametype = new NetworkVariable<int>();
        readonly NetworkVariable<MatchServerInfo> m_ServerInfo = new NetworkVariable<MatchServerInfo>();
        readonly NetworkVariable<FixedString128Bytes> m_VoteDisplayString = new NetworkVariable<FixedString128Bytes>();
        readonly NetworkVariable<MatchLevelSnapshot> m_Level = new NetworkVariable<MatchLevelSnapshot>(new MatchLevelSnapshot
        {
            duelist1 = MatchLevelSnapshot.k_NoClient,
            duelist2 = MatchLevelSnapshot.k_NoClient,
            duelWinner = MatchLevelSnapshot.k_NoClient
        });
        readonly NetworkVariable<FixedString128Bytes> m_MapRotation = new NetworkVariable<FixedString128Bytes>();

        /// <summary>One slot per entry of the server's body queue.</summary>
        readonly BodyQueueSnapshot[] m_Bodies = new BodyQueueSnapshot[new BodyQueue().Count];
        readonly MapLoader m_MapLoader = new MapLoader();
        IEnumerator<MapLoadPhase> m_Loading;
        RoundFlowStateMachine m_RoundFlow;
        BodyQueuePresenter m_BodyQueuePresenter;

        public event Action<MapLoadPhase> OnMapLoadProgress;
        public event Action OnLevelChanged;
        public event Action OnServerInfoChanged;
        public event Action<int> OnBodyQueueChanged;
        /// <summary>Raised when a map load begins, with the new map's definition (null if unknown).</summary>
        public event Action<MapDefinition> OnMapChangeStarting;
        public event Action OnMatchStarted;
        public event Action OnMatchEnded;
        public event Action<string> OnGametypeBroadcast;

        public int RoundLimit => Configuration.roundlimit;
        /// <summary>The configured gametype (set by g_gametype or its vote) waits for the next map load or restart.</summary>
        public bool HasLatchedGametype => FindGametypeDefinition(Configuration.g_gametype) is GametypeDefinition latched
            && latched != Gametype?.Definition;
        /// <summary>The server's handler of the active gametype; null on a client.</summary>
        public IGametype Gametype { get; private set; }
        public Jk2Gametype ActiveJk2Gametype => (Jk2Gametype)m_Gametype.Value;
        public MatchLevelSnapshot Level => m_Level.Value;
        /// <summary>The server world's clock in milliseconds, the time base of the level snapshot.</summary>
        public int LevelTime => NetworkManager != null ? (int)(NetworkManager.ServerTime.Time * k_MillisecondsPerSecond) : 0;
        public MatchServerInfo ServerInfo => m_ServerInfo.Value;
        public string VoteDisplayString => m_VoteDisplayString.Value.ToString();
        public int BodyQueueSize => m_Bodies.Length;
        public bool HasNextMap => Configuration.sv_mapRotation != null && Configuration.sv_mapRotation.Length > 0;

        static ServerConfiguration Configuration => ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration ?? new ServerConfiguration();

        public override void OnNetworkSpawn()
        {
            Singleton = this;
            currentMapName.OnValueChanged += OnCurrentMapNameChanged;
            m_Gametype.OnValueChanged += OnGametypeChanged;
            m_ServerInfo.OnValueChanged += OnServerInfoValueChanged;
            m_Level.OnValueChanged += OnLevelValueChanged;
            if (IsServer)
            {
                m_RoundFlow = GetComponent<RoundFlowStateMachine>();
                ServerConfiguration config = Configuration;
                // An unknown g_gametype plays free for all.
                Gametype = CreateGametype(config.g_gametype) ?? CreateGametype(FreeForAllGametype.k_GametypeId);
                m_Gametype.Value = Gametype != null ? Gametype.Definition.jk2Gametype : (int)Jk2Gametype.GT_FFA;
                m_MapRotation.Value = new FixedString128Bytes(
                    MapRotationList.Join(config.sv_mapRotation, FixedString128Bytes.UTF8MaxLengthInBytes));
                // Without a start map the rotation's first map is played. The name's change event
                // starts the load.
                string mapName = !string.IsNullOrEmpty(config.g_mapname) || !HasNextMap ? config.g_mapname : config.sv_mapRotation[0];
                currentMapName.Value = new FixedString128Bytes(mapName ?? string.Empty);
                return;
            }

            m_BodyQueuePresenter = BodyQueuePresenter.Create(this);
            // A client loads the map the server already plays.
            LoadMap(currentMapName.Value.ToString());
        }

        public override void OnNetworkDespawn()
        {
            currentMapName.OnValueChanged -= OnCurrentMapNameChanged;
            m_Gametype.OnValueChanged -= OnGametypeChanged;
            m_ServerInfo.OnValueChanged -= OnServerInfoValueChanged;
            m_Level.OnValueChanged -= OnLevelValueChanged;
            m_Loading?.Dispose();
            m_Loading = null;
            m_MapLoader.Unload();
            if (m_BodyQueuePresenter != null)
            {
                m_BodyQueuePresenter.Shutdown();
                m_BodyQueuePresenter = null;
            }
            Array.Clear(m_Bodies, 0, m_Bodies.Length);
            m_RoundFlow = null;
            if (Singleton == this)
                Singleton = null;
        }

        /// <summary>Runs one phase of a map load per frame.</summary>
        void Update()
        {
            IEnumerator<MapLoadPhase> loading = m_Loading;
            if (loading == null)
                return;
            if (!loading.MoveNext())
            {
                if (m_Loading == loading)
                    m_Loading = null;
                return;
            }

            MapLoadPhase phase = loading.Current;
            // The server's status and master report name the map it plays.
            if (phase == MapLoadPhase.Complete && IsServer)
                Configuration.g_mapname = m_MapLoader.Current.id;
            OnMapLoadProgress?.Invoke(phase);
            // Every client, a host's own included, reports ready for the round once its map is
            // there.
            if (phase == MapLoadPhase.Complete && IsClient && IsSpawned)
                ReadyForRoundRpc();
        }

        void LoadMap(string mapName)
        {
            if (string.IsNullOrEmpty(mapName))
                return;
            // A load still running is dropped; the new one tears its world down first.
            m_Loading?.Dispose();
            OnMapChangeStarting?.Invoke(ServiceLocator.Get<MapDataLoader>()?.GetByMapId(mapName));
            m_Loading = m_MapLoader.Load(mapName).GetEnumerator();
        }

        void OnCurrentMapNameChanged(FixedString128Bytes previous, FixedString128Bytes current)
        {
            LoadMap(current.ToString());
        }

        /// <summary>Loads the current map again on every side; an equal name would not replicate.</summary>
        public void ReloadCurrentMap()
        {
            LoadMap(currentMapName.Value.ToString());
            ReloadMapRpc();
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void ReloadMapRpc()
        {
            LoadMap(currentMapName.Value.ToString());
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void ReadyForRoundRpc(RpcParams rpcParams = default)
        {
            if (m_RoundFlow != null)
                m_RoundFlow.ClientReadyForRound(rpcParams.Receive.SenderClientId);
        }

        /// <summary>Fills the list with the server's map rotation.</summary>
        public void GetMapRotation(List<string> mapNames)
        {
            MapRotationList.Split(m_MapRotation.Value.ToString(), mapNames);
        }

        // ---------------------------------- level state ----------------------------------

        /// <summary>Publishes the rules' level, scores, flags, countdowns and the server's rules.</summary>
        public void PublishLevelState(GameRulesSystem rules, int time)
        {
            LevelState level = rules.Level;
            var voteText = new FixedString128Bytes();
            voteText.CopyFromTruncated(level.voteDisplayString ?? string.Empty);
            m_VoteDisplayString.Value = voteText;
            m_Level.Value = new MatchLevelSnapshot
            {
                startTime = level.startTime,
                warmupTime = level.warmupTime,
                intermissionTime = level.intermissiontime,
                voteTime = level.voteTime,
                voteYes = (byte)level.voteYes,
                voteNo = (byte)level.voteNo,
                duelist1 = (sbyte)level.gDuelist1,
                duelist2 = (sbyte)level.gDuelist2,
                duelWinner = (sbyte)level.duelWinner
            };
            redTeamScore.Value = level.teamScores[(int)Jk2Team.TEAM_RED];
            blueTeamScore.Value = level.teamScores[(int)Jk2Team.TEAM_BLUE];
            redFlagStatus.Value = (byte)rules.TeamGame.redStatus;
            blueFlagStatus.Value = (byte)rules.TeamGame.blueStatus;
            // A negative warmup time waits for players and counts nothing down.
            warmupCountdown.Value = level.warmupTime > 0 ? SecondsUntil(level.warmupTime, time) : 0U;
            matchCountdown.Value = MatchSeconds(rules.Cvars.timelimit, level.startTime, time);

            ServerConfiguration config = Configuration;
            ServerCombatWorld world = RoundFlowStateMachine.ServerWorld;
            m_ServerInfo.Value = new MatchServerInfo
            {
                maxForceRank = (byte)config.g_maxForceRank,
                isSaberOnly = world != null && world.IsSaberOnly,
                isForceBasedTeams = config.g_forceBasedTeams != 0,
                forcePowerDisable = config.g_forcePowerDisable
            };
        }

        /// <summary>Whole seconds until <paramref name="endTime"/>, rounded up: 1500 ms give 2.</summary>
        internal static uint SecondsUntil(int endTime, int time)
        {
            return (uint)Mathf.Max(0, (endTime - time + k_MillisecondsPerSecond - 1) / k_MillisecondsPerSecond);
        }

        /// <summary>
        /// With a time limit in minutes the seconds left, never below 0; without one the seconds
        /// since the match started. Example: limit 10, 90 s played gives 510.
        /// </summary>
        internal static uint MatchSeconds(int timeLimitMinutes, int startTime, int time)
        {
            int elapsed = Mathf.Max(0, time - startTime) / k_MillisecondsPerSecond;
            if (timeLimitMinutes <= 0)
                return (uint)elapsed;
            return (uint)Mathf.Max(0, timeLimitMinutes * k_SecondsPerMinute - elapsed);
        }

        void OnLevelValueChanged(MatchLevelSnapshot previous, MatchLevelSnapshot current)
        {
            OnLevelChanged?.Invoke();
            // The match ends when the intermission begins.
            if (current.IsIntermission && !previous.IsIntermission)
                OnMatchEnded?.Invoke();
        }

        void OnServerInfoValueChanged(MatchServerInfo previous, MatchServerInfo current)
        {
            OnServerInfoChanged?.Invoke();
        }

        void OnGametypeChanged(int previous, int current)
        {
            // The force rules depend on the gametype too.
            OnServerInfoChanged?.Invoke();
        }

        public void BroadcastMatchStarted()
        {
            MatchStartedRpc();
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        void MatchStartedRpc()
        {
            OnMatchStarted?.Invoke();
        }

        // ------------------------------------ gametype ------------------------------------

        /// <summary>
        /// Makes the configured gametype the active one and tells the clients. True when it
        /// changed, which starts a new session.
        /// </summary>
        public bool ApplyLatchedGametype()
        {
            IGametype latched = CreateGametype(Configuration.g_gametype);
            if (latched == null || latched.Definition == Gametype?.Definition)
                return false;

            Gametype = latched;
            m_Gametype.Value = latched.Definition.jk2Gametype;
            // A vote latches the number; the setting goes back to the gametype's id.
            Configuration.g_gametype = latched.Definition.id;
            GametypeBroadcastRpc(string.Format(k_GametypeBroadcastFormat, latched.Definition.gametypeName));
            return true;
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        void GametypeBroadcastRpc(string message)
        {
            OnGametypeBroadcast?.Invoke(message);
        }

        /// <summary>
        /// The handler of a gametype id ("ffa") or number ("7"), initialised with its definition and
        /// the server configuration; null for anything else, which keeps the active gametype.
        /// </summary>
        static IGametype CreateGametype(string value)
        {
            GametypeDefinition definition = FindGametypeDefinition(value);
            if (definition == null)
                return null;
            IGametype gametype = GametypeFactory.Create(definition.id);
            gametype.Initialize(definition, Configuration);
            return gametype;
        }

        static GametypeDefinition FindGametypeDefinition(string value)
        {
            GametypeDefinitionLoader loader = ServiceLocator.Get<GametypeDefinitionLoader>();
            if (loader == null || string.IsNullOrEmpty(value))
                return null;
            GametypeDefinition byId = loader.GetByGametypeId(value);
            if (byId != null || !int.TryParse(value, out int number))
                return byId;
            foreach (string id in loader.GetAllGametypeIds())
            {
                GametypeDefinition definition = loader.GetByGametypeId(id);
                if (definition.jk2Gametype == number)
                    return definition;
            }
            return null;
        }

        // ------------------------------- server match events -------------------------------

        /// <summary>Runs the console's "map" command: a map change through the round flow.</summary>
        internal void ChangeMap(string mapName)
        {
            m_RoundFlow?.RequestMapChange(mapName);
        }

        /// <summary>Runs the console's "map_restart" command.</summary>
        internal void RestartMap()
        {
            m_RoundFlow?.RequestMapRestart(false);
        }

        internal bool IsMatchRunning => m_RoundFlow != null && m_RoundFlow.IsMatchRunning;

        /// <summary>The map that follows the current one in the rotation.</summary>
        internal string NextMapInRotation => m_RoundFlow != null ? m_RoundFlow.GetNextMapFromRotation() : string.Empty;

        /// <summary>
        /// The rules restart the map when the warmup is over (its time is still set then) or a
        /// duel round ends.
        /// </summary>
        public void MapRestart()
        {
            ServerCombatWorld world = RoundFlowStateMachine.ServerWorld;
            m_RoundFlow?.RequestMapRestart(world != null && world.Rules.Level.warmupTime != 0);
        }

        /// <summary>No map is named, so the round flow may restart the same map below the round limit.</summary>
        public void NextMap()
        {
            m_RoundFlow?.RequestMapChange(string.Empty);
        }

        public bool DoesMapSupportGametype(string mapName, Jk2Gametype gametype)
        {
            MapDefinition map = ServiceLocator.Get<MapDataLoader>()?.GetByMapId(mapName);
            GametypeDefinitionLoader gametypes = ServiceLocator.Get<GametypeDefinitionLoader>();
            if (map == null || map.gametypes == null || gametypes == null)
                return false;
            foreach (string id in map.gametypes)
            {
                GametypeDefinition definition = gametypes.GetByGametypeId(id);
                if (definition != null && definition.jk2Gametype == (int)gametype)
                    return true;
            }
            return false;
        }

        /// <summary>A passed vote runs as the server console's command of the same name.</summary>
        public void ExecuteVote(string command, string argument)
        {
            ServerCommandListener console = ServiceLocator.Get<ServerCommandListener>();
            if (console == null)
            {
                Debug.LogWarning($"[NetworkedGameState] Keine Serverkonsole - Abstimmung '{command}' nicht ausgefuehrt.");
                return;
            }
            string reply = console.ExecuteCommand(string.IsNullOrEmpty(argument) ? command : command + " " + argument);
            if (!string.IsNullOrEmpty(reply))
                Debug.Log(reply);
        }

        // ------------------------------------ body queue ------------------------------------

        public BodyQueueSnapshot GetBody(int index)
        {
            return m_Bodies[index];
        }

        public void BodyQueueCopy(int index, in BodyQueueEntry body, string model)
        {
            var snapshot = new BodyQueueSnapshot
            {
                isActive = body.isActive,
                ownerNum = body.ownerNum,
                origin = body.origin,
                yaw = body.yaw,
                legsAnim = body.legsAnim,
                weapon = body.weapon,
                timestamp = body.timestamp
            };
            snapshot.model.CopyFromTruncated(model ?? string.Empty);
            SetBody(index, snapshot);
            BodyRpc((byte)index, snapshot);
        }

        public void BodyQueueRemove(int index)
        {
            SetBody(index, default);
            BodyRpc((byte)index, default);
        }

        /// <summary>Empties every slot on every side.</summary>
        public void ClearBodyQueue()
        {
            for (int i = 0; i < m_Bodies.Length; i++)
                SetBody(i, default);
            ClearBodyQueueRpc();
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void BodyRpc(byte index, BodyQueueSnapshot snapshot)
        {
            SetBody(index, snapshot);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void ClearBodyQueueRpc()
        {
            for (int i = 0; i < m_Bodies.Length; i++)
                SetBody(i, default);
        }

        void SetBody(int index, BodyQueueSnapshot snapshot)
        {
            if (index < 0 || index >= m_Bodies.Length)
                return;
            m_Bodies[index] = snapshot;
            OnBodyQueueChanged?.Invoke(index);
        }
    }
}
