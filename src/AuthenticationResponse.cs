/*
 * Serializable reply to login or registration, carrying a message, player id, username, token and
 * selected skin name.
 */
using System;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Login/register response model.
    /// </summary>
    [Serializable]
    public class AuthenticationResponse
    {
        public string message;
        public string playerId;
        public string username;
        public string token;
        public string selectedSkinName;
    }
}
