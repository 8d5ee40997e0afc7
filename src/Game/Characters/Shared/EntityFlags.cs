/*
 * Entity state bits. Every constant is a single bit from 0x1 up to 0x04000000, so flags are set
 * with OR, cleared with AND NOT and tested with AND.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class EntityFlags
    {
        /// <summary>
        /// A dead check works out to (flags &amp; 1) != 0.
        /// </summary>
        public const int EF_DEAD = 0x00000001;
        public const int EF_BOUNCE_SHRAPNEL = 0x00000002;
        public const int EF_TELEPORT_BIT = 0x00000004;
        public const int EF_AWARD_EXCELLENT = 0x00000008;
        /// <summary>
        /// EF_PLAYER_EVENT and EF_BOUNCE share 0x10, so a bit test cannot tell which one was set.
        /// </summary>
        public const int EF_PLAYER_EVENT = 0x00000010;
        public const int EF_BOUNCE = 0x00000010;
        public const int EF_BOUNCE_HALF = 0x00000020;
        public const int EF_AWARD_GAUNTLET = 0x00000040;
        public const int EF_NODRAW = 0x00000080;
        /// <summary>
        /// EF_FIRING | EF_ALT_FIRING gives 0x300, which marks both fire modes at once.
        /// </summary>
        public const int EF_FIRING = 0x00000100;
        public const int EF_ALT_FIRING = 0x00000200;
        public const int EF_MOVER_STOP = 0x00000400;
        public const int EF_AWARD_CAP = 0x00000800;
        public const int EF_TALK = 0x00001000;
        public const int EF_CONNECTION = 0x00002000;
        public const int EF_VOTED = 0x00004000;
        public const int EF_AWARD_IMPRESSIVE = 0x00008000;
        public const int EF_AWARD_DEFEND = 0x00010000;
        public const int EF_AWARD_ASSIST = 0x00020000;
        public const int EF_AWARD_DENIED = 0x00040000;
        public const int EF_TEAMVOTED = 0x00080000;
        public const int EF_SEEKERDRONE = 0x00100000;
        public const int EF_MISSILE_STICK = 0x00200000;
        public const int EF_ITEMPLACEHOLDER = 0x00400000;
        public const int EF_SOUNDTRACKER = 0x00800000;
        public const int EF_DROPPEDWEAPON = 0x01000000;
        public const int EF_DISINTEGRATION = 0x02000000;
        public const int EF_INVULNERABLE = 0x04000000;
    }
}
