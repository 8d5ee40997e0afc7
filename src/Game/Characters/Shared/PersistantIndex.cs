/*
 * Index positions from PERS_SCORE at 0 to PERS_CAPTURES at 14; all fifteen values stay below
 * Jk2Constants.MAX_PERSISTANT, which is 16.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum PersistantIndex
    {
        PERS_SCORE,
        PERS_HITS,
        PERS_RANK,
        PERS_TEAM,
        PERS_SPAWN_COUNT,
        PERS_PLAYEREVENTS,
        PERS_ATTACKER,
        PERS_ATTACKEE_ARMOR,
        PERS_KILLED,
        PERS_IMPRESSIVE_COUNT,
        PERS_EXCELLENT_COUNT,
        PERS_DEFEND_COUNT,
        PERS_ASSIST_COUNT,
        PERS_GAUNTLET_FRAG_COUNT,
        PERS_CAPTURES,
    }
}
