namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Zustand: Skin wird geladen
    ///
    /// Übergänge:
    /// - Zu PlayerSkinAppliedState, sobald der Skin auf dem Modell liegt
    /// - Zu PlayerSkinErrorState bei einem Fehler
    /// </summary>
    internal class PlayerSkinLoadingState : PlayerSkinState
    {
        /// <summary>
        /// The last requested name; it stays after the load, so next and previous step on from it.
        /// </summary>
        public string SkinName { get; private set; }

        public void Configure(string skinName)
        {
            SkinName = skinName;
        }

        /// <summary>
        /// The load runs at once; its result comes back through OnSkinLoadSuccess or
        /// OnSkinLoadFailure.
        /// </summary>
        public override void Enter()
        {
            Manager.LoadSkin(SkinName);
        }

        public override void Exit() { }

        public override void OnSkinLoadSuccess()
        {
            Manager.ChangeState(Manager.m_Applied);
        }

        public override void OnSkinLoadFailure(string error, PlayerSkinStatus status)
        {
            Manager.EventManager.Broadcast(new PlayerSkinErrorEvent { error = error, status = status });
            Manager.ChangeState(Manager.m_Error);
        }
    }
}
