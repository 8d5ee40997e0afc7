/*
 * Bit constants for what a point or trace can hit. CONTENTS_ values describe volumes, SURF_ values
 * describe surfaces, and MASK_ values combine contents into sets for traces. Each CONTENTS_ and
 * SURF_ constant is one bit, so tests use bitwise AND against a mask.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class ContentFlags
    {
        public const int CONTENTS_SOLID = 0x01;
        public const int CONTENTS_LAVA = 0x02;
        public const int CONTENTS_WATER = 0x04;
        public const int CONTENTS_FOG = 0x08;
        public const int CONTENTS_PLAYERCLIP = 0x10;
        public const int CONTENTS_MONSTERCLIP = 0x20;
        public const int CONTENTS_BOTCLIP = 0x40;
        public const int CONTENTS_SHOTCLIP = 0x80;
        public const int CONTENTS_BODY = 0x100;
        public const int CONTENTS_CORPSE = 0x200;
        public const int CONTENTS_TRIGGER = 0x400;
        public const int CONTENTS_NODROP = 0x800;
        public const int CONTENTS_TERRAIN = 0x1000;
        public const int CONTENTS_LADDER = 0x2000;
        public const int CONTENTS_ABSEIL = 0x4000;
        public const int CONTENTS_OPAQUE = 0x8000;
        public const int CONTENTS_OUTSIDE = 0x10000;
        public const int CONTENTS_SLIME = 0x20000;
        public const int CONTENTS_LIGHTSABER = 0x40000;
        public const int CONTENTS_TELEPORTER = 0x80000;
        public const int CONTENTS_ITEM = 0x100000;
        public const int CONTENTS_NOSHOT = 0x200000;
        public const int CONTENTS_DETAIL = 0x8000000;
        /// <summary>
        /// unchecked lets bit 31 go into an int, which gives the negative value int.MinValue.
        /// </summary>
        public const int CONTENTS_TRANSLUCENT = unchecked((int)0x80000000);

        /// <summary>
        /// SURF_ values reuse the bits of CONTENTS_ values; SURF_SKY and CONTENTS_LADDER are both
        /// 0x2000, for example. Surface flags and contents flags must therefore be kept in separate
        /// fields.
        /// </summary>
        public const int SURF_SKY = 0x2000;
        public const int SURF_SLICK = 0x4000;
        public const int SURF_METALSTEPS = 0x8000;
        public const int SURF_FORCEFIELD = 0x10000;
        public const int SURF_NODAMAGE = 0x40000;
        public const int SURF_NOIMPACT = 0x80000;
        public const int SURF_NOMARKS = 0x100000;
        public const int SURF_NODRAW = 0x200000;
        public const int SURF_NOSTEPS = 0x400000;
        public const int SURF_NODLIGHT = 0x800000;
        public const int SURF_NOMISCENTS = 0x1000000;

        /// <summary>
        /// MASK_ALL is -1, which has every bit set, so it matches any contents.
        /// </summary>
        public const int MASK_ALL = -1;
        public const int MASK_SOLID = CONTENTS_SOLID;
        /// <summary>
        /// MASK_PLAYERSOLID works out to 0x01 | 0x10 | 0x100 = 0x111; MASK_DEADSOLID leaves out
        /// CONTENTS_BODY to give 0x11.
        /// </summary>
        public const int MASK_PLAYERSOLID = CONTENTS_SOLID | CONTENTS_PLAYERCLIP | CONTENTS_BODY;
        public const int MASK_DEADSOLID = CONTENTS_SOLID | CONTENTS_PLAYERCLIP;
        /// <summary>
        /// MASK_WATER works out to 0x04 | 0x02 | 0x20000 = 0x20006.
        /// </summary>
        public const int MASK_WATER = CONTENTS_WATER | CONTENTS_LAVA | CONTENTS_SLIME;
        public const int MASK_OPAQUE = CONTENTS_SOLID | CONTENTS_SLIME | CONTENTS_LAVA;
        public const int MASK_SHOT = CONTENTS_SOLID | CONTENTS_BODY | CONTENTS_CORPSE;
    }
}
