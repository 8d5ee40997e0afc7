namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Event bei Skin-Loading-Fehlern
    /// </summary>
    public class PlayerSkinErrorEvent : AppEvent
    {
        /// <summary>
        /// Error text of the failed load.
        /// </summary>
        public string error;
        /// <summary>
        /// Manager status at the time of the failure.
        /// </summary>
        public PlayerSkinStatus status;
    }
}
