using UnityEngine;

namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Zustand: Skin erfolgreich auf Modell angewendet
    ///
    /// Übergänge:
    /// - Zu PlayerSkinLoadingState bei neuer Anfrage
    /// </summary>
    internal class PlayerSkinAppliedState : PlayerSkinState, IPlayerSkinChangeHandler
    {
        /// <summary>
        /// Lets the manager react once the skin is on the model.
        /// </summary>
        public override void Enter()
        {
            Manager.OnSkinApplied();
        }

        public override void Exit() { }

        public void OnSkinChangeRequested(string skinName)
        {
            Debug.Log($"[PlayerSkinAppliedState] Changing to {skinName}");
            // The name is set before the switch, so it is in place when the loading state is
            // entered.
            Manager.m_Loading.Configure(skinName);
            Manager.ChangeState(Manager.m_Loading);
        }
    }
}
