/*
 * Scope of a chat message, with SAY_ALL as the 0 default.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum SayMode
    {
        SAY_ALL,
        SAY_TEAM,
        SAY_TELL
    }
}
