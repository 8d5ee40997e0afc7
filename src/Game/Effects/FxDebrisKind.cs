/*
 * Debris kinds as negative values -1 to -4, the same numbers as WorldDebris.k_Rock through
 * k_Glass.
 */
namespace Synotia.JediArena.Runtime.Game.Effects
{
    public enum FxDebrisKind
    {
        Rock = -1,
        Chunks = -2,
        Wood = -3,
        Glass = -4,
    }
}
