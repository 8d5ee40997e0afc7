/*
 * Drives a main menu made of four section buttons, logout and quit buttons, and a player/account
 * footer, turning clicks and Escape into events broadcast to MetagameApplication. OnEnable looks
 * up the elements, registers handlers only when all of them were found, and then replays the
 * stored section and player data; OnDisable removes the same handlers. SelectSection and SetPlayer
 * store their arguments even while the view is unbound, so values set before it is enabled appear
 * once it binds. Clicking a section only requests the change, and the highlight moves only when
 * SelectSection is called.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Synotia.JediArena.Runtime.Core;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The first page of the metagame flow: a section list and a profile footer.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    internal class MainMenuView : View<MetagameApplication>
    {
        const string k_ServersButtonName = "servers-button";
        const string k_PlayerButtonName = "player-button";
        const string k_ForceButtonName = "force-button";
        const string k_OptionsButtonName = "options-button";
        const string k_LogoutButtonName = "logout-button";
        const string k_QuitButtonName = "quit-button";
        const string k_PlayerLabelName = "player-label";
        const string k_AccountLabelName = "account-label";
        const string k_SelectedClass = "ja-button--selected";
        const string k_PlayerFormat = "PLAYER  {0}";
        const string k_AccountFormat = "ACCOUNT  {0}";
        const string k_OfflineText = "OFFLINE - not signed in";
        /// <summary>
        /// Sets the size of m_SectionButtons and the bound of SelectSection's loop. Each of the
        /// four MainMenuSection values used as an index must cast to a distinct integer below this
        /// count.
        /// </summary>
        const int k_SectionCount = 4;

        /// <summary>
        /// Indexed by (int)MainMenuSection, so SelectSection can match each button to its section
        /// by position.
        /// </summary>
        readonly Button[] m_SectionButtons = new Button[k_SectionCount];

        UIDocument m_UIDocument;
        Button m_LogoutButton;
        Button m_QuitButton;
        Label m_PlayerLabel;
        Label m_AccountLabel;
        /// <summary>
        /// m_Section, m_PlayerName and m_AccountName outlive OnDisable and are reapplied in
        /// OnEnable. m_Section starts at the enum's default value.
        /// </summary>
        MainMenuSection m_Section;
        bool m_IsBound;
        string m_PlayerName = string.Empty;
        string m_AccountName = string.Empty;

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;

            m_SectionButtons[(int)MainMenuSection.Servers] = root.Require<Button>(k_ServersButtonName, nameof(MainMenuView));
            m_SectionButtons[(int)MainMenuSection.Player] = root.Require<Button>(k_PlayerButtonName, nameof(MainMenuView));
            m_SectionButtons[(int)MainMenuSection.Force] = root.Require<Button>(k_ForceButtonName, nameof(MainMenuView));
            m_SectionButtons[(int)MainMenuSection.Options] = root.Require<Button>(k_OptionsButtonName, nameof(MainMenuView));
            m_LogoutButton = root.Require<Button>(k_LogoutButtonName, nameof(MainMenuView));
            m_QuitButton = root.Require<Button>(k_QuitButtonName, nameof(MainMenuView));
            m_PlayerLabel = root.Require<Label>(k_PlayerLabelName, nameof(MainMenuView));
            m_AccountLabel = root.Require<Label>(k_AccountLabelName, nameof(MainMenuView));

            m_IsBound = UIQueryExtensions.AllFound(
                m_SectionButtons[(int)MainMenuSection.Servers],
                m_SectionButtons[(int)MainMenuSection.Player],
                m_SectionButtons[(int)MainMenuSection.Force],
                m_SectionButtons[(int)MainMenuSection.Options],
                m_LogoutButton, m_QuitButton, m_PlayerLabel, m_AccountLabel);
            // When any element is missing the view stays unbound: no handler is registered, and
            // SelectSection and SetPlayer only store their values.
            if (!m_IsBound)
                return;

            m_SectionButtons[(int)MainMenuSection.Servers].RegisterCallback<ClickEvent>(OnClickServers);
            m_SectionButtons[(int)MainMenuSection.Player].RegisterCallback<ClickEvent>(OnClickPlayer);
            m_SectionButtons[(int)MainMenuSection.Force].RegisterCallback<ClickEvent>(OnClickForce);
            m_SectionButtons[(int)MainMenuSection.Options].RegisterCallback<ClickEvent>(OnClickOptions);
            m_LogoutButton.RegisterCallback<ClickEvent>(OnClickLogout);
            m_QuitButton.RegisterCallback<ClickEvent>(OnClickQuit);
            // Registered without trickle-down, so it runs as the key event bubbles up from
            // whichever element under the root has focus.
            root.RegisterCallback<KeyDownEvent>(OnKeyDown);

            // Applies values that were stored while the view was disabled or unbound.
            SelectSection(m_Section);
            SetPlayer(m_PlayerName, m_AccountName);
        }

        void OnDisable()
        {
            if (!m_IsBound)
                return;

            m_IsBound = false;

            m_SectionButtons[(int)MainMenuSection.Servers].UnregisterCallback<ClickEvent>(OnClickServers);
            m_SectionButtons[(int)MainMenuSection.Player].UnregisterCallback<ClickEvent>(OnClickPlayer);
            m_SectionButtons[(int)MainMenuSection.Force].UnregisterCallback<ClickEvent>(OnClickForce);
            m_SectionButtons[(int)MainMenuSection.Options].UnregisterCallback<ClickEvent>(OnClickOptions);
            m_LogoutButton.UnregisterCallback<ClickEvent>(OnClickLogout);
            m_QuitButton.UnregisterCallback<ClickEvent>(OnClickQuit);
            // The root is reached through the document again here instead of through a cached
            // field.
            m_UIDocument.rootVisualElement?.UnregisterCallback<KeyDownEvent>(OnKeyDown);
        }

        /// <summary>
        /// Highlights the given section in the list without navigating anywhere.
        /// </summary>
        public void SelectSection(MainMenuSection section)
        {
            m_Section = section;
            if (!m_IsBound)
                return;

            // Example: with Force selected, only the button at index (int)MainMenuSection.Force
            // gets ja-button--selected, and the other three lose it.
            for (int i = 0; i < k_SectionCount; i++)
                m_SectionButtons[i].EnableInClassList(k_SelectedClass, i == (int)section);
        }

        public void SetPlayer(string playerName, string accountName)
        {
            // A null argument is stored as empty, so SetPlayer(null, null) shows "PLAYER  " with
            // the offline line.
            m_PlayerName = playerName ?? string.Empty;
            m_AccountName = accountName ?? string.Empty;
            if (!m_IsBound)
                return;

            m_PlayerLabel.text = string.Format(k_PlayerFormat, m_PlayerName);
            // An empty account name means not signed in: "abc" shows "ACCOUNT  abc", while ""
            // shows the offline text.
            m_AccountLabel.text = m_AccountName.Length > 0
                ? string.Format(k_AccountFormat, m_AccountName)
                : k_OfflineText;
        }

        /// <summary>A rename keeps the account line.</summary>
        public void SetPlayerName(string playerName) => SetPlayer(playerName, m_AccountName);

        void OnClickServers(ClickEvent evt) => RequestSection(MainMenuSection.Servers);
        void OnClickPlayer(ClickEvent evt) => RequestSection(MainMenuSection.Player);
        void OnClickForce(ClickEvent evt) => RequestSection(MainMenuSection.Force);
        void OnClickOptions(ClickEvent evt) => RequestSection(MainMenuSection.Options);

        /// <summary>
        /// Every section button plays the click sound, but an event is broadcast only for a section
        /// other than the current one. m_Section is left as it is here and changes only through
        /// SelectSection.
        /// </summary>
        void RequestSection(MainMenuSection section)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            if (section != m_Section)
                Broadcast(new SelectMainMenuSectionEvent { section = section });
        }

        /// <summary>
        /// Escape is the menu key here, as the player's is in a match: open options close on it.
        /// </summary>
        void OnKeyDown(KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Escape)
                Broadcast(new MenuToggleEvent());
        }

        /// <summary>
        /// The view changes no state here and only broadcasts LogoutEvent.
        /// </summary>
        void OnClickLogout(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new LogoutEvent());
        }

        void OnClickQuit(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            // As on the login form, Application.Quit does nothing inside the Unity Editor.
            Application.Quit();
        }
    }
}
