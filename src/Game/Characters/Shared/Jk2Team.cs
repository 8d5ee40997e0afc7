/*
 * Team values from TEAM_FREE at 0; TEAM_NUM_TEAMS is 4, the count before it.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum Jk2Team
    {
        TEAM_FREE,
        TEAM_RED,
        TEAM_BLUE,
        TEAM_SPECTATOR,
        TEAM_NUM_TEAMS,
    }
}
