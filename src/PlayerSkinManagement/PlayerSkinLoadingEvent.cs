namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Event für Skin-Loading-Start
    /// </summary>
    public class PlayerSkinLoadingEvent : AppEvent
    {
        /// <summary>
        /// Name des zu ladenden Skins.
        /// </summary>
        public string skinName;
    }
}
