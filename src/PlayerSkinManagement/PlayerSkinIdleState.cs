/*
 * Starting state in which no skin is applied. A skin change request moves the manager into its
 * shared loading state.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Zustand: Kein Skin angewendet
    ///
    /// Übergänge:
    /// - Zu PlayerSkinLoadingState bei Skin-Wechsel-Anfrage
    /// </summary>
    internal class PlayerSkinIdleState : PlayerSkinState, IPlayerSkinChangeHandler
    {
        public override void Enter()
        {
            Debug.Log("[PlayerSkinManager] Entered Idle state");
        }

        public override void Exit() { }

        /// <summary>
        /// Each request switches to the loading state, whatever skin name is passed.
        /// </summary>
        public void OnSkinChangeRequested(string skinName)
        {
            Debug.Log($"[PlayerSkinManager] Skin change requested: {skinName}");
            // The skin name is set on the manager's single loading instance before ChangeState
            // switches to it.
            Manager.m_Loading.Configure(skinName);
            Manager.ChangeState(Manager.m_Loading);
        }
    }
}
