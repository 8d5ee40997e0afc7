/*
 * Runs the server side of a session. Approval parses each client's JSON payload and records the
 * name and skin of every client it accepts. Disconnects drop those entries. Each join, leave and
 * elapsed heartbeat period posts the player count to the master server, while Exit sends every
 * tracked client away and then posts a removal. The name table is both the capacity count and the
 * reported player count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace Synotia.JediArena.Runtime.ConnectionManagement
{
    /// <summary>
    /// The running server: approves or refuses each client from its connection data, keeps the
    /// connected players' names, and reports the server to the master server (sv_master) on start,
    /// on every join and leave, and every heartbeat period; the players are sent away when it ends.
    /// </summary>
    internal class HostingState : OnlineState
    {
        const string k_HeartbeatPath = "/heartbeat";
        const string k_RemovePath = "/remove";
        const string k_ContentType = "application/json";
        /// <summary>
        /// Every report, not only the timed ones, pushes the next heartbeat this far ahead.
        /// </summary>
        const float k_HeartbeatSeconds = 30f;

        /// <summary>
        /// Filled at approval time, so clients that are approved but still joining already count
        /// toward sv_maxclients.
        /// </summary>
        readonly Dictionary<ulong, string> m_PlayerNames = new Dictionary<ulong, string>();
        readonly Dictionary<ulong, string> m_PlayerSkins = new Dictionary<ulong, string>();
        float m_NextHeartbeat;

        /// <summary>The connected players by client id, with the name each sent.</summary>
        internal IReadOnlyDictionary<ulong, string> PlayerNames => m_PlayerNames;

        /// <summary>The skin each connected player sent.</summary>
        internal IReadOnlyDictionary<ulong, string> PlayerSkins => m_PlayerSkins;

        /// <summary>
        /// Without a registered loader a default ServerConfiguration is used on every access.
        /// </summary>
        static ServerConfiguration Configuration => ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration ?? new ServerConfiguration();

        public override void Enter()
        {
            ReportToMaster(k_HeartbeatPath);
        }

        public override void Exit()
        {
            // Loops over a copy of the keys, so the dictionary may change during the loop without
            // breaking the enumeration.
            foreach (ulong clientId in new List<ulong>(m_PlayerNames.Keys))
                Manager.NetworkManager.DisconnectClient(clientId, ConnectStatus.ServerEndedSession.ToString());
            m_PlayerNames.Clear();
            m_PlayerSkins.Clear();
            // Sent after clearing, so the removal entry reports zero players.
            ReportToMaster(k_RemovePath);
        }

        public override void Update()
        {
            // Unscaled time keeps heartbeats on schedule when the time scale is paused or slowed.
            if (Time.unscaledTime >= m_NextHeartbeat)
                ReportToMaster(k_HeartbeatPath);
        }

        /// <summary>The refusal reason is the ConnectStatus's name.</summary>
        public override void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            ConnectionPayload payload = null;
            try
            {
                // A missing payload is read as empty bytes, and malformed JSON leaves payload
                // null, which GetConnectStatus refuses as IncompatibleVersions.
                payload = JsonUtility.FromJson<ConnectionPayload>(Encoding.UTF8.GetString(request.Payload ?? Array.Empty<byte>()));
            }
            catch (ArgumentException)
            {
            }

            ConnectStatus status = GetConnectStatus(payload);
            response.Approved = status == ConnectStatus.Success;
            // A player object is created only if a prefab is configured.
            response.CreatePlayerObject = response.Approved && Manager.NetworkManager.NetworkConfig.PlayerPrefab != null;
            response.Reason = response.Approved ? string.Empty : status.ToString();
            if (response.Approved)
            {
                // payload is non-null here, since only a non-null payload can yield Success.
                m_PlayerNames[request.ClientNetworkId] = payload.playerName;
                m_PlayerSkins[request.ClientNetworkId] = payload.skinName;
            }
            Debug.Log($"[HostingState] Client {request.ClientNetworkId} ({payload?.playerName}): {status}");
        }

        /// <summary>Another version is refused first, then a client past sv_maxclients.</summary>
        internal ConnectStatus GetConnectStatus(ConnectionPayload payload)
        {
            if (payload == null || payload.applicationVersion != Application.version)
                return ConnectStatus.IncompatibleVersions;
            // With sv_maxclients 8 and eight stored names, the ninth client gets ServerFull. A
            // version mismatch on a full server still reports IncompatibleVersions, because that
            // check runs first.
            if (m_PlayerNames.Count >= Configuration.sv_maxclients)
                return ConnectStatus.ServerFull;
            return ConnectStatus.Success;
        }

        public override void OnClientConnected(ulong clientId)
        {
            ReportToMaster(k_HeartbeatPath);
        }

        public override void OnClientDisconnect(ulong clientId)
        {
            if (m_PlayerNames.TryGetValue(clientId, out string playerName))
                Debug.Log($"[HostingState] Client {clientId} ({playerName}) hat den Server verlassen.");
            // Also runs for clients that were never stored, for example refused ones, and removing
            // a missing key does nothing.
            m_PlayerNames.Remove(clientId);
            m_PlayerSkins.Remove(clientId);
            ReportToMaster(k_HeartbeatPath);
        }

        void ReportToMaster(string path)
        {
            // The clock is reset before the sv_master check, so with no master configured Update
            // still reaches here only once per period.
            m_NextHeartbeat = Time.unscaledTime + k_HeartbeatSeconds;
            ServerConfiguration config = Configuration;
            if (string.IsNullOrEmpty(config.sv_master))
                return;

            var entry = new ServerBrowserEntry
            {
                ip = config.sv_ip,
                port = config.sv_port,
                hostname = config.sv_hostname,
                description = config.sv_description,
                mapName = config.g_mapname,
                gametype = config.g_gametype,
                hasPassword = !string.IsNullOrEmpty(config.sv_password),
                currentPlayers = m_PlayerNames.Count,
                maxPlayers = config.sv_maxclients
            };
            // Posts the entry as JSON over plain HTTP to the host in sv_master followed by the
            // heartbeat or remove path.
            UnityWebRequest request = UnityWebRequest.Post("http://" + config.sv_master + path, JsonUtility.ToJson(entry), k_ContentType);
            // The request is not awaited, so the state carries on; the callback only logs a
            // failure and then disposes the request in both outcomes.
            request.SendWebRequest().completed += _ =>
            {
                if (request.result != UnityWebRequest.Result.Success)
                    Debug.LogWarning($"[HostingState] Master-Server {config.sv_master} nicht erreichbar: {request.error}");
                request.Dispose();
            };
        }
    }
}
