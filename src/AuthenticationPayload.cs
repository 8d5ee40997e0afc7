/*
 * Serializable login and registration request: username, password and email held as public string
 * fields.
 */
using System;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Login/register request model.
    /// </summary>
    [Serializable]
    public class AuthenticationPayload
    {
        public string username;
        public string password;
        public string email;
    }
}
