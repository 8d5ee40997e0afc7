/*
 * Holds one character's server-side combat fields as plain mutable public state, and ResetForSpawn
 * returns them to the values a fresh spawn starts from. Most field initializers match what
 * ResetForSpawn assigns, so a newly built instance and one reset for spawn agree on those fields.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Server-seitiger Combat-Block eines Characters (gclient_t-Felder).
    /// </summary>
    public sealed class CombatClientState
    {
        public const int FL_GODMODE = 0x0000_0010;
        public const int FL_NO_KNOCKBACK = 0x0000_0800;

        /// <summary>
        /// The player box is 2 × 0.381 = 0.762 wide on x and z, and runs from -0.6096 to 1.016 on
        /// y, 1.6256 tall in total.
        /// </summary>
        private const float k_PlayerHalfWidth = 0.381f;
        private const float k_PlayerMinsY = -0.6096f;
        private const float k_PlayerMaxsY = 1.016f;
        private const int k_SpawnAirTime = 12000;

        public bool takedamage = true;
        public int flags;
        public int contents = 256;
        public Vector3 mins = PlayerMins;
        public Vector3 maxs = PlayerMaxs;
        public float currentYaw;
        public Vector3 angles;
        public Vector3 pos1;
        public bool isBody;

        public int pain_debounce_time;
        public int damage;
        public bool noclip;

        public int invulnerableTimer;

        public int respawnTime;
        public int enemy = Jk2Constants.ENTITYNUM_NONE;
        public int damage_armor;
        public int damage_blood;
        public int damage_knockback;
        public Vector3 damage_from;
        public bool damage_fromWorld;
        public int lasthurt_client;
        public int lasthurt_mod;
        public int lastkilled_client = -1;
        public int lastKillTime;
        public int rewardTime;
        public int airOutTime;

        /// <summary>
        /// These are computed properties built from the constants above, so those constants are the
        /// only place the box size is defined.
        /// </summary>
        public static Vector3 PlayerMins => new(-k_PlayerHalfWidth, k_PlayerMinsY, -k_PlayerHalfWidth);
        public static Vector3 PlayerMaxs => new(k_PlayerHalfWidth, k_PlayerMaxsY, k_PlayerHalfWidth);

        /// <summary>
        /// Resets the combat fields for a spawn at the given time; currentYaw, angles, pos1,
        /// pain_debounce_time, damage and enemy are not touched and keep whatever they held before.
        /// </summary>
        public void ResetForSpawn(int time)
        {
            takedamage = true;
            flags = 0;
            contents = 256;
            mins = PlayerMins;
            maxs = PlayerMaxs;
            isBody = false;
            noclip = false;
            invulnerableTimer = 0;
            respawnTime = time;
            damage_armor = 0;
            damage_blood = 0;
            damage_knockback = 0;
            damage_from = Vector3.zero;
            damage_fromWorld = false;
            lasthurt_client = 0;
            lasthurt_mod = 0;
            lastkilled_client = -1;
            lastKillTime = 0;
            rewardTime = 0;
            // The air timer counts from the spawn time: spawning at time 5000 gives an airOutTime
            // of 17000.
            airOutTime = time + k_SpawnAirTime;
        }
    }
}
