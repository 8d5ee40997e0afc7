/*
 * Holds the address, port, player name, skin and server details given by Configure, which must run
 * before the state is entered because Enter reads them. Enter writes the application version, name
 * and skin as UTF-8 JSON into the NetworkManager's connection data, points the transport at the
 * address and port, and starts the client. The connect callback reports Success with the server
 * details and moves to the connected state. A failed start or a user cancel reports its own status
 * and returns to offline.
 */
using System.Text;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Synotia.JediArena.Runtime.ConnectionManagement
{
    /// <summary>
    /// Starts the client with the player's name and skin as connection data and waits for the
    /// server's answer. A refusal arrives as a disconnect with a reason, handled as in the
    /// connected state.
    /// </summary>
    internal class ClientConnectingState : ClientConnectedState
    {
        string m_IpAddress;
        ushort m_Port;
        string m_PlayerName;
        string m_SkinName;
        string m_ServerName;
        string m_ServerDescription;

        public void Configure(string ipaddress, ushort port, string playerName, string skinName, string serverName, string serverDescription)
        {
            m_IpAddress = ipaddress;
            m_Port = port;
            m_PlayerName = playerName;
            m_SkinName = skinName;
            m_ServerName = serverName;
            m_ServerDescription = serverDescription;
        }

        public override void Enter()
        {
            var payload = new ConnectionPayload { applicationVersion = Application.version, playerName = m_PlayerName, skinName = m_SkinName };
            // The server's approval check decodes these bytes with the same UTF-8 and JsonUtility
            // pair and refuses any client whose applicationVersion differs from its own.
            Manager.NetworkManager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));
            Manager.NetworkManager.GetComponent<UnityTransport>().SetConnectionData(m_IpAddress, m_Port);
            // A client that never started gets no connect or disconnect callback, so this state
            // must report the failure and leave for offline itself.
            if (!Manager.NetworkManager.StartClient())
            {
                Manager.EventManager.Broadcast(new ConnectionEvent { status = ConnectStatus.StartClientFailed });
                Manager.ChangeState(Manager.m_Offline);
            }
        }

        public override void OnClientConnected(ulong clientId)
        {
            Manager.EventManager.Broadcast(new ConnectionEvent
            {
                status = ConnectStatus.Success,
                serverAddress = $"{m_IpAddress}:{m_Port}",
                serverName = m_ServerName,
                serverDescription = m_ServerDescription
            });
            Manager.ChangeState(Manager.m_ClientConnected);
        }

        public override void OnUserRequestedShutdown()
        {
            Manager.EventManager.Broadcast(new ConnectionEvent { status = ConnectStatus.UserCancelledConnectionAttempt });
            Manager.ChangeState(Manager.m_Offline);
        }
    }
}
