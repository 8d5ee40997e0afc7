/*
 * Damage option bits passed as dflags. Each non-zero constant is one bit, so options combine with
 * OR, and no constant uses 0x20.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class DamageFlags
    {
        /// <summary>
        /// DAMAGE_NORMAL is 0 and means no options. ANDing with it always gives 0, so test for it
        /// by comparing dflags to 0.
        /// </summary>
        public const int DAMAGE_NORMAL = 0x00000000;
        public const int DAMAGE_RADIUS = 0x00000001;
        public const int DAMAGE_NO_ARMOR = 0x00000002;
        public const int DAMAGE_NO_KNOCKBACK = 0x00000004;
        public const int DAMAGE_NO_PROTECTION = 0x00000008;
        public const int DAMAGE_NO_TEAM_PROTECTION = 0x00000010;
        public const int DAMAGE_EXTRA_KNOCKBACK = 0x00000040;
        public const int DAMAGE_DEATH_KNOCKBACK = 0x00000080;
        public const int DAMAGE_IGNORE_TEAM = 0x00000100;
        public const int DAMAGE_NO_DAMAGE = 0x00000200;
        public const int DAMAGE_HALF_ABSORB = 0x00000400;
        public const int DAMAGE_HALF_ARMOR_REDUCTION = 0x00000800;
    }
}
