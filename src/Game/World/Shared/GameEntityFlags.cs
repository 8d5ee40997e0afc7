/*
 * Entity flag bits as hex int constants, each a single distinct bit, so they combine with | and
 * are tested with &. The bits below 0x10 and the bits 0x40 to 0x200 are not assigned here.
 */
namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    public static class GameEntityFlags
    {
        public const int FL_GODMODE = 0x00000010;
        public const int FL_NOTARGET = 0x00000020;
        public const int FL_TEAMSLAVE = 0x00000400;
        public const int FL_NO_KNOCKBACK = 0x00000800;
        public const int FL_DROPPED_ITEM = 0x00001000;
        public const int FL_NO_BOTS = 0x00002000;
        public const int FL_NO_HUMANS = 0x00004000;
        public const int FL_FORCE_GESTURE = 0x00008000;
    }
}
