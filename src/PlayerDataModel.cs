using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.SettingsManagement;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The signed-in player's profile as the menus show it. The settings store it: a name or skin
    /// saved there (the loadout saves both) is taken over here.
    /// </summary>
    public class PlayerDataModel : Model<MetagameApplication>
    {
        ClientSettings m_Settings;

        internal string PlayerName { get; set; }
        internal string CurrentSelectedSkinName { get; set; }

        void OnEnable()
        {
            m_Settings = ServiceLocator.Get<ClientSettings>();
            if (m_Settings != null)
                m_Settings.OnProfileChanged += OnProfileChanged;
        }

        void OnDisable()
        {
            if (m_Settings != null)
                m_Settings.OnProfileChanged -= OnProfileChanged;
        }

        /// <summary>As at sign-in: an empty saved skin keeps the skin the profile has.</summary>
        void OnProfileChanged()
        {
            PlayerName = m_Settings.PlayerName;
            if (!string.IsNullOrEmpty(m_Settings.PlayerSkin))
                CurrentSelectedSkinName = m_Settings.PlayerSkin;
        }
    }
}
