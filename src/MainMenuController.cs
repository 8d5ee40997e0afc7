using Synotia.JediArena.Runtime.SettingsManagement;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The main menu's sections: servers shows the server browser, player the loadout, force the
    /// force configuration and options the options screen. Closing the force or options screen
    /// returns to the servers section.
    /// </summary>
    internal class MainMenuController : Controller<MetagameApplication>
    {
        MainMenuSection m_Section;

        void Awake()
        {
            AddListener<SelectMainMenuSectionEvent>(OnSelectSection);
            AddListener<OptionsClosedEvent>(OnOptionsClosed);
            AddListener<ForceConfigClosedEvent>(OnForceConfigClosed);
        }

        void OnDestroy()
        {
            RemoveListeners();
        }

        internal override void RemoveListeners()
        {
            RemoveListener<SelectMainMenuSectionEvent>(OnSelectSection);
            RemoveListener<OptionsClosedEvent>(OnOptionsClosed);
            RemoveListener<ForceConfigClosedEvent>(OnForceConfigClosed);
        }

        void OnSelectSection(SelectMainMenuSectionEvent evt) => ShowSection(evt.section);

        void OnOptionsClosed(OptionsClosedEvent evt)
        {
            if (m_Section == MainMenuSection.Options)
                ShowSection(MainMenuSection.Servers);
        }

        void OnForceConfigClosed(ForceConfigClosedEvent evt)
        {
            if (m_Section == MainMenuSection.Force)
                ShowSection(MainMenuSection.Servers);
        }

        /// <summary>
        /// The force and options screens open and close through their own controllers; without a
        /// server, the force screen takes the rules of an empty OpenForceConfigEvent.
        /// </summary>
        void ShowSection(MainMenuSection section)
        {
            MainMenuSection previous = m_Section;
            m_Section = section;
            App.View.MainMenuView.SelectSection(section);
            if (previous == MainMenuSection.Options && section != previous)
                Broadcast(new CloseOptionsEvent());
            if (previous == MainMenuSection.Force && section != previous)
                Broadcast(new CloseForceConfigEvent());

            App.View.JoinServerView.gameObject.SetActive(section == MainMenuSection.Servers);
            App.View.LoadoutView.gameObject.SetActive(section == MainMenuSection.Player);
            if (section == MainMenuSection.Options)
                Broadcast(new OpenOptionsEvent());
            else if (section == MainMenuSection.Force)
                Broadcast(new OpenForceConfigEvent());
        }
    }
}
