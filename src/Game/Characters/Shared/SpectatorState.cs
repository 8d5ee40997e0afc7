/*
 * Spectator modes numbered from SPECTATOR_NOT at 0 to SPECTATOR_SCOREBOARD at 3.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum SpectatorState
    {
        SPECTATOR_NOT,
        SPECTATOR_FREE,
        SPECTATOR_FOLLOW,
        SPECTATOR_SCOREBOARD
    }
}
