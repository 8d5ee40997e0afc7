/*
 * Runs one combat player character on both server and clients. On the server, owner-submitted
 * commands pass through a bounded queue or, for practice targets, are made up once per world tick,
 * and the server combat world drains them with TryDequeueCommand. The world then drives
 * AdvancePose, SyncBody and PublishState, which push state outward through a network variable and
 * an owner-only snapshot. Clients rebuild the collider from each replicated state change and raise
 * C# events for the RPCs they receive. Joining and leaving the world follows network spawn and
 * despawn, and the static s_Spawned list holds every spawned instance.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Networked
{
    /// <summary>
    /// A player character whose state is replicated over Netcode for GameObjects.
    /// </summary>
    [RequireComponent(typeof(NetworkedCharacterState))]
    [RequireComponent(typeof(CharacterModelView))]
    [RequireComponent(typeof(BoxCollider))]
    [RequireComponent(typeof(EntityNumberMarker))]
    public partial class NetworkedPlayerCharacter : NetworkedCharacter, IServerPlayer, ICombatEntity
    {
        /// <summary>
        /// Shared by all instances: entries are added in OnNetworkSpawn, removed in
        /// OnNetworkDespawn and exposed read-only through Spawned.
        /// </summary>
        static readonly List<NetworkedPlayerCharacter> s_Spawned = new();

        const string k_PracticeTargetName = "Practice Target";
        bool m_IsPracticeTarget;
        /// <summary>
        /// The world time of the last made-up practice command, so that at most one is produced per
        /// tick.
        /// </summary>
        int m_PracticeCommandTime;
        const int k_MaxQueuedCommands = 64;
        const int k_MaxForcePowersLength = 32;
        /// <summary>
        /// Created with capacity 64, the same limit SubmitCommandRpc enforces.
        /// </summary>
        readonly Queue<PlayerCommand> m_CommandQueue = new(k_MaxQueuedCommands);
        readonly PlayerState m_PlayerState = new();
        /// <summary>
        /// Holds 1023 until AssignEntityNumber writes the real number.
        /// </summary>
        readonly NetworkVariable<int> m_EntityNumber = new(1023);
        readonly NetworkVariable<RemotePlayerState> m_RemoteState = new();

        ServerCombatWorld m_World;
        bool m_IsMovementLocked;
        /// <summary>
        /// Set only by ServerSetUserInfo, which stores an empty string instead of null.
        /// </summary>
        string m_RequestedForcePowers;

        /// <summary>
        /// The collider is twice this, about 0.762 m, on both the X and Z axes.
        /// </summary>
        const float k_PlayerHalfWidth = 0.38099998f;

        NetworkedCharacterState m_CharacterState;
        CharacterModelView m_ModelView;
        BoxCollider m_BodyCollider;
        EntityNumberMarker m_EntityMarker;
        PlayerCommand m_LastCommand;

        /// <summary>
        /// Server-only entry point that turns this character into a practice target.
        /// </summary>
        internal void ServerBecomePracticeTarget(string skinName)
        {
            // The flag is set first so that DropClient and TryDequeueCommand treat this object as
            // a practice target from now on.
            m_IsPracticeTarget = true;
            ServerSetIdentity(k_PracticeTargetName, skinName);
            ServerSetUserInfo(string.Empty, 0, 0);
        }

        bool TryCreatePracticeCommand(out PlayerCommand command)
        {
            command = new PlayerCommand();
            // If the world time has not moved past the last made-up command, the call fails. For
            // example, with time 500 and the last command at 500 it returns false, and at 550 it
            // builds a command stamped 550.
            if (m_World == null || m_World.Time <= m_PracticeCommandTime)
                return false;

            m_PracticeCommandTime = m_World.Time;
            command.serverTime = m_World.Time;
            command.weapon = (byte)m_PlayerState.weapon;
            command.forcesel = (byte)m_PlayerState.fd.forcePowerSelected;
            // The buttons field is left at 0 while health is positive and set to 1 once it reaches
            // zero or below.
            if (Health <= 0)
                command.buttons = 1;
            return true;
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void EntityEventRpc(ushort entityEvent, int parameter, bool includeOwner)
        {
            // With includeOwner false the owner skips the event, and local code can raise it
            // through RaisePredictedEvent instead.
            if (includeOwner || !IsOwner)
                OnEntityEvent?.Invoke((EntityEvent)entityEvent, parameter);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void SoundRpc(string soundPath)
        {
            OnSound?.Invoke(soundPath);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void TrackedSoundRpc(byte channel, string soundPath)
        {
            OnTrackedSound?.Invoke((int)channel, soundPath);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void MuteTrackedSoundRpc(byte channel)
        {
            OnTrackedSoundMuted?.Invoke((int)channel);
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        void PrintRpc(string message, bool isCenterPrint)
        {
            OnPrint?.Invoke(message, isCenterPrint);
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        void GametypeMessageRpc(string message, float durationSeconds)
        {
            OnGametypeMessage?.Invoke(message, durationSeconds);
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        void HitConfirmedRpc(int damage)
        {
            OnHitConfirmed?.Invoke(damage);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void SubmitCommandRpc(PlayerCommand command)
        {
            // A full queue drops the new command, so a flooding client cannot grow it past 64.
            if (m_CommandQueue.Count < k_MaxQueuedCommands)
                m_CommandQueue.Enqueue(command);
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        void OwnerSnapshotRpc(PlayerStateSnapshot snapshot)
        {
            OnOwnerSnapshot?.Invoke(snapshot.state);
        }

        public string PlayerName => m_CharacterState.CharacterName;
        public bool IsMovementLocked => m_IsMovementLocked;

        public bool IsLocalClient => m_IsPracticeTarget;

        public void DropClient(string reason)
        {
            if (IsSpawned && !m_IsPracticeTarget)
            {
                Debug.Log($"[{nameof(NetworkedPlayerCharacter)}] Client {OwnerClientId} ({PlayerName}) getrennt: {reason}", this);
                NetworkManager.DisconnectClient(OwnerClientId, reason);
            }
        }

        public string RequestedForcePowers => m_RequestedForcePowers;
        public int Score => m_CharacterState.Kills;

        protected override void OnServerSpawn()
        {
            var world = NetworkedCombatWorld.Singleton;
            if (world != null)
                ServerJoinWorld(world.ServerWorld);
        }

        internal void ServerJoinWorld(ServerCombatWorld world)
        {
            // A character joins at most one world, and a refused Register leaves m_World null so a
            // later join can retry.
            if (m_World != null || !world.Register(this))
                return;
            m_World = world;
        }

        internal void ServerSetIdentity(string playerName, string skinName)
        {
            var catalog = ServiceLocator.Get<PlayerModelCatalog>();
            // Without a registered catalog, the skin name is used unchanged as the model name.
            var modelName = catalog != null ? catalog.ResolveModelName(skinName) : skinName;
            // Inside a world, the world applies the name and model through ClientUserinfoChanged.
            // Outside one, they are written straight to the character state.
            if (m_World != null)
            {
                m_World.ClientUserinfoChanged(this, playerName, modelName);
                return;
            }
            m_CharacterState.SetCharacterName(playerName);
            m_CharacterState.SetCurrentSkinName(modelName);
        }

        internal void SubmitClientCommand(string command, string arg1, string arg2)
        {
            // Each argument is cut to fit a FixedString64Bytes before sending, and null or empty
            // text becomes the default value.
            SubmitClientCommandRpc(Truncate(command), Truncate(arg1), Truncate(arg2));
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void SubmitClientCommandRpc(FixedString64Bytes command, FixedString64Bytes arg1, FixedString64Bytes arg2)
        {
            ServerClientCommand(command.ToString(), arg1.ToString(), arg2.ToString());
        }

        internal bool ServerClientCommand(string command, string arg1, string arg2)
        {
            // Returns false when the character has not joined a world, whatever the command is.
            return m_World != null && m_World.ClientCommand(this, command, arg1, arg2);
        }

        static FixedString64Bytes Truncate(string text)
        {
            if (string.IsNullOrEmpty(text))
                return default;
            var value = new FixedString64Bytes();
            value.CopyFromTruncated(text);
            return value;
        }

        /// <summary>
        /// The server validates and publishes the Userinfo-equivalent state.
        /// </summary>
        internal void SubmitUserInfo(string forcePowers, int saberColor, int saberHilt)
        {
            // A null force-power string is sent as empty. The hilt is clamped before the byte
            // cast, so -5 arrives as 0 and 300 as 255.
            SubmitUserInfoRpc(forcePowers ?? string.Empty, (byte)saberColor, (byte)Mathf.Clamp(saberHilt, 0, 255));
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void SubmitUserInfoRpc(FixedString64Bytes forcePowers, byte saberColor, byte saberHilt)
        {
            var rawForcePowers = forcePowers.ToString();
            // A force-power string longer than 32 characters is replaced by an empty string rather
            // than shortened.
            ServerSetUserInfo(rawForcePowers.Length <= k_MaxForcePowersLength ? rawForcePowers : string.Empty,
                saberColor, saberHilt);
        }

        internal void ServerSetUserInfo(string forcePowers, int saberColor, int saberHilt = 0)
        {
            m_RequestedForcePowers = forcePowers ?? string.Empty;
            m_CharacterState.SetSaberColor(saberColor);
            m_CharacterState.SetSaberHilt(saberHilt);
            // RequestedForcePowers already returns the new string by the time the world is told.
            m_World?.SetForcePowers(this);
        }

        internal void SubmitCommand(in PlayerCommand command)
        {
            SubmitCommandRpc(command);
        }

        #region ICombatEntity

        public int EntityNumber => m_EntityNumber.Value;

        public PlayerState ps => m_PlayerState;

        public PlayerCommand LastCommand => m_LastCommand;

        public int Health => m_PlayerState.stats[0];

        public Jk2Team Team => (Jk2Team)m_CharacterState.TeamId;

        public bool IsInUse => IsSpawned;

        public Vector3 EyePosition => m_PlayerState.origin + Vector3.up * Jk2Units.ToMeters(m_PlayerState.viewheight);

        public void RespawnAtNextSpawnPoint()
        {
            var spawnPoints = ServerPlayerSpawnPoints.Instance;
            // Does nothing on clients, outside a world, or when no spawn points exist. It also
            // spawns nothing if SelectSpawnPoint fails.
            if (!IsServer || m_World == null || spawnPoints == null || spawnPoints.TotalCount == 0)
                return;

            if (m_World.SelectSpawnPoint(this, spawnPoints.DeathmatchSpots, out var origin, out var yaw))
                m_World.SpawnClient(this, origin, yaw);
        }

        public void SetMovementLocked(bool isLocked)
        {
            if (IsServer)
                m_IsMovementLocked = isLocked;
        }

        public void SendGametypeMessage(string message, float durationSeconds)
        {
            if (IsServer)
                GametypeMessageRpc(message, durationSeconds);
        }

        public bool TryDequeueCommand(out PlayerCommand command)
        {
            // Practice targets never read the queue, so RPC-submitted commands sit unused for
            // them.
            if (m_IsPracticeTarget)
                return TryCreatePracticeCommand(out command);
            return m_CommandQueue.TryDequeue(out command);
        }

        public void AssignEntityNumber(int entityNumber)
        {
            // The network variable carries the number to clients, where OnEntityNumberChanged
            // updates their marker. The server sets its own marker and clientNum directly.
            m_EntityNumber.Value = entityNumber;
            m_EntityMarker.EntityNumber = entityNumber;
            m_PlayerState.clientNum = entityNumber;
        }

        public void AcceptCommand(in PlayerCommand command)
        {
            m_LastCommand = command;
        }

        public void SyncBody(Vector3 mins, Vector3 maxs, bool isSolid)
        {
            // The transform is moved to the simulated origin before the collider is resized around
            // it.
            transform.position = m_PlayerState.origin;
            ApplyBody(mins, maxs, isSolid);
        }

        public void AdvancePose(int deltaMs)
        {
            var animationSnapshot = m_PlayerState;
            // Bit 2048 is cleared from both animation numbers before they are passed to the model
            // view. For example, 2048 + 15 becomes 15.
            var legsAnim = animationSnapshot.legsAnim & ~2048;
            var torsoAnim = animationSnapshot.torsoAnim & ~2048;
            var forcesActive = animationSnapshot.fd.forcePowersActive;
            m_ModelView.Advance(
                legsAnim,
                torsoAnim,
                deltaMs,
                AnimationSpeed.ServerLegs(forcesActive),
                AnimationSpeed.ServerTorso(forcesActive, animationSnapshot.fd.saberAnimLevel, torsoAnim),
                animationSnapshot.saberLockFrame
            );
            // The angles are computed after Advance, from the model's motion direction, and the
            // yaw comes from viewangles.y.
            var angles = ServerPlayerAngles.G2PlayerAngles(animationSnapshot, m_ModelView.MotionForward());
            m_ModelView.ApplyPlayerAngles(
                angles.legsPitch,
                animationSnapshot.viewangles.y,
                angles.lowerLumbarAngles,
                angles.upperLumbarAngles,
                angles.thoracicAngles
            );
        }

        public bool TryGetBlade(out Vector3 basePoint, out Vector3 direction)
        {
            return m_ModelView.TryGetBlade(out basePoint, out direction);
        }

        public void PublishState()
        {
            // Clients get the reduced RemotePlayerState through the network variable, while the
            // owner also receives the full PlayerState through OwnerSnapshotRpc.
            m_RemoteState.Value = RemotePlayerState.From(m_PlayerState);
            m_CharacterState.SetVitals(Health, m_PlayerState.stats[5]);
            // The alive flag follows the same stats[0] value that Health reads, so zero health
            // counts as dead.
            m_CharacterState.SetIsAlive(Health > 0);
            OwnerSnapshotRpc(new PlayerStateSnapshot { state = m_PlayerState });
        }

        public void SendEntityEvent(EntityEvent entityEvent, int parameter, bool includeOwner)
        {
            // Every Send method sends only while spawned and otherwise drops the message silently.
            if (IsSpawned)
                EntityEventRpc((ushort)entityEvent, parameter, includeOwner);
        }

        public void SendSound(string soundPath)
        {
            if (IsSpawned)
                SoundRpc(soundPath);
        }

        public void SendTrackedSound(int channel, string soundPath)
        {
            // The channel is cast to a byte for transport and widened back to int when received.
            if (IsSpawned)
                TrackedSoundRpc((byte)channel, soundPath);
        }

        public void SendMuteTrackedSound(int channel)
        {
            if (IsSpawned)
                MuteTrackedSoundRpc((byte)channel);
        }

        public void SendPrint(string message, bool isCenterPrint)
        {
            if (IsSpawned)
                PrintRpc(message, isCenterPrint);
        }

        public void SendHitConfirmation(int damage)
        {
            if (IsSpawned)
                HitConfirmedRpc(damage);
        }

        public void AddScore(int delta)
        {
            m_CharacterState.AddKills(delta);
        }

        public void AddDeath()
        {
            m_CharacterState.AddDeath();
        }

        public void ResetScore()
        {
            m_CharacterState.ResetScore();
        }
        public void PublishUserinfo(in ClientUserinfo userinfo)
        {
            // An empty name or model keeps the current value, while team and session data are
            // always overwritten.
            if (!string.IsNullOrEmpty(userinfo.netname))
                m_CharacterState.SetCharacterName(userinfo.netname);
            if (!string.IsNullOrEmpty(userinfo.model))
                m_CharacterState.SetCurrentSkinName(userinfo.model);
            m_CharacterState.SetTeam((uint)userinfo.team);
            m_CharacterState.SetSession(userinfo.spectatorClient, userinfo.wins, userinfo.losses);
        }

        #endregion

        public static IReadOnlyList<NetworkedPlayerCharacter> Spawned => s_Spawned;
        public NetworkedCharacterState CharacterState => m_CharacterState;
        public CharacterModelView ModelView => m_ModelView;
        public RemotePlayerState RemoteState => m_RemoteState.Value;

        public event Action<RemotePlayerState> OnRemoteStateUpdated;
        public event Action<EntityEvent, int> OnEntityEvent;
        public event Action<string> OnSound;
        public event Action<int, string> OnTrackedSound;
        public event Action<int> OnTrackedSoundMuted;
        public event Action<string, bool> OnPrint;
        public event Action<string, float> OnGametypeMessage;
        public event Action<int> OnHitConfirmed;
        /// <summary>Owner copy of the server player state.</summary>
        public event Action<PlayerState> OnOwnerSnapshot;

        void Awake()
        {
            m_CharacterState = GetComponent<NetworkedCharacterState>();
            m_ModelView = GetComponent<CharacterModelView>();
            m_BodyCollider = GetComponent<BoxCollider>();
            m_EntityMarker = GetComponent<EntityNumberMarker>();
            // Sets up a solid standing, non-ducked body before any network state arrives.
            ApplyBody(StandingMins, StandingMaxs(false), true);
        }

        public override void OnNetworkSpawn()
        {
            m_EntityNumber.OnValueChanged += OnEntityNumberChanged;
            m_RemoteState.OnValueChanged += OnRemoteStateChanged;
            m_CharacterState.OnSkinChanged += OnSkinChanged;
            // The marker is copied from the current value here, because the change handler
            // subscribed above reacts only to later changes.
            m_EntityMarker.EntityNumber = m_EntityNumber.Value;
            s_Spawned.Add(this);
            base.OnNetworkSpawn();
            // A skin that is already known at spawn is loaded at once instead of waiting for a
            // change event.
            if (!string.IsNullOrEmpty(m_CharacterState.CurrentSkinName))
                OnSkinChanged(m_CharacterState.CurrentSkinName);
        }

        public override void OnNetworkDespawn()
        {
            m_EntityNumber.OnValueChanged -= OnEntityNumberChanged;
            m_RemoteState.OnValueChanged -= OnRemoteStateChanged;
            m_CharacterState.OnSkinChanged -= OnSkinChanged;
            s_Spawned.Remove(this);
            // Only the server leaves the world, and m_World is cleared so that ServerJoinWorld can
            // succeed again after a later spawn.
            if (IsServer)
            {
                m_World?.Unregister(this);
                m_World = null;
            }
            base.OnNetworkDespawn();
        }

        internal void RaisePredictedEvent(EntityEvent entityEvent, int parameter)
        {
            OnEntityEvent?.Invoke(entityEvent, parameter);
        }

        void OnEntityNumberChanged(int previous, int current)
        {
            m_EntityMarker.EntityNumber = current;
        }

        void OnRemoteStateChanged(RemotePlayerState previous, RemotePlayerState current)
        {
            // The server sizes its collider through SyncBody, so only clients rebuild it from
            // replicated state.
            if (!IsServer)
            {
                // The body is solid unless the player is dead, on the spectator team, or has
                // pmType 6.
                var solid = !current.IsDead && Team != Jk2Team.TEAM_SPECTATOR && current.pmType != 6;
                ApplyBody(StandingMins, StandingMaxs(current.IsDucked), solid);
                OnRemoteStateUpdated?.Invoke(current);
            }
        }

        void OnSkinChanged(string skinName) => m_ModelView.Load(skinName);

        void ApplyBody(Vector3 mins, Vector3 maxs, bool isSolid)
        {
            m_BodyCollider.center = (mins + maxs) * 0.5f;
            m_BodyCollider.size = maxs - mins;
            m_BodyCollider.enabled = isSolid;
        }

        static Vector3 StandingMins => new(-k_PlayerHalfWidth, Jk2Units.ToMeters(-24f), -k_PlayerHalfWidth);

        /// <summary>
        /// Before conversion to meters, the standing body spans -24 to 40 units, a height of 64.
        /// Ducking lowers the top to 16, a height of 40.
        /// </summary>
        static Vector3 StandingMaxs(bool isDucked) => new(k_PlayerHalfWidth,
            Jk2Units.ToMeters(isDucked ? 16 : 40),
            k_PlayerHalfWidth);
    }
}
