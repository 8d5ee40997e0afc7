/*
 * Starts a dedicated server: Configure stores the address and port, and Enter hands them to the
 * Unity transport and starts the server with connection approval on. A failed start is reported
 * and goes offline at once. A successful one waits for the network's OnServerStarted callback
 * before the manager moves on to hosting.
 */
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Synotia.JediArena.Runtime.ConnectionManagement
{
    /// <summary>
    /// Starts the server on the configured address, with connection approval; hosting begins
    /// once the network reports the server started.
    /// </summary>
    internal class StartingServerState : OnlineState
    {
        string m_IpAddress;
        ushort m_Port;

        /// <summary>
        /// Must run before Enter, which reads both fields.
        /// </summary>
        public void Configure(string ipaddress, ushort port)
        {
            m_IpAddress = ipaddress;
            m_Port = port;
        }

        public override void Enter()
        {
            // The same address is passed as the listen address too, so the server listens where it
            // is reached.
            Manager.NetworkManager.GetComponent<UnityTransport>().SetConnectionData(m_IpAddress, m_Port, m_IpAddress);
            Manager.NetworkManager.NetworkConfig.ConnectionApproval = true;
            if (!Manager.NetworkManager.StartServer())
            {
                Debug.LogError($"[StartingServerState] Server auf {m_IpAddress}:{m_Port} konnte nicht starten.");
                Manager.EventManager.Broadcast(new ConnectionEvent { status = ConnectStatus.StartServerFailed });
                Manager.ChangeState(Manager.m_Offline);
            }
        }

        public override void Exit() { }

        public override void OnServerStarted()
        {
            Debug.Log($"[StartingServerState] Server hoert auf {m_IpAddress}:{m_Port}.");
            Manager.ChangeState(Manager.m_Hosting);
        }
    }
}
