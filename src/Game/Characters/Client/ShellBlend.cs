/*
 * Ways a shell layer can blend: additive, additive through walls, or alpha.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    internal enum ShellBlend
    {
        Additive,
        AdditiveThroughWalls,
        Alpha
    }
}
