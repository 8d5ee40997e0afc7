/*
 * Bit flags for a missile's state packed into one byte; each member is a distinct bit, so they
 * combine with |, and six of the eight bits are in use.
 */
using System;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    [Flags]
    public enum MissileStateFlags : byte
    {
        None = 0,
        AltFire = 1 << 0,
        Missile = 1 << 1,
        Firing = 1 << 2,
        Beam = 1 << 3,
        HasDirection = 1 << 4,
        LoopSound = 1 << 5,
    }
}
