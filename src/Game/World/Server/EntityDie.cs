/*
 * Death behaviours an entity can name; None is 0, so an unset field of this type reads as None.
 */
namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public enum EntityDie
    {
        None,
        BreakableBrushDie,
        GlassDie,
        func_usable_die,
        ShieldDie,
        turret_die,
    }
}
