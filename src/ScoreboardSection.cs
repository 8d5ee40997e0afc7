/*
 * Scoreboard groups: the red team, the blue team, free players and spectators.
 */
namespace Synotia.JediArena.Runtime
{
    internal enum ScoreboardSection
    {
        Red,
        Blue,
        Free,
        Spectators,
    }
}
