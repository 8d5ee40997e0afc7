namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Parent of the menu screens: each direct child is one screen view, which
    /// MetagameController switches off when a match is entered. The screens are looked up below
    /// it, inactive ones included.
    /// </summary>
    public class MetagameView : View<MetagameApplication>
    {
        LoginView m_LoginView;
        RegisterView m_RegisterView;
        LogoutView m_LogoutView;
        MainMenuView m_MainMenuView;
        JoinServerView m_JoinServerView;
        LoadoutView m_LoadoutView;
        ClientConnectingView m_ClientConnectingView;

        internal LoginView LoginView => m_LoginView = Find(m_LoginView);
        internal RegisterView RegisterView => m_RegisterView = Find(m_RegisterView);
        internal LogoutView LogoutView => m_LogoutView = Find(m_LogoutView);
        internal MainMenuView MainMenuView => m_MainMenuView = Find(m_MainMenuView);
        internal JoinServerView JoinServerView => m_JoinServerView = Find(m_JoinServerView);
        internal LoadoutView LoadoutView => m_LoadoutView = Find(m_LoadoutView);
        internal ClientConnectingView ClientConnectingView => m_ClientConnectingView = Find(m_ClientConnectingView);

        /// <summary>Shows one screen and switches the other direct children off.</summary>
        internal void ShowScreen(View screen)
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                UnityEngine.GameObject child = transform.GetChild(i).gameObject;
                child.SetActive(child == screen.gameObject);
            }
        }
    }
}
