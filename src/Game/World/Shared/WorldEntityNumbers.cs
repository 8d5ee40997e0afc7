/*
 * Defines the world entity number range, 64 inclusive to 1022 exclusive; k_End also serves as the
 * unbound marker value in WorldEntityBodies.
 */
namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    /// <summary>
    /// Bereich der Welt-Entity-Nummern (JKA <c>g_local.h</c>).
    /// </summary>
    public static class WorldEntityNumbers
    {
        public const int k_First = 64;
        public const int k_End = 1022;

        public static bool IsWorldEntity(int entityNumber)
        {
            return entityNumber >= k_First && entityNumber < k_End;
        }
    }
}
