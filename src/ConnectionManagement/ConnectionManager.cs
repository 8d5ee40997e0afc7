using Synotia.JediArena.Runtime.Core;

namespace Synotia.JediArena.Runtime.ConnectionManagement
{
    /// <summary>
    /// Drives the connection through its states: offline; connecting and connected as a client;
    /// starting and hosting as a server. Requests and the NetworkManager's callbacks go to the
    /// current state; connection outcomes are broadcast as ConnectionEvent on its EventManager.
    /// </summary>
    internal class ConnectionManager : NetworkStateMachine<ConnectionState, ConnectionManager>
    {
        internal readonly OfflineState m_Offline = new OfflineState();
        internal readonly ClientConnectingState m_ClientConnecting = new ClientConnectingState();
        internal readonly ClientConnectedState m_ClientConnected = new ClientConnectedState();
        internal readonly StartingServerState m_StartingServer = new StartingServerState();
        internal readonly HostingState m_Hosting = new HostingState();

        /// <summary>Needs the NetworkManager awake first: the callbacks are joined before any start request.</summary>
        void Awake()
        {
            InitializeStates(new ConnectionState[] { m_Offline, m_ClientConnecting, m_ClientConnected, m_StartingServer, m_Hosting }, m_Offline);
            NetworkManager.OnClientConnectedCallback += OnClientConnected;
            NetworkManager.OnClientDisconnectCallback += OnClientDisconnect;
            NetworkManager.OnServerStarted += OnServerStarted;
            NetworkManager.ConnectionApprovalCallback += OnApprovalCheck;
        }

        void OnDestroy()
        {
            if (NetworkManager == null)
                return;
            NetworkManager.OnClientConnectedCallback -= OnClientConnected;
            NetworkManager.OnClientDisconnectCallback -= OnClientDisconnect;
            NetworkManager.OnServerStarted -= OnServerStarted;
            NetworkManager.ConnectionApprovalCallback -= OnApprovalCheck;
        }

        void Update() => m_CurrentState.Update();

        void OnClientConnected(ulong clientId) => m_CurrentState.OnClientConnected(clientId);

        void OnClientDisconnect(ulong clientId) => m_CurrentState.OnClientDisconnect(clientId);

        void OnServerStarted() => m_CurrentState.OnServerStarted();

        void OnApprovalCheck(Unity.Netcode.NetworkManager.ConnectionApprovalRequest request, Unity.Netcode.NetworkManager.ConnectionApprovalResponse response)
            => m_CurrentState.ApprovalCheck(request, response);

        public void StartClient(string ipaddress, ushort port, string playerName, string skinName, string serverName = "", string serverDescription = "")
            => m_CurrentState.StartClient(ipaddress, port, playerName, skinName, serverName, serverDescription);

        public void StartServerIP(string ipaddress, ushort port) => m_CurrentState.StartServerIP(ipaddress, port);

        /// <summary>Leaves the server, stops hosting or cancels a connection attempt.</summary>
        public void RequestShutdown() => m_CurrentState.OnUserRequestedShutdown();
    }
}
