/*
 * Two-step team state: TEAM_BEGIN at 0, then TEAM_ACTIVE at 1.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum PlayerTeamStateState
    {
        TEAM_BEGIN,
        TEAM_ACTIVE
    }
}
