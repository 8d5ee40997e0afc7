/*
 * Entity types from ET_GENERAL at 0 to ET_EVENTS at 16; members are positional, so inserting one
 * renumbers all that follow.
 */
namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    public enum EntityType
    {
        ET_GENERAL,
        ET_PLAYER,
        ET_ITEM,
        ET_MISSILE,
        ET_SPECIAL,
        ET_HOLOCRON,
        ET_MOVER,
        ET_BEAM,
        ET_PORTAL,
        ET_SPEAKER,
        ET_PUSH_TRIGGER,
        ET_TELEPORT_TRIGGER,
        ET_INVISIBLE,
        ET_GRAPPLE,
        ET_TEAM,
        ET_BODY,
        ET_EVENTS
    }
}
