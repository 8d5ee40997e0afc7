/*
 * Saber colors starting from SABER_RED at 0; NUM_SABER_COLORS is 6, the count of colors before it.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum SaberColor
    {
        SABER_RED = 0,
        SABER_ORANGE,
        SABER_YELLOW,
        SABER_GREEN,
        SABER_BLUE,
        SABER_PURPLE,
        NUM_SABER_COLORS,
    }
}
