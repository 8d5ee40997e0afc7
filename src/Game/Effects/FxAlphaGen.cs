/*
 * Internal selector among identity, vertex, wave and constant alpha sources.
 */
namespace Synotia.JediArena.Runtime.Game.Effects
{
    internal enum FxAlphaGen
    {
        Identity,
        Vertex,
        Wave,
        Const,
    }
}
