/*
 * Public effect primitive types with None at 0; names shared with FxPrimitiveKind carry different
 * numbers, for example Particle is 2 there and 1 here, so a cast between the two does not keep the
 * name.
 */
namespace Synotia.JediArena.Runtime.Game.Effects
{
    public enum FxPrimitiveType
    {
        None,
        Particle,
        Line,
        Tail,
        Cylinder,
        Emitter,
        Sound,
        Decal,
        OrientedParticle,
        Electricity,
        FxRunner,
        Light,
        CameraShake,
        ScreenFlash,
    }
}
