/*
 * Byte bit flags for a world entity state; all eight bits are assigned, so another flag would need
 * a wider underlying type.
 */
using System;

namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    [Flags]
    public enum WorldEntityStateFlags : byte
    {
        None = 0,
        Solid = 1 << 0,
        NoDraw = 1 << 1,
        ItemPlaceholder = 1 << 2,
        LoopSound = 1 << 3,
        HasPos = 1 << 4,
        HasApos = 1 << 5,
        HasOrigin2 = 1 << 6,
        HasModelIndex = 1 << 7,
    }
}
