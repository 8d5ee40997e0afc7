/*
 * Idle connection state: entering it shuts the network manager down, and each start request hands
 * its arguments to the client-connecting or server-starting state before switching the manager to
 * that state.
 */
using System;
using Synotia.JediArena.Runtime.DataManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Synotia.JediArena.Runtime.ConnectionManagement {
    internal class OfflineState : ConnectionState {
        public override void Enter() {
            Manager.NetworkManager.Shutdown(false);
        }

        public override void Exit() { }

        public override void StartClient(string ipaddress, ushort port, string playerName, string skinName, string serverName = "", string serverDescription = "") {
            // Configured before the switch so the target state already holds these values when it
            // becomes current.
            Manager.m_ClientConnecting.Configure(ipaddress, port, playerName, skinName, serverName, serverDescription);
            Manager.ChangeState(Manager.m_ClientConnecting);
        }

        public override void StartServerIP(string ipaddress, ushort port) {
            Manager.m_StartingServer.Configure(ipaddress, port);
            Manager.ChangeState(Manager.m_StartingServer);
        }
    }
}
