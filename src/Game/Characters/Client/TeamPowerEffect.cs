/*
 * Team power effect kinds shown on characters: regenerate, heal, or drained.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    internal enum TeamPowerEffect
    {
        Regenerate,
        Heal,
        Drained
    }
}
