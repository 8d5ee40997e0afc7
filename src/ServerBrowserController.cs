/*
 * Joins the menu's server browser events to the master server and the connection manager. A
 * refresh bumps a request counter, resets the loaded count and fetches pages of at most 20 entries
 * over HTTP; "load more" continues from the loaded count, and an answer that arrives after a newer
 * refresh or while the view is inactive is dropped. Connecting fills the connecting model, shows
 * its screen, stores the server as the last one and starts the client with the profile's name and
 * skin. A successful connection broadcasts MatchEnteredEvent; any other outcome stores a message
 * for the next refresh and returns to the main menu.
 */
using System;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.ConnectionManagement;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The server browser and joining: fetches the list from the master server (sv_master) in
    /// batches, connects to the chosen server while the connecting screen shows, and turns each
    /// connection outcome into the match (menus hide) or a return to the menu with the reason.
    /// </summary>
    internal class ServerBrowserController : Controller<MetagameApplication>
    {
        const int k_BatchSize = 20;

        /// <summary>
        /// JsonUtility fills fields by name and needs the class to be serializable, so total and
        /// servers must match the keys of the master's JSON answer.
        /// </summary>
        [Serializable]
        class ServerListPage
        {
            public int total;
            public ServerBrowserEntry[] servers;
        }

        /// <summary>
        /// Number of entries shown so far; it is the start offset of the next request, so after two
        /// full batches the next asks for start=40.
        /// </summary>
        int m_Loaded;
        /// <summary>Counts the refreshes, so an answer to an older list request is dropped.</summary>
        int m_ListRequest;
        /// <summary>Why the last connection ended; shown instead of the next list refresh.</summary>
        string m_ConnectionMessage;

        static ConnectionManager Connection => ApplicationEntryPoint.Singleton.ConnectionManager;

        void Awake()
        {
            AddListener<RefreshServerListEvent>(OnRefreshServerList);
            AddListener<LoadMoreServersEvent>(OnLoadMoreServers);
            AddListener<ConnectToServerEvent>(OnConnectToServer);
            AddListener<CancelConnectionEvent>(OnCancelConnection);
            // Connection events come from the connection manager's own EventManager, so they need
            // their own listener and removal beside the controller's.
            Connection.EventManager.AddListener<ConnectionEvent>(OnConnectionEvent);
        }

        void OnDestroy()
        {
            RemoveListeners();
        }

        internal override void RemoveListeners()
        {
            RemoveListener<RefreshServerListEvent>(OnRefreshServerList);
            RemoveListener<LoadMoreServersEvent>(OnLoadMoreServers);
            RemoveListener<ConnectToServerEvent>(OnConnectToServer);
            RemoveListener<CancelConnectionEvent>(OnCancelConnection);
            // Connection reads through the singleton, so the listener is removed only while the
            // singleton still exists.
            if (ApplicationEntryPoint.Singleton != null)
                Connection.EventManager.RemoveListener<ConnectionEvent>(OnConnectionEvent);
        }

        void OnRefreshServerList(RefreshServerListEvent evt)
        {
            JoinServerView view = App.View.JoinServerView;
            // Bumped even when a stored message is shown, so a batch still in flight for the old
            // list is discarded.
            m_ListRequest++;
            if (m_ConnectionMessage != null)
            {
                view.ShowError(m_ConnectionMessage);
                m_ConnectionMessage = null;
                return;
            }

            view.ShowLoading();
            m_Loaded = 0;
            // Only a refresh passes a callback, so only the first batch after it begins the list
            // with the total; load-more passes null.
            RequestBatch(page => view.BeginServerList(page.total));
        }

        void OnLoadMoreServers(LoadMoreServersEvent evt) => RequestBatch(null);

        /// <summary>Asks the master for the next batch and appends it; the first batch begins the list.</summary>
        void RequestBatch(Action<ServerListPage> onFirstPage)
        {
            JoinServerView view = App.View.JoinServerView;
            string master = ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration?.sv_master;
            if (string.IsNullOrEmpty(master))
            {
                view.ShowError("No master server is configured.");
                return;
            }

            // Captured now and compared when the answer arrives; a refresh in between makes the
            // two differ.
            int listRequest = m_ListRequest;
            UnityWebRequest request = UnityWebRequest.Get($"http://{master}/servers?start={m_Loaded}&count={k_BatchSize}");
            request.SendWebRequest().completed += _ =>
            {
                ServerListPage page = null;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        page = JsonUtility.FromJson<ServerListPage>(request.downloadHandler.text);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                // Disposed before the staleness check, so every path releases the request.
                request.Dispose();
                if (!view.isActiveAndEnabled || listRequest != m_ListRequest)
                    return;
                if (page == null)
                {
                    view.ShowError("The master server cannot be reached.");
                    return;
                }

                // A missing servers array counts as an empty batch, leaving m_Loaded unchanged.
                ServerBrowserEntry[] batch = page.servers ?? Array.Empty<ServerBrowserEntry>();
                onFirstPage?.Invoke(page);
                m_Loaded += batch.Length;
                // The last argument says whether more can be loaded: with total 45, batches of 20,
                // 20 and 5 bring m_Loaded to 45 and it turns false; an empty batch also ends
                // paging. A total of 0 appends nothing after the list began.
                if (page.total > 0)
                    view.AppendServerBatch(batch, m_Loaded, page.total, batch.Length > 0 && m_Loaded < page.total);
            };
        }

        void OnConnectToServer(ConnectToServerEvent evt)
        {
            ClientConnectingModel connecting = App.Model.ClientConnecting;
            connecting.InitializeTimer();
            connecting.SetServerAddress($"{evt.ipAddress}:{evt.port}");
            connecting.SetServerName(evt.serverName);
            connecting.SetServerDescription(evt.serverDescription);
            App.View.ShowScreen(App.View.ClientConnectingView);

            ClientSettings settings = ServiceLocator.Get<ClientSettings>();
            if (settings != null)
            {
                settings.SetLastServer(evt.ipAddress, evt.port);
                settings.SavePending();
            }

            PlayerDataModel profile = App.Model.PlayerData;
            // The name and skin come from PlayerDataModel, which takes over the saved profile.
            Connection.StartClient(evt.ipAddress, evt.port, profile.PlayerName, profile.CurrentSelectedSkinName, evt.serverName, evt.serverDescription);
        }

        void OnCancelConnection(CancelConnectionEvent evt) => Connection.RequestShutdown();

        void OnConnectionEvent(ConnectionEvent evt)
        {
            if (evt.status == ConnectStatus.Success)
            {
                Debug.Log($"[ServerBrowserController] Verbunden mit {evt.serverAddress}.");
                Broadcast(new MatchEnteredEvent());
                return;
            }

            // The message is only stored here; OnRefreshServerList shows it the next time the list
            // is refreshed.
            m_ConnectionMessage = Describe(evt.status);
            Debug.LogWarning($"[ServerBrowserController] Verbindung beendet: {evt.status}");
            App.View.ShowScreen(App.View.MainMenuView);
        }

        static string Describe(ConnectStatus status)
        {
            switch (status)
            {
                case ConnectStatus.ServerFull:
                    return "The server is full.";
                case ConnectStatus.IncompatibleVersions:
                    return "The server runs another version of the game.";
                case ConnectStatus.ServerEndedSession:
                    return "The server ended the session.";
                case ConnectStatus.UserRequestedDisconnect:
                    return "You left the server.";
                case ConnectStatus.UserCancelledConnectionAttempt:
                    return "Connection cancelled.";
                case ConnectStatus.StartClientFailed:
                    return "The connection could not be started.";
                // Covers every status not named above.
                default:
                    return "The connection to the server was lost.";
            }
        }
    }
}
