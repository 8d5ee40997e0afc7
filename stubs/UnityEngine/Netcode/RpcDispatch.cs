// Stand-in for the networking library: the RPC delivery that the engine compiles into each [Rpc] method.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Every call of an [Rpc] method in the game comes here instead (the RpcGenerator's interceptors): the body runs
    /// on this side when this side is a target, and the call goes to the other targets through the server.
    /// </summary>
    public static class RpcDispatch
    {
        public static void Call(NetworkBehaviour behaviour, string method, object[] args)
        {
            // This stub finds the [Rpc] method by name through reflection and caches it per type,
            // unlike the library, which builds a dedicated send and receive handler for each [Rpc]
            // method at compile time.
            var rpc = RpcMethod.Find(behaviour.GetType(), method);
            var manager = behaviour.NetworkManager;
            if (manager == null || !manager.IsListening || !behaviour.IsSpawned)
            {
                Debug.LogError($"[Netcode] RPC {method} called on {behaviour.name}, which is not spawned.");
                return;
            }
            ulong local = manager.LocalClientId;
            if (!rpc.Permits(behaviour, local))
            {
                Debug.LogError($"[Netcode] Client {local} is not allowed to invoke {method} ({rpc.Attribute.InvokePermission}).");
                return;
            }
            ulong[] targetIds = rpc.TargetIds(args);
            if (rpc.Attribute.Target == SendTo.SpecifiedInParams && targetIds == null)
            {
                Debug.LogError($"[Netcode] RPC {method} sends to the targets in its RpcParams, but none were given.");
                return;
            }
            if (rpc.Attribute.Target != SendTo.Me)
                manager.SendRpc(behaviour, rpc, args, targetIds);
            if (rpc.Targets(local, behaviour.OwnerClientId, local, targetIds, manager.IsHost))
                rpc.Invoke(behaviour, args, local, true);
        }
    }

    internal sealed class RpcMethod
    {
        static readonly Dictionary<(Type, string), RpcMethod> s_Cache = new Dictionary<(Type, string), RpcMethod>();

        internal MethodInfo Method { get; private set; }
        internal RpcAttribute Attribute { get; private set; }
        ParameterInfo[] m_Parameters;

        internal static RpcMethod Find(Type type, string name)
        {
            if (s_Cache.TryGetValue((type, name), out var rpc))
                return rpc;
            for (var t = type; t != null && rpc == null; t = t.BaseType)
            {
                var method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.IsDefined(typeof(RpcAttribute), true));
                if (method != null)
                    rpc = new RpcMethod { Method = method, Attribute = method.GetCustomAttribute<RpcAttribute>(true), m_Parameters = method.GetParameters() };
            }
            return s_Cache[(type, name)] = rpc;
        }

        internal bool Permits(NetworkBehaviour behaviour, ulong caller) => Attribute.InvokePermission switch
        {
            RpcInvokePermission.Server => caller == NetworkManager.ServerClientId,
            RpcInvokePermission.Owner => caller == behaviour.OwnerClientId,
            _ => true,
        };

        /// <summary>Whether the side <paramref name="id"/> (0: the server, or the host) runs a call made by <paramref name="caller"/>.</summary>
        internal bool Targets(ulong id, ulong owner, ulong caller, ulong[] targetIds, bool isHost) => Attribute.Target switch
        {
            SendTo.Server => id == NetworkManager.ServerClientId,
            SendTo.NotServer => id != NetworkManager.ServerClientId,
            SendTo.Owner => id == owner,
            SendTo.NotOwner => id != owner,
            SendTo.ClientsAndHost => id != NetworkManager.ServerClientId || isHost,
            SendTo.Me => id == caller,
            SendTo.NotMe => id != caller,
            SendTo.SpecifiedInParams => targetIds != null && Array.IndexOf(targetIds, id) >= 0,
            _ => true,
        };

        internal ulong[] TargetIds(object[] args)
        {
            for (int i = 0; i < m_Parameters.Length; i++)
                if (args[i] is RpcParams p)
                    return p.Send.Target?.m_ClientIds;
            return null;
        }

        internal void WriteArguments(BinaryWriter writer, object[] args)
        {
            for (int i = 0; i < m_Parameters.Length; i++)
                if (m_Parameters[i].ParameterType != typeof(RpcParams))
                    NetCodec.Write(writer, m_Parameters[i].ParameterType, args[i], false);
        }

        internal object[] ReadArguments(BinaryReader reader) => m_Parameters
            .Select(p => p.ParameterType == typeof(RpcParams) ? null : NetCodec.Read(reader, p.ParameterType, false))
            .ToArray();

        /// <summary>Runs the body with RpcParams.Receive.SenderClientId set to the caller.</summary>
        internal void Invoke(NetworkBehaviour behaviour, object[] args, ulong sender, bool rethrow)
        {
            var call = (object[])args.Clone();
            for (int i = 0; i < m_Parameters.Length; i++)
                if (m_Parameters[i].ParameterType == typeof(RpcParams))
                {
                    var p = call[i] is RpcParams given ? given : default;
                    p.Receive.SenderClientId = sender;
                    call[i] = p;
                }
            try
            {
                Method.Invoke(behaviour, call);
            }
            catch (TargetInvocationException e) when (rethrow)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }
}
