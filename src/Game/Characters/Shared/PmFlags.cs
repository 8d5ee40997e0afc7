/*
 * Player movement bit flags as int constants, each a distinct power of two from 1 to 16384, so
 * several fit in one field and are tested with &; the bit 128 is not assigned here.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class PmFlags
    {
        public const int PMF_DUCKED = 1;
        public const int PMF_JUMP_HELD = 2;
        public const int PMF_ROLLING = 4;
        public const int PMF_BACKWARDS_JUMP = 8;
        public const int PMF_BACKWARDS_RUN = 16;
        public const int PMF_TIME_LAND = 32;
        public const int PMF_TIME_KNOCKBACK = 64;
        public const int PMF_TIME_WATERJUMP = 256;
        public const int PMF_RESPAWNED = 512;
        public const int PMF_USE_ITEM_HELD = 1024;
        public const int PMF_UPDATE_ANIM = 2048;
        public const int PMF_FOLLOW = 4096;
        public const int PMF_SCOREBOARD = 8192;
        /// <summary>
        /// Set while the player may not select or use weapons.
        /// </summary>
        public const int PMF_NOWEAPON = 16384;
        
        /// <summary>
        /// Equals 32 + 64 + 256, the three PMF_TIME_* bits together, so a single mask covers land,
        /// knockback and waterjump timers; any new timer bit stays outside this mask unless this
        /// sum changes.
        /// </summary>
        public const int PMF_ALL_TIMES = 352;
    }
}
