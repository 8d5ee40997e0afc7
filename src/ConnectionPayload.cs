/*
 * Serializable connection request holding the application version, the player name and the skin
 * name.
 */
using System;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Connection request payload.
    /// </summary>
    [Serializable]
    public class ConnectionPayload
    {
        public string applicationVersion;
        public string playerName;
        public string skinName;
    }
}
