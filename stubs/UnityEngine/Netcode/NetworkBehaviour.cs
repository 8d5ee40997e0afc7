// Stand-in for the networking library: NetworkBehaviour, the base of networked scripts, with its NetworkVariables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        static readonly Dictionary<Type, FieldInfo[]> s_VariableFields = new Dictionary<Type, FieldInfo[]>();
        static readonly RpcTarget s_RpcTarget = new RpcTarget();

        [NonSerialized] NetworkObject m_NetworkObject;
        [NonSerialized] List<NetworkVariableBase> m_Variables;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => m_NetworkObject != null ? m_NetworkObject : m_NetworkObject = GetComponentInParent<NetworkObject>(true);
        public RpcTarget RpcTarget => s_RpcTarget;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        /// <summary>The engine's destroy message; the NetworkObject despawns itself when it is destroyed while spawned.</summary>
        public virtual void OnDestroy() { }

        /// <summary>The NetworkVariable fields, base class first, each class in declaration order: the same on every side.</summary>
        internal List<NetworkVariableBase> Variables
        {
            get
            {
                if (m_Variables != null)
                    return m_Variables;
                if (!s_VariableFields.TryGetValue(GetType(), out var fields))
                {
                    var types = new List<Type>();
                    for (var t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                        types.Insert(0, t);
                    s_VariableFields[GetType()] = fields = types
                        .SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .Where(f => typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken))
                        .ToArray();
                }
                // A field left null is skipped silently, which moves every later variable of the
                // object to a lower index; Netcode throws when a NetworkVariable field of a
                // NetworkBehaviour is null.
                m_Variables = fields.Select(f => (NetworkVariableBase)f.GetValue(this)).Where(v => v != null).ToList();
                foreach (var v in m_Variables)
                    v.m_Behaviour = this;
                return m_Variables;
            }
        }
    }

    public enum SendTo { Owner, NotOwner, Server, NotServer, ClientsAndHost, Me, NotMe, Everyone, SpecifiedInParams }
    public enum RpcDelivery { Reliable, Unreliable }
    public enum RpcInvokePermission { Everyone, Server, Owner }
    public enum RpcTargetUse { Temp, Persistent }

    /// <summary>Marks a method as an RPC: a call on any side runs the body on the sides <see cref="SendTo"/> names.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target { get; }
        public RpcDelivery Delivery { get; set; }
        public RpcInvokePermission InvokePermission { get; set; }
    }

    public class BaseRpcTarget
    {
        internal readonly ulong[] m_ClientIds;
        internal BaseRpcTarget(ulong[] clientIds) { m_ClientIds = clientIds; }
    }

    public class RpcTarget
    {
        /// <summary>
        /// The use argument is ignored and every call allocates a new target; in Netcode a Temp
        /// target is a reused object that stays valid only until the next such call, and only
        /// Persistent gives a new one.
        /// </summary>
        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget(new[] { clientId });
    }

    public struct RpcSendParams { public BaseRpcTarget Target; }
    public struct RpcReceiveParams { public ulong SenderClientId; }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;

        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
    }
}
