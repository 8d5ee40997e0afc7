// Stand-in for the networking library: NetworkManager, which runs a server, a client or a host over UnityTransport.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            /// <summary>While true the server waits; the callback's owner sets Approved and clears it later.</summary>
            public bool Pending;
            public string Reason;
        }

        enum Msg : byte { Request, Approved, Synced, Reason, Spawn, Despawn, Variable, Owner, Rpc }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        public event Action OnTransportFailure;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        /// <summary>
        /// Only the Synced message sets this, and only on a side that is not the server, so a host
        /// keeps false; in Netcode it is true on a host as well.
        /// </summary>
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>The reason the server gave when it refused or disconnected this client; empty otherwise.</summary>
        public string DisconnectReason { get; private set; } = string.Empty;
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_Clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => m_ClientIds;
        public NetworkClient LocalClient => m_Clients.TryGetValue(LocalClientId, out var client) ? client : null;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public NetworkTickSystem NetworkTickSystem { get; private set; }
        public NetworkTime ServerTime => NetworkTickSystem?.ServerTime ?? default;
        public NetworkTime LocalTime => NetworkTickSystem?.LocalTime ?? default;

        readonly Dictionary<ulong, NetworkClient> m_Clients = new Dictionary<ulong, NetworkClient>();
        readonly List<ulong> m_ClientIds = new List<ulong>();
        readonly List<(ulong id, ConnectionApprovalResponse response)> m_Pending = new List<(ulong, ConnectionApprovalResponse)>();
        readonly Dictionary<ulong, List<byte[]>> m_Deferred = new Dictionary<ulong, List<byte[]>>();
        readonly List<(UnityTransport.EventKind kind, ulong id, byte[] data)> m_Events = new List<(UnityTransport.EventKind, ulong, byte[])>();
        UnityTransport m_Transport;
        ulong m_NextObjectId;
        int m_Session;
        bool m_DiscardOnShutdown;

        static NetworkManager()
        {
            Engine.EarlyUpdate += () => { if (Singleton != null) Singleton.Receive(); };
            Engine.PostLateUpdate += () => { if (Singleton != null) Singleton.Send(); };
            Engine.Resetting += () =>
            {
                if (Singleton is not null)
                    Singleton.ShutdownInternal();
                Singleton = null;
            };
        }

        void Awake()
        {
            if (Singleton == null)
                Singleton = this;
        }

        void OnDestroy()
        {
            ShutdownInternal();
            if (ReferenceEquals(Singleton, this))
                Singleton = null;
        }

        public bool StartServer() => Begin(true, false);
        public bool StartClient() => Begin(false, true);
        public bool StartHost() => Begin(true, true);

        /// <summary>Stops at the end of this frame, after the queued messages went out (unless discarded).</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening)
                return;
            ShutdownInProgress = true;
            m_DiscardOnShutdown = discardMessageQueue;
        }

        /// <summary>
        /// Nothing is checked here: a prefab without a NetworkObject is accepted and later skipped
        /// by Prefabs(), and adding the same prefab twice adds two entries; Netcode throws for a
        /// prefab that has no NetworkObject at its root.
        /// </summary>
        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        /// <summary>Sends the reason to the client, closes its connection and removes it with its objects.</summary>
        public void DisconnectClient(ulong clientId, string reason = null)
        {
            // Netcode throws NotServerException here rather than InvalidOperationException.
            if (!IsServer)
                throw new InvalidOperationException("Only the server can disconnect clients.");
            if (clientId == ServerClientId || !m_Clients.ContainsKey(clientId))
                return;
            m_Transport.Send(clientId, Message(Msg.Reason, w => w.Write(reason ?? string.Empty)));
            m_Transport.DisconnectPeer(clientId);
            ClientGone(clientId);
        }

        bool Begin(bool server, bool client)
        {
            if (ShutdownInProgress)
                ShutdownInternal();
            if (IsListening)
            {
                Debug.LogError("[Netcode] Cannot start: a server or client is already running.");
                return false;
            }
            m_Transport = GetComponent<UnityTransport>();
            if (m_Transport == null)
            {
                Debug.LogError("[Netcode] No UnityTransport on the NetworkManager's object.");
                return false;
            }
            if (!(server ? m_Transport.StartServer() : m_Transport.StartClient()))
                return false;
            m_Session++;
            IsServer = server;
            IsClient = client;
            IsListening = true;
            LocalClientId = ServerClientId;
            DisconnectReason = string.Empty;
            NetworkTickSystem = new NetworkTickSystem(NetworkConfig.TickRate);
            foreach (var prefab in Prefabs())
                prefab.GetComponent<NetworkObject>().m_PrefabName = prefab.name;
            if (!server)
                return true;
            // Every NetworkObject already in the scene is spawned, in the order of its path (clients bind theirs by path).
            foreach (var o in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None).OrderBy(o => NetworkObject.PathOf(o.transform), StringComparer.Ordinal))
                SpawnObject(o, ServerClientId, false, true);
            if (client)
                Approve(ServerClientId, NetworkConfig.ConnectionData);
            OnServerStarted?.Invoke();
            return IsListening;
        }

        IEnumerable<GameObject> Prefabs() =>
            NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).Append(NetworkConfig.PlayerPrefab).Where(p => p != null && p.GetComponent<NetworkObject>() != null);

        void ShutdownInternal()
        {
            ShutdownInProgress = false;
            if (!IsListening)
                return;
            bool wasServer = IsServer, wasClient = IsClient, wasHost = IsHost;
            foreach (var o in SpawnManager.SpawnedObjects.Values.ToArray())
                DespawnLocally(o, !o.m_SceneObject);
            m_Transport.Shutdown(!m_DiscardOnShutdown);
            m_Session++;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            m_Clients.Clear();
            m_ClientIds.Clear();
            m_Pending.Clear();
            m_Deferred.Clear();
            m_DiscardOnShutdown = false;
            if (wasServer)
                OnServerStopped?.Invoke(wasHost);
            if (wasClient)
                OnClientStopped?.Invoke(wasHost);
        }

        // ---------------------------------------------------------------- frame hooks

        void Receive()
        {
            if (!IsListening)
                return;
            int session = m_Session;
            m_Events.Clear();
            m_Transport.Poll(m_Events);
            foreach (var (kind, id, data) in m_Events.ToArray())
            {
                if (m_Session != session)
                    return;
                try
                {
                    switch (kind)
                    {
                        case UnityTransport.EventKind.Connect when !IsServer:
                            m_Transport.Send(ServerClientId, Message(Msg.Request, w => { w.Write(NetworkConfig.ConnectionData?.Length ?? 0); w.Write(NetworkConfig.ConnectionData ?? Array.Empty<byte>()); }));
                            break;
                        case UnityTransport.EventKind.Data:
                            Handle(id, data);
                            break;
                        case UnityTransport.EventKind.Disconnect when IsServer:
                            m_Pending.RemoveAll(p => p.id == id);
                            if (m_Clients.ContainsKey(id))
                                ClientGone(id);
                            break;
                        case UnityTransport.EventKind.Disconnect:
                            LostServer();
                            break;
                        case UnityTransport.EventKind.Failure:
                            OnTransportFailure?.Invoke();
                            ShutdownInternal();
                            break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            foreach (var pending in m_Pending.Where(p => !p.response.Pending).ToArray())
            {
                m_Pending.Remove(pending);
                FinishApproval(pending.id, pending.response);
            }
            if (m_Session == session && (IsServer || m_Clients.Count > 0))
                NetworkTickSystem.Advance(Time.unscaledDeltaTime);
        }

        void Send()
        {
            if (!IsListening)
                return;
            // Only the server sends variable changes, and every remote client receives every
            // variable: a client's own writes never leave it, unlike Netcode, where an owner may
            // write a variable that has owner write permission and a variable with owner read
            // permission goes only to its owner.
            if (IsServer)
                foreach (var o in SpawnManager.SpawnedObjects.Values)
                    for (int b = 0; b < o.m_Behaviours.Length; b++)
                        for (int v = 0; v < o.m_Behaviours[b].Variables.Count; v++)
                        {
                            var variable = o.m_Behaviours[b].Variables[v];
                            if (!variable.m_Dirty)
                                continue;
                            variable.m_Dirty = false;
                            Broadcast(Message(Msg.Variable, w => { w.Write(o.m_Id); w.Write(b); w.Write(v); variable.Write(w); }));
                        }
            if (ShutdownInProgress)
                ShutdownInternal();
            else
                m_Transport.Flush();
        }

        // ---------------------------------------------------------------- connection

        void Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = !NetworkConfig.ConnectionApproval, CreatePlayerObject = !NetworkConfig.ConnectionApproval };
            if (NetworkConfig.ConnectionApproval)
            {
                if (ConnectionApprovalCallback != null)
                    ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = clientId }, response);
                else
                    response.Approved = response.CreatePlayerObject = true;
            }
            // A pending response waits here without limit until Pending is cleared; in Netcode the
            // client is disconnected when approval has not finished within
            // NetworkConfig.ClientConnectionBufferTimeout seconds.
            if (response.Pending)
                m_Pending.Add((clientId, response));
            else
                FinishApproval(clientId, response);
        }

        void FinishApproval(ulong clientId, ConnectionApprovalResponse response)
        {
            if (!response.Approved)
            {
                Debug.Log($"[Netcode] Connection of client {clientId} refused: {response.Reason}");
                if (clientId == ServerClientId)
                {
                    ShutdownInternal();
                    return;
                }
                m_Transport.Send(clientId, Message(Msg.Reason, w => w.Write(response.Reason ?? string.Empty)));
                m_Transport.DisconnectPeer(clientId);
                return;
            }
            m_Clients[clientId] = new NetworkClient { ClientId = clientId };
            m_ClientIds.Add(clientId);
            if (clientId != ServerClientId)
            {
                m_Transport.Send(clientId, Message(Msg.Approved, w => { w.Write(clientId); w.Write(ServerTime.Time); }));
                foreach (var o in SpawnManager.SpawnedObjects.Values.ToArray())
                    m_Transport.Send(clientId, SpawnMessage(o));
            }
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
                Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
            if (clientId != ServerClientId)
                m_Transport.Send(clientId, Message(Msg.Synced, w => { }));
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>Server side: a client left or was disconnected; its objects go with it.</summary>
        void ClientGone(ulong clientId)
        {
            OnClientDisconnectCallback?.Invoke(clientId);
            // Every object the client owns is despawned and destroyed; Netcode instead keeps
            // objects marked DontDestroyWithOwner and gives their ownership back to the server.
            foreach (var o in SpawnManager.SpawnedObjects.Values.Where(o => o.m_Owner == clientId).ToArray())
                DespawnObject(o, true);
            m_Clients.Remove(clientId);
            m_ClientIds.Remove(clientId);
        }

        /// <summary>Client side: refused, disconnected, or the server went away.</summary>
        void LostServer()
        {
            int session = m_Session;
            OnClientDisconnectCallback?.Invoke(LocalClientId);
            if (m_Session == session)
                ShutdownInternal();
        }

        // ---------------------------------------------------------------- messages

        static byte[] Message(Msg kind, Action<BinaryWriter> body)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)kind);
            body(writer);
            return stream.ToArray();
        }

        /// <summary>Sends to every connected remote client except <paramref name="except"/>.</summary>
        void Broadcast(byte[] message, ulong except = ServerClientId)
        {
            foreach (var id in m_ClientIds)
                if (id != ServerClientId && id != except)
                    m_Transport.Send(id, message);
        }

        void Handle(ulong sender, byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            var kind = (Msg)r.ReadByte();
            if (IsServer)
            {
                if (kind == Msg.Request && !m_Clients.ContainsKey(sender) && !m_Pending.Any(p => p.id == sender))
                    Approve(sender, r.ReadBytes(r.ReadInt32()));
                else if (kind == Msg.Rpc && m_Clients.ContainsKey(sender))
                    ReceiveRpc(r, data, sender);
                return;
            }
            switch (kind)
            {
                case Msg.Approved:
                    LocalClientId = r.ReadUInt64();
                    NetworkTickSystem.Reset(r.ReadDouble());
                    m_Clients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
                    m_ClientIds.Add(LocalClientId);
                    return;
                case Msg.Synced:
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    return;
                case Msg.Reason:
                    DisconnectReason = r.ReadString();
                    LostServer();
                    return;
                case Msg.Spawn:
                    ReceiveSpawn(r);
                    return;
            }
            ulong objectId = r.ReadUInt64();
            if (!SpawnManager.SpawnedObjects.TryGetValue(objectId, out var o))
            {
                // A message about an object whose spawn has not arrived yet waits for it.
                if (kind == Msg.Despawn)
                    m_Deferred.Remove(objectId);
                else
                {
                    if (!m_Deferred.TryGetValue(objectId, out var list))
                        m_Deferred[objectId] = list = new List<byte[]>();
                    list.Add(data);
                }
                return;
            }
            switch (kind)
            {
                case Msg.Despawn:
                    DespawnLocally(o, r.ReadBoolean());
                    break;
                case Msg.Variable:
                    o.m_Behaviours[r.ReadInt32()].Variables[r.ReadInt32()].Read(r, true);
                    break;
                case Msg.Owner:
                    SetOwner(o, r.ReadUInt64());
                    break;
                case Msg.Rpc:
                    r.BaseStream.Position = 1;
                    ReceiveRpc(r, data, ServerClientId);
                    break;
            }
        }

        // ---------------------------------------------------------------- spawning

        internal void SpawnObject(NetworkObject o, ulong owner, bool player, bool scene)
        {
            if (o.m_Spawned)
            {
                // Spawning an object twice only logs a warning here; Netcode throws a
                // SpawnStateException.
                Debug.LogWarning($"[Netcode] {o.name} is already spawned.");
                return;
            }
            o.m_Id = ++m_NextObjectId;
            o.m_Owner = owner;
            o.m_PlayerObject = player;
            o.m_SceneObject = scene || o.m_PrefabName == null;
            o.m_Behaviours = o.GetComponentsInChildren<NetworkBehaviour>(true);
            Register(o);
            InvokeAll(o, b => b.OnNetworkSpawn());
            var message = SpawnMessage(o);
            foreach (var b in o.m_Behaviours)
                foreach (var v in b.Variables)
                    v.m_Dirty = false;
            Broadcast(message);
        }

        byte[] SpawnMessage(NetworkObject o) => Message(Msg.Spawn, w =>
        {
            w.Write(o.m_Id);
            w.Write(o.m_Owner);
            w.Write(o.m_PlayerObject);
            w.Write(o.m_SceneObject);
            w.Write(o.m_SceneObject ? NetworkObject.PathOf(o.transform) : o.m_PrefabName);
            NetCodec.Write(w, typeof(Vector3), o.transform.position, false);
            NetCodec.Write(w, typeof(Quaternion), o.transform.rotation, false);
            foreach (var b in o.m_Behaviours)
                foreach (var v in b.Variables)
                    v.Write(w);
        });

        void ReceiveSpawn(BinaryReader r)
        {
            ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
            bool player = r.ReadBoolean(), scene = r.ReadBoolean();
            string name = r.ReadString();
            var position = (Vector3)NetCodec.Read(r, typeof(Vector3), false);
            var rotation = (Quaternion)NetCodec.Read(r, typeof(Quaternion), false);
            NetworkObject o;
            if (scene)
                o = FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .FirstOrDefault(n => !n.m_Spawned && NetworkObject.PathOf(n.transform) == name);
            else
            {
                // Prefabs are matched by name, and the first registered prefab with that name
                // wins; Netcode matches network prefabs by GlobalObjectIdHash.
                var prefab = Prefabs().FirstOrDefault(p => p.name == name);
                o = prefab != null ? Instantiate(prefab, position, rotation).GetComponent<NetworkObject>() : null;
            }
            if (o == null)
            {
                Debug.LogError($"[Netcode] Cannot spawn object {id}: no {(scene ? "scene object at" : "network prefab named")} '{name}'.");
                return;
            }
            o.m_Id = id;
            o.m_Owner = owner;
            o.m_PlayerObject = player;
            o.m_SceneObject = scene;
            o.m_Behaviours = o.GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (var b in o.m_Behaviours)
                foreach (var v in b.Variables)
                    v.Read(r, false);
            Register(o);
            InvokeAll(o, b => b.OnNetworkSpawn());
            if (m_Deferred.Remove(id, out var deferred))
                foreach (var message in deferred)
                    Handle(ServerClientId, message);
        }

        void Register(NetworkObject o)
        {
            o.m_Spawned = true;
            SpawnManager.SpawnedObjects[o.m_Id] = o;
            if (o.m_PlayerObject && m_Clients.TryGetValue(o.m_Owner, out var client))
                client.PlayerObject = o;
        }

        internal void DespawnObject(NetworkObject o, bool destroy)
        {
            if (!o.m_Spawned)
                return;
            if (IsServer)
                Broadcast(Message(Msg.Despawn, w => { w.Write(o.m_Id); w.Write(destroy); }));
            DespawnLocally(o, destroy);
        }

        void DespawnLocally(NetworkObject o, bool destroy)
        {
            InvokeAll(o, b => b.OnNetworkDespawn());
            o.m_Spawned = false;
            SpawnManager.SpawnedObjects.Remove(o.m_Id);
            if (o.m_PlayerObject && m_Clients.TryGetValue(o.m_Owner, out var client) && client.PlayerObject == o)
                client.PlayerObject = null;
            if (destroy && o != null)
                Destroy(o.gameObject);
        }

        internal void ChangeOwnership(NetworkObject o, ulong owner)
        {
            if (!o.m_Spawned)
                throw new InvalidOperationException("Ownership can only change on a spawned NetworkObject.");
            Broadcast(Message(Msg.Owner, w => { w.Write(o.m_Id); w.Write(owner); }));
            SetOwner(o, owner);
        }

        void SetOwner(NetworkObject o, ulong owner)
        {
            ulong previous = o.m_Owner;
            o.m_Owner = owner;
            if (previous == LocalClientId && owner != previous)
                InvokeAll(o, b => b.OnLostOwnership());
            if (owner == LocalClientId && owner != previous)
                InvokeAll(o, b => b.OnGainedOwnership());
        }

        static void InvokeAll(NetworkObject o, Action<NetworkBehaviour> call)
        {
            foreach (var b in o.m_Behaviours)
            {
                try
                {
                    call(b);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // ---------------------------------------------------------------- RPCs

        /// <summary>Sends an RPC call to the other sides it targets (the caller has run it already if it is a target).</summary>
        internal void SendRpc(NetworkBehaviour b, RpcMethod rpc, object[] args, ulong[] targetIds)
        {
            var o = b.NetworkObject;
            var message = Message(Msg.Rpc, w =>
            {
                w.Write(o.m_Id);
                w.Write(Array.IndexOf(o.m_Behaviours, b));
                w.Write(rpc.Method.Name);
                w.Write(LocalClientId);
                NetCodec.Write(w, typeof(ulong[]), targetIds, false);
                rpc.WriteArguments(w, args);
            });
            if (IsServer)
                Relay(o, rpc, targetIds, LocalClientId, message);
            else
                m_Transport.Send(ServerClientId, message);
        }

        void Relay(NetworkObject o, RpcMethod rpc, ulong[] targetIds, ulong caller, byte[] message)
        {
            foreach (var id in m_ClientIds)
                if (id != ServerClientId && id != caller && rpc.Targets(id, o.m_Owner, caller, targetIds, IsHost))
                    m_Transport.Send(id, message);
        }

        void ReceiveRpc(BinaryReader r, byte[] message, ulong connection)
        {
            ulong objectId = r.ReadUInt64();
            int index = r.ReadInt32();
            string method = r.ReadString();
            ulong caller = r.ReadUInt64();
            var targetIds = (ulong[])NetCodec.Read(r, typeof(ulong[]), false);
            if (!SpawnManager.SpawnedObjects.TryGetValue(objectId, out var o) || index < 0 || index >= o.m_Behaviours.Length)
                return;
            var b = o.m_Behaviours[index];
            var rpc = RpcMethod.Find(b.GetType(), method);
            if (rpc == null)
            {
                Debug.LogWarning($"[Netcode] No RPC {method} on {b.GetType().Name}.");
                return;
            }
            if (IsServer)
            {
                if (caller != connection || !rpc.Permits(b, caller))
                {
                    Debug.LogWarning($"[Netcode] Client {connection} is not allowed to invoke {method} on {b.name}.");
                    return;
                }
                var body = r.BaseStream.Position;
                Relay(o, rpc, targetIds, caller, message);
                if (!rpc.Targets(ServerClientId, o.m_Owner, caller, targetIds, IsHost))
                    return;
                r.BaseStream.Position = body;
            }
            rpc.Invoke(b, rpc.ReadArguments(r), caller, false);
        }
    }

    public class NetworkConfig
    {
        /// <summary>The bytes a client sends with its connection request (the approval callback's Payload).</summary>
        public byte[] ConnectionData = Array.Empty<byte>();
        public uint TickRate = 30;
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        public readonly List<NetworkPrefab> Prefabs = new List<NetworkPrefab>();
        public void Add(NetworkPrefab prefab) => Prefabs.Add(prefab);
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        public NetworkObject GetPlayerNetworkObject(ulong clientId) =>
            SpawnedObjects.Values.FirstOrDefault(o => o.IsPlayerObject && o.OwnerClientId == clientId);
    }

    /// <summary>Raises Tick at TickRate as the frames' real time passes.</summary>
    public class NetworkTickSystem
    {
        double m_Time;
        int m_Tick;

        internal NetworkTickSystem(uint tickRate) { TickRate = tickRate == 0 ? 1 : tickRate; }

        public uint TickRate { get; }
        public event Action Tick;
        /// <summary>
        /// LocalTime and ServerTime read the same clock here, and a client only copies the server's
        /// time once when it is approved; in Netcode a client's LocalTime runs ahead of the server
        /// and its ServerTime behind it, by offsets it keeps adjusting from the measured round
        /// trip.
        /// </summary>
        public NetworkTime LocalTime => new NetworkTime(TickRate, m_Time);
        public NetworkTime ServerTime => new NetworkTime(TickRate, m_Time);

        /// <summary>A client takes the server's time when it is approved.</summary>
        internal void Reset(double time)
        {
            m_Time = time;
            m_Tick = LocalTime.Tick;
        }

        internal void Advance(double deltaTime)
        {
            m_Time += deltaTime;
            while (m_Tick < LocalTime.Tick)
            {
                m_Tick++;
                try
                {
                    Tick?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public readonly struct NetworkTime
    {
        public NetworkTime(uint tickRate, double time)
        {
            TickRate = tickRate;
            Time = time;
        }

        public uint TickRate { get; }
        public double Time { get; }
        public float TimeAsFloat => (float)Time;
        public int Tick => TickRate == 0 ? 0 : (int)Math.Floor(Time * TickRate);
        public float FixedDeltaTime => TickRate == 0 ? 0f : 1f / TickRate;
    }
}
