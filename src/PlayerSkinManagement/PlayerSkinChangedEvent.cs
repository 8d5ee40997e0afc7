namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Event für erfolgreichen Skin-Wechsel
    /// </summary>
    public class PlayerSkinChangedEvent : AppEvent
    {
        /// <summary>
        /// Name des gewechselten Skins.
        /// </summary>
        public string skinName;
    }
}
