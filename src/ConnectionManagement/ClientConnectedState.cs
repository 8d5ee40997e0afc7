using UnityEngine;

namespace Synotia.JediArena.Runtime.ConnectionManagement
{
    public class ConnectionEvent : AppEvent
    {
        public ConnectStatus status;
        public string serverAddress;
        public string serverName;
        public string serverDescription;
    }

    /// <summary>
    /// Event emitted when a local client successfully connects to server.
    /// </summary>
    public class ClientConnectedEvent : AppEvent { }

    /// <summary>
    /// Event emitted when a local client disconnects from a server.
    /// </summary>
    public class ClientDisconnectedEvent : AppEvent { }

    public class MinNumberPlayersConnectedEvent : AppEvent { }

    /// <summary>
    /// While connected, a disconnect broadcasts a ConnectionEvent with a status, then returns to
    /// offline.
    /// </summary>
    internal class ClientConnectedState : OnlineState
    {
        public override void Enter()
        {
        }

        public override void Exit()
        {
        }

        public override void OnClientDisconnect(ulong clientId)
        {
            string reason = Manager.NetworkManager.DisconnectReason;
            if (string.IsNullOrEmpty(reason))
            {
                Manager.EventManager.Broadcast(new ConnectionEvent() { status = ConnectStatus.GenericDisconnect });
            }
            else
            {
                // The reason is a ConnectStatus's name; any text that fails to parse falls back
                // to GenericDisconnect.
                try
                {
                    var connectStatus = (ConnectStatus)System.Enum.Parse(typeof(ConnectStatus), reason);
                    Manager.EventManager.Broadcast(new ConnectionEvent() { status = connectStatus});
                }
                catch
                {
                    Debug.LogWarning($"[ClientConnectedState] Could not parse disconnect reason as ConnectStatus: {reason}");
                    Manager.EventManager.Broadcast(new ConnectionEvent() { status = ConnectStatus.GenericDisconnect });
                }
            }
            // Broadcasting first lets listeners see the status before OfflineState.Enter shuts the
            // NetworkManager down.
            Manager.ChangeState(Manager.m_Offline);
        }
    }
}
