/*
 * Turns the account screens' events into calls on one AuthenticationManager and into screen
 * changes on the metagame view. Awake creates the manager and subscribes six handlers, and
 * OnDestroy removes the same six. Login and registration first ask their view to validate its
 * input, then mark the view busy, and clear the busy state in the service's callback. A successful
 * login and an offline start both end in EnterMainMenu, which records in the settings whether the
 * session is offline. Logout reads that flag to decide whether to contact the service at all.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.AuthenticationManagement;
using Synotia.JediArena.Runtime.SettingsManagement;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The account screens: login and registration against the sign-in service, playing offline,
    /// and signing out. A successful login or an offline start fills the player's profile and
    /// opens the main menu.
    /// </summary>
    internal class AccountController : Controller<MetagameApplication>
    {
        AuthenticationManager m_Authentication;

        void Awake()
        {
            m_Authentication = new AuthenticationManager();
            // Every handler added here has a matching removal in RemoveListeners; adding one
            // without the other leaves a handler subscribed after the controller is destroyed.
            AddListener<PlayerLoginEvent>(OnLogin);
            AddListener<PlayerRegisterEvent>(OnRegister);
            AddListener<ChangeToRegisterEvent>(OnChangeToRegister);
            AddListener<ChangeToLoginEvent>(OnChangeToLogin);
            AddListener<PlayOfflineEvent>(OnPlayOffline);
            AddListener<LogoutEvent>(OnLogout);
        }

        void OnDestroy()
        {
            RemoveListeners();
        }

        internal override void RemoveListeners()
        {
            RemoveListener<PlayerLoginEvent>(OnLogin);
            RemoveListener<PlayerRegisterEvent>(OnRegister);
            RemoveListener<ChangeToRegisterEvent>(OnChangeToRegister);
            RemoveListener<ChangeToLoginEvent>(OnChangeToLogin);
            RemoveListener<PlayOfflineEvent>(OnPlayOffline);
            RemoveListener<LogoutEvent>(OnLogout);
        }

        void OnLogin(PlayerLoginEvent evt)
        {
            LoginView view = App.View.LoginView;
            if (!view.ValidateLoginData())
                return;

            view.SetLoginInProgress(true);
            m_Authentication.Login(new AuthenticationPayload { username = evt.username, password = evt.password }, (status, response) =>
            {
                view.SetLoginInProgress(false);
                bool success = status == AuthenticationStatus.Success;
                view.SetStatusMessage(response.message, !success);
                // The account name from the service is used first; if the service sent none, the
                // name typed into the login form is used instead, e.g. an empty response.username
                // gives evt.username.
                if (success)
                    EnterMainMenu(string.IsNullOrEmpty(response.username) ? evt.username : response.username, response.selectedSkinName, false);
            });
        }

        void OnRegister(PlayerRegisterEvent evt)
        {
            RegisterView view = App.View.RegisterView;
            if (!view.ValidateRegistrationData())
                return;

            view.SetRegisterInProgress(true);
            var payload = new AuthenticationPayload { username = evt.username, password = evt.password, email = evt.email };
            m_Authentication.Register(payload, (status, response) =>
            {
                bool success = status == AuthenticationStatus.Success;
                // The success flag goes to the view together with the end of the busy state; on
                // failure the register screen stays up and shows the error.
                view.SetRegisterInProgress(false, success);
                if (!success)
                {
                    view.SetStatusMessage(response.message, true);
                    return;
                }

                // The new account signs in from the login screen, which tells the outcome.
                App.View.ShowScreen(App.View.LoginView);
                // Registration does not sign the player in: the service's message moves to the
                // login screen, where the player then logs in.
                App.View.LoginView.SetStatusMessage(response.message);
            });
        }

        void OnChangeToRegister(ChangeToRegisterEvent evt) => App.View.ShowScreen(App.View.RegisterView);

        void OnChangeToLogin(ChangeToLoginEvent evt) => App.View.ShowScreen(App.View.LoginView);

        /// <summary>
        /// Offline play has no account, so the account name is empty, there is no account skin, and
        /// the offline flag is set.
        /// </summary>
        void OnPlayOffline(PlayOfflineEvent evt) => EnterMainMenu(string.Empty, null, true);

        /// <summary>The sign-out screen shows while the service ends the session.</summary>
        void OnLogout(LogoutEvent evt)
        {
            ClientSettings settings = ServiceLocator.Get<ClientSettings>();
            // An offline session never reached the service, so the flag is cleared and the login
            // screen returns without a request; null settings fall through to a logout at the
            // service.
            if (settings != null && settings.IsOfflineSession)
            {
                settings.IsOfflineSession = false;
                App.View.ShowScreen(App.View.LoginView);
                return;
            }

            App.View.ShowScreen(App.View.LogoutView);
            m_Authentication.Logout((status, response) =>
            {
                App.View.ShowScreen(App.View.LoginView);
                // The message shows as an error unless the status is UserRequestedLogout, which
                // AuthenticationManager.Logout reports for a successful call.
                App.View.LoginView.SetStatusMessage(response.message, status != AuthenticationStatus.UserRequestedLogout);
            });
        }

        /// <summary>
        /// The profile takes the player name and skin stored in the settings; the account name is
        /// empty offline, which the main menu shows as its offline footer.
        /// </summary>
        void EnterMainMenu(string accountName, string accountSkinName, bool isOffline)
        {
            ClientSettings settings = ServiceLocator.Get<ClientSettings>();
            PlayerDataModel profile = App.Model.PlayerData;
            // Without the settings service the profile keeps its previous name and skin, and the
            // offline flag is not recorded.
            if (settings != null)
            {
                settings.IsOfflineSession = isOffline;
                profile.PlayerName = settings.PlayerName;
                // A stored skin wins over the account's: with no stored skin and an account skin A
                // the profile gets A; offline the account skin is null, so an empty stored skin
                // leaves the profile's skin null.
                profile.CurrentSelectedSkinName = string.IsNullOrEmpty(settings.PlayerSkin) ? accountSkinName : settings.PlayerSkin;
            }

            MainMenuView mainMenu = App.View.MainMenuView;
            App.View.ShowScreen(mainMenu);
            mainMenu.SetPlayer(profile.PlayerName, accountName);
        }
    }
}
