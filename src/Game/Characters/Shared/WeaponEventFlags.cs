/*
 * One-byte bit flags for a weapon event; the four members are distinct bits, so they combine with
 * |.
 */
using System;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    [Flags]
    public enum WeaponEventFlags : byte
    {
        None = 0,
        AltFire = 1 << 0,  
        FullCharge = 1 << 1,  
        HitClient = 1 << 2,  
        HasOrigin2 = 1 << 3,  
    }
}
