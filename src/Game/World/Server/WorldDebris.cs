/*
 * Debris kind codes as ints: the negative values for rock, chunks, wood and glass equal those in
 * FxDebrisKind, and k_Model is positive 1.
 */
namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public static class WorldDebris
    {
        public const int k_Rock = -1;
        public const int k_Chunks = -2;
        public const int k_Wood = -3;
        public const int k_Glass = -4;
        public const int k_Model = 1;
    }
}
