/*
 * Pain behaviours an entity can name; None is 0, so an unset field of this type reads as None.
 */
namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public enum EntityPain
    {
        None,
        BreakableBrushPain,
        GlassPain,
        func_usable_pain,
        ShieldPain,
    }
}
