/*
 * Team-wide sound cues numbered 0 to 10, going red then blue in turn before GTS_TEAMS_ARE_TIED.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum GlobalTeamSound
    {
        GTS_RED_CAPTURE,
        GTS_BLUE_CAPTURE,
        GTS_RED_RETURN,
        GTS_BLUE_RETURN,
        GTS_RED_TAKEN,
        GTS_BLUE_TAKEN,
        GTS_REDTEAM_SCORED,
        GTS_BLUETEAM_SCORED,
        GTS_REDTEAM_TOOK_LEAD,
        GTS_BLUETEAM_TOOK_LEAD,
        GTS_TEAMS_ARE_TIED
    }
}
