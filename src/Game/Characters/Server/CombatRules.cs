/*
 * Bundles the server's combat settings into an immutable object. The constructor fixes every value
 * and rejects a negative dismember or spawn-invulnerability value, and Default provides one shared
 * instance built from the default constants.
 */
using System;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Server-autoritatives Combat-Config-Bundle (g_knockback, g_gravity,
    /// g_dismember, g_spawnInvulnerability, Fallschaden an/aus).
    /// </summary>
    public sealed class CombatRules
    {
        public const float k_DefaultKnockback = 1000f;
        public const float k_DefaultGravity = 800f;
        public const int k_DefaultDismember = 0;
        public const int k_DefaultSpawnInvulnerability = 3000;

        public float Knockback { get; }
        public float Gravity { get; }
        public int Dismember { get; }
        public int SpawnInvulnerability { get; }
        /// <summary>
        /// Defaults to false, so falling damage stays on unless a caller passes true.
        /// </summary>
        public bool IsFallingDamageDisabled { get; }

        public CombatRules(
            float knockback = k_DefaultKnockback,
            float gravity = k_DefaultGravity,
            int dismember = k_DefaultDismember,
            int spawnInvulnerability = k_DefaultSpawnInvulnerability,
            bool isFallingDamageDisabled = false)
        {
            // Only these two settings are range-checked; any float is accepted for knockback and
            // gravity, including zero or negative values.
            if (dismember < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(dismember), dismember, "g_dismember darf nicht negativ sein.");
            }

            if (spawnInvulnerability < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(spawnInvulnerability), spawnInvulnerability, "g_spawnInvulnerability darf nicht negativ sein.");
            }

            Knockback = knockback;
            Gravity = gravity;
            Dismember = dismember;
            SpawnInvulnerability = spawnInvulnerability;
            IsFallingDamageDisabled = isFallingDamageDisabled;
        }

        /// <summary>
        /// The properties are get-only, so this single instance can be shared by every caller; it
        /// matches calling the constructor with no arguments.
        /// </summary>
        public static CombatRules Default { get; } = new(
            k_DefaultKnockback,
            k_DefaultGravity,
            k_DefaultDismember,
            k_DefaultSpawnInvulnerability,
            false);
    }
}
