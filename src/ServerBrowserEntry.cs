using System;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// One server of the master server's list, as the server browser shows it. Field names are
    /// the keys of the list's JSON.
    /// </summary>
    [Serializable]
    public class ServerBrowserEntry
    {
        public string ip;
        public int port;
        public string hostname;
        public string description;
        public string mapName;
        public string gametype;
        public bool hasPassword;
        public int currentPlayers;
        public int maxPlayers;
        public int ping;
    }
}
