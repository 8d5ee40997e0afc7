/*
 * Stat slot indexes from STAT_HEALTH at 0 to STAT_MAX_HEALTH at 8; all nine values stay below
 * Jk2Constants.MAX_STATS, which is 16.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum StatIndex
    {
        STAT_HEALTH,
        STAT_HOLDABLE_ITEM,
        STAT_HOLDABLE_ITEMS,
        STAT_PERSISTANT_POWERUP,
        STAT_WEAPONS,
        STAT_ARMOR,
        STAT_DEAD_YAW,
        STAT_CLIENTS_READY,
        STAT_MAX_HEALTH
    }
}
