namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The signed-in player's profile as the menus show it.
    /// </summary>
    public class PlayerDataModel : Model<MetagameApplication>
    {
        internal string PlayerName { get; set; }
        internal string CurrentSelectedSkinName { get; set; }
    }
}
