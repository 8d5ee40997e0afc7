/*
 * Compile-time integer constants shared by character code: text and name limits, force power
 * levels and sides, client and entity counts, sizes for per-player value sets, movement and
 * bounding-box values, saber and force timings and ranges, and vote and body-queue limits. Several
 * are built from others, so changing a base value such as MAX_GENTITIES or DEFAULT_MAXS_2 also
 * moves the values derived from it. Being const, each value is fixed when the code that reads it
 * is compiled.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class Jk2Constants
    {
        public const int MAX_SAY_TEXT = 150;

        public const int FORCE_LEVEL_0 = 0;
        public const int FORCE_LEVEL_1 = 1;
        public const int FORCE_LEVEL_2 = 2;
        public const int FORCE_LEVEL_3 = 3;
        /// <summary>
        /// Counts the four levels FORCE_LEVEL_0 to FORCE_LEVEL_3 above, so a per-level table needs
        /// this many slots.
        /// </summary>
        public const int NUM_FORCE_POWER_LEVELS = 4;

        public const int MAX_CLIENTS = 32;
        public const int MAX_GENTITIES = 1024;
        /// <summary>
        /// With 1024 entities this is 1023, the last index; ENTITYNUM_WORLD takes 1022, and
        /// ENTITYNUM_MAX_NORMAL shares that same 1022 value.
        /// </summary>
        public const int ENTITYNUM_NONE = MAX_GENTITIES - 1;
        public const int ENTITYNUM_WORLD = MAX_GENTITIES - 2;
        public const int ENTITYNUM_MAX_NORMAL = MAX_GENTITIES - 2;

        public const int TRACK_CHANNEL_MAX = 6;
        /// <summary>
        /// Each of these is 16; the highest real member of StatIndex (8), PersistantIndex (14),
        /// Powerup (15) and Jk2Weapon (15) stays below 16.
        /// </summary>
        public const int MAX_STATS = 16;
        public const int MAX_PERSISTANT = 16;
        public const int MAX_POWERUPS = 16;
        public const int MAX_WEAPONS = 16;
        public const int MAX_PS_EVENTS = 2;

        /// <summary>
        /// The two sides are distinct bits, 1 and 2, so they can be combined with | and tested with
        /// &amp;.
        /// </summary>
        public const int FORCE_LIGHTSIDE = 0x01;
        public const int FORCE_DARKSIDE = 0x02;
        public const int MAX_FORCE_RANK = 7;

        public const int FALL_FADE_TIME = 3000;
        public const int MOVE_RUN = 120;
        public const int DEFAULT_GRAVITY = 800;
        public const int GIB_HEALTH = -40;
        public const int JUMP_VELOCITY = 225;

        public const int RANK_TIED_FLAG = 0x4000;
        public const int SCORE_NOT_PRESENT = -9999;
        public const int VOTE_TIME = 30000;

        public const int DEFAULT_MINS_2 = -24;

        public const int DEFAULT_MAXS_2 = 40;

        public const int CROUCH_MAXS_2 = 16;

        public const int STANDARD_VIEWHEIGHT_OFFSET = -4;
        public const int MINS_Z = -24;
        public const int DEFAULT_VIEWHEIGHT = DEFAULT_MAXS_2 + STANDARD_VIEWHEIGHT_OFFSET;
        public const int CROUCH_VIEWHEIGHT = CROUCH_MAXS_2 + STANDARD_VIEWHEIGHT_OFFSET;
        public const int DEAD_VIEWHEIGHT = -16;

        public const int ANIM_TOGGLEBIT = 2048;
        public const int SABER_BLOCK_DUR = 150;
        public const int SABER_ANIM_GROUP_SIZE = 77;
        public const int FORCE_POWER_MAX = 100;
        
        public const int MAX_GRIP_DISTANCE = 256;
        public const int MAX_TRICK_DISTANCE = 512;
        public const int FORCE_JUMP_CHARGE_TIME = 6400;
        public const int FORCE_LIGHTNING_RADIUS = 300;

        public const int BODY_QUEUE_SIZE = 8;
        public const int INTERMISSION_DELAY_TIME = 1000;
        public const int MAX_NETNAME = 36;
        public const int MAX_VOTE_COUNT = 3;

        public const int AFLAG_IDLE = 0;
        public const int AFLAG_ACTIVE = 1;
        public const int AFLAG_WAIT = 10;
        public const int AFLAG_FINISH = 2;
    }
}
