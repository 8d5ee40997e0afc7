using Unity.Netcode;

namespace Synotia.JediArena.Runtime.ConnectionManagement
{
    /// <summary>
    /// One state of the connection. ConnectionManager hands every request and network callback
    /// to the current state; a state ignores what it does not handle.
    /// </summary>
    internal abstract class ConnectionState : Core.State<ConnectionManager>
    {
        public virtual void StartClient(string ipaddress, ushort port, string playerName, string skinName, string serverName = "", string serverDescription = "") { }

        public virtual void StartServerIP(string ipaddress, ushort port) { }

        public virtual void OnClientConnected(ulong clientId) { }

        public virtual void OnClientDisconnect(ulong clientId) { }

        public virtual void OnServerStarted() { }

        public virtual void OnUserRequestedShutdown() { }

        /// <summary>Called every frame while the state is current.</summary>
        public virtual void Update() { }

        public virtual void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response) { }
    }
}
