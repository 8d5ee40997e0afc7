/*
 * Server entity flags as single-bit int constants, combined with | and tested with &. The assigned
 * bits run from 0x1 to 0x1000 with 0x2 and 0x4 unused, and SVF_GLASS_BRUSH sits much higher at
 * 0x08000000. SVF_SINGLECLIENT and SVF_NOTSINGLECLIENT are separate bits, so both can be set at
 * once.
 */
namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    public static class ServerFlags
    {
        public const int SVF_NOCLIENT = 0x00000001;
        public const int SVF_BOT = 0x00000008;
        public const int SVF_PLAYER_USABLE = 0x00000010;
        public const int SVF_BROADCAST = 0x00000020;
        public const int SVF_PORTAL = 0x00000040;
        public const int SVF_USE_CURRENT_ORIGIN = 0x00000080;
        public const int SVF_SINGLECLIENT = 0x00000100;
        public const int SVF_NOSERVERINFO = 0x00000200;
        public const int SVF_CAPSULE = 0x00000400;
        public const int SVF_NOTSINGLECLIENT = 0x00000800;
        public const int SVF_OWNERNOTSHARED = 0x00001000;
        public const int SVF_GLASS_BRUSH = 0x08000000;
    }
}
