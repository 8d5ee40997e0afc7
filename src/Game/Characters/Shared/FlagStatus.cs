/*
 * State of a CTF flag; FLAG_ATBASE is 0, the default.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum FlagStatus
    {
        FLAG_ATBASE,
        FLAG_TAKEN,
        FLAG_TAKEN_RED,
        FLAG_TAKEN_BLUE,
        FLAG_DROPPED
    }
}
