/*
 * Internal selector among identity, vertex, one-minus-vertex, wave and constant color sources.
 */
namespace Synotia.JediArena.Runtime.Game.Effects
{
    internal enum FxColorGen
    {
        Identity,
        Vertex,
        OneMinusVertex,
        Wave,
        Const,
    }
}
