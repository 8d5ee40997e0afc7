/*
 * Internal kind tags for effect primitives, from Free at 0 to Poly at 10, eleven in all.
 */
namespace Synotia.JediArena.Runtime.Game.Effects
{
    internal enum FxPrimitiveKind
    {
        Free,
        Cloud,
        Particle,
        OrientedParticle,
        Line,
        Electricity,
        Tail,
        Cylinder,
        Emitter,
        Light,
        Poly,
    }
}
