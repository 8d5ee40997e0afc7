/*
 * Connection state of a client; CON_DISCONNECTED is 0, the default.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum ClientConnected
    {
        CON_DISCONNECTED,
        CON_CONNECTING,
        CON_CONNECTED
    }
}
