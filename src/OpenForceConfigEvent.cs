namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Opens the force configuration with the server's rules as the game menu knows them.
    /// </summary>
    internal class OpenForceConfigEvent : AppEvent
    {
        public bool isTeamGame;
        public int maxForceRank;
        public bool isFreeSaber;
        public int forceTeam;
    }
}
