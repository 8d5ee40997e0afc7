/*
 * Immutable set of saber match settings, fixed at construction. Each property returns its
 * constructor argument, and defaults apply to omitted arguments. No value is validated, so
 * negative knockback or gravity pass through unchanged.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class SaberRules
    {
        public bool SaberLocking { get; }
        public bool SaberInterpolate { get; }
        public bool FriendlySaber { get; }
        public int WeaponDisable { get; }
        public int DuelWeaponDisable { get; }
        public float Knockback { get; }
        public float Gravity { get; }
        public bool DebugLines { get; }

        /// <summary>
        /// Named arguments let a caller override single settings, for example new
        /// SaberRules(friendlySaber: true).
        /// </summary>
        public SaberRules(
            bool saberLocking = true,
            bool saberInterpolate = true,
            bool friendlySaber = false,
            int weaponDisable = 0,
            int duelWeaponDisable = 1,
            float knockback = 1000f,
            float gravity = 800f,
            bool debugLines = false)
        {
            SaberLocking = saberLocking;
            SaberInterpolate = saberInterpolate;
            FriendlySaber = friendlySaber;
            WeaponDisable = weaponDisable;
            DuelWeaponDisable = duelWeaponDisable;
            Knockback = knockback;
            Gravity = gravity;
            DebugLines = debugLines;
        }
    }
}
