using UnityEngine;

namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Zustand: Fehler beim Laden oder Anwenden des Skins
    ///
    /// Übergänge:
    /// - Zu PlayerSkinLoadingState nach Retry-Anfrage
    /// </summary>
    internal class PlayerSkinErrorState : PlayerSkinState, IPlayerSkinChangeHandler
    {
        public override void Enter()
        {
            Debug.LogWarning("[PlayerSkinManager] Entered Error state");
        }

        public override void Exit() { }

        /// <summary>
        /// Same sequence as the idle state: configure the loading state first, then switch to it.
        /// </summary>
        public void OnSkinChangeRequested(string skinName)
        {
            Debug.Log("[PlayerSkinManager] Retrying skin load after error");
            // A retry is just a fresh load of the requested skin name.
            Manager.m_Loading.Configure(skinName);
            Manager.ChangeState(Manager.m_Loading);
        }
    }
}
