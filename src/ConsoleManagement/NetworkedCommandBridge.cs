/*
 * Relays console text typed on a client to the server over an RPC, and sends any non-empty reply
 * back to that one client for display in its console. On the server, the first word selects the
 * path: "rcon" checks a configured password and forwards the rest to the server command listener,
 * while any other word goes to the sender's player character. Both sides drop blank commands and
 * commands longer than 256 characters. The static Instance points at the spawned copy while it is
 * networked.
 */
using System;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Synotia.JediArena.Runtime.ConsoleManagement {
    public class NetworkedCommandBridge : NetworkBehaviour {
        private const string k_RconCommand = "rcon";
        private const string k_BadRconMessage = "Bad rconpassword.";
        private const string k_NoRconMessage = "No rconpassword set on the server.";
        private const string k_RconUsage = "Usage: rcon <password> <command>";
        private const string k_UnknownCommandFormat = "Unknown command: '{0}'.";
        private const int k_MaxCommandLength = 256;
        /// <summary>
        /// Set on spawn. On despawn it is cleared only if it still points at this object, so an
        /// older bridge's despawn cannot clear a newer one.
        /// </summary>
        public static NetworkedCommandBridge Instance { get; private set; }

        public override void OnNetworkSpawn() {
            base.OnNetworkSpawn();
            Instance = this;

            // Debug log for diagnostics
            string side = IsServer ? "SERVER" : "CLIENT";
            Debug.Log($"[NetworkedCommandBridge] {side} spawned and ready.");
        }

        void Awake() {
            DontDestroyOnLoad(gameObject);
        }

        public override void OnNetworkDespawn() {
            if (Instance == this)
            {
                Instance = null;
            }
            base.OnNetworkDespawn();
            Debug.Log("[NetworkedCommandBridge] Despawned and instance cleared.");
        }

        // ---------------- CLIENT SIDE API ----------------
        public void SendCommandToServer(string command) {
            // This client-side check avoids sending a call the server would drop anyway.
            if (string.IsNullOrWhiteSpace(command) || command.Length > k_MaxCommandLength) {
                return;
            }

            SubmitCommandServerRpc(command);
        }

        // ---------------- SERVER-SIDE ENTRY ----------------
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        private void SubmitCommandServerRpc(string command, RpcParams rpcParams = default) {
            ulong senderClientId = rpcParams.Receive.SenderClientId;
            // Repeated on the server because any client may invoke this RPC, so the client-side
            // check is not enough here.
            if (string.IsNullOrWhiteSpace(command) || command.Length > k_MaxCommandLength)
            {
                return;
            }

            // An empty response means nothing is sent back.
            string response = ExecuteForClient(command.Trim(), senderClientId);
            if (!string.IsNullOrEmpty(response))
            {
                ReceiveResponseRpc(response,
                    RpcTarget.Single(senderClientId, RpcTargetUse.Temp));
            }
        }

        private string ExecuteForClient(string command, ulong clientId) {
            // Splits into at most three pieces, so everything after the second word stays one
            // string: "rcon secret kick 3" gives ["rcon", "secret", "kick 3"]. Blank input is
            // rejected earlier, so parts[0] always exists.
            string[] parts = command.Split(s_Separators, 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts[0];

            if (string.Equals(verb, k_RconCommand, StringComparison.OrdinalIgnoreCase))
            {
                return ExecuteRcon(parts, clientId);
            }

            NetworkObject playerObject = NetworkManager.SpawnManager.GetPlayerNetworkObject(clientId);
            // Falls back to the unknown-command reply when the sender has no player object, the
            // object lacks a NetworkedPlayerCharacter, or ServerClientCommand returns false.
            // Missing arguments are passed as empty strings.
            if (playerObject == null ||
                !playerObject.TryGetComponent(out NetworkedPlayerCharacter character) ||
                !character.ServerClientCommand(verb,
                    parts.Length > 1 ? parts[1] : string.Empty,
                    parts.Length > 2 ? parts[2] : string.Empty))
            {
                return string.Format(k_UnknownCommandFormat, verb);
            }

            return string.Empty;
        }

        private string ExecuteRcon(string[] parts, ulong clientId) {
            // A missing loader or configuration counts as no password, which turns rcon off
            // entirely.
            string password = ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration?.rconPassword;
            if (string.IsNullOrEmpty(password))
            {
                return k_NoRconMessage;
            }

            // Needs the verb, the password and a command.
            if (parts.Length < 3)
            {
                return k_RconUsage;
            }

            // The comparison is ordinal and case-sensitive.
            if (!string.Equals(parts[1], password, StringComparison.Ordinal))
            {
                Debug.LogWarning($"[NetworkedCommandBridge] Bad rcon from client {clientId}.");
                return k_BadRconMessage;
            }

            ServerCommandListener listener = ServiceLocator.Get<ServerCommandListener>();
            Debug.Log($"[NetworkedCommandBridge] rcon from client {clientId}: {parts[2]}");
            // With no listener registered, the command is only logged and the client gets no
            // reply.
            if (listener == null)
            {
                return string.Empty;
            }

            return listener.ExecuteCommand(parts[2]);
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Owner)]
        private void ReceiveResponseRpc(string message, RpcParams rpcParams = default) {
            // Runs on the single client targeted in SubmitCommandServerRpc. The message is dropped
            // if that client has no console or view.
            ConsoleManager console = ConsoleManager.Instance;
            if (console != null && console.View != null)
            {
                console.View.AddOutput(message);
            }
        }

        private static readonly char[] s_Separators = { ' ' };
    }
}
