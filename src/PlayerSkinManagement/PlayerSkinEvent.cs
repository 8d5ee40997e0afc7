namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Statusereignis des PlayerSkinManagers.
    /// </summary>
    public class PlayerSkinEvent : AppEvent
    {
        /// <summary>
        /// Neuer Status des PlayerSkinManagers.
        /// </summary>
        public PlayerSkinStatus status;
    }
}
