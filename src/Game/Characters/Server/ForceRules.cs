/*
 * Holds a set of server force and weapon settings that is validated once in the constructor and
 * exposed through get-only properties. Only the maximum force rank and the regen time are
 * range-checked; the other values are stored as passed. An instance cannot change after
 * construction, so changing the settings means building a new ForceRules.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    using System;
    using Synotia.JediArena.Runtime.Game.Characters.Shared;

    /// <summary>
    /// Die g_-Einstellungen, die bestimmen, wer ueberhaupt Force-Power hat und
    /// wie lange Wiederladen dauert.
    /// </summary>
    public sealed class ForceRules
    {
        /// <summary>
        /// These defaults apply when a caller omits the matching constructor argument.
        /// </summary>
        public const int k_DefaultMaxForceRank = 6;
        public const int k_DefaultForceRegenTime = 200;
        public const int k_DefaultDuelWeaponDisable = 1;
        public const int k_DefaultMaxHolocronCarry = 3;
        public const int k_DefaultForceDodge = 1;

        public int MaxForceRank { get; }
        /// <summary>
        /// ForceBasedTeams and TeamAutoJoin default to false, and the two disable values without
        /// named constants default to 0.
        /// </summary>
        public bool ForceBasedTeams { get; }
        public int ForceRegenTime { get; }
        public int ForcePowerDisable { get; }
        public int WeaponDisable { get; }
        public int DuelWeaponDisable { get; }
        public int MaxHolocronCarry { get; }
        public int ForceDodge { get; }
        public bool TeamAutoJoin { get; }

        /// <param name="maxForceRank">
        /// Höchster Force-Rang, den ein Client überhaupt bekommen kann;
        /// 0 = keine Force-Fähigkeit, 7 = MASTERY_JEDI_MASTER.
        /// </param>
        public ForceRules(
            int maxForceRank = k_DefaultMaxForceRank,
            bool forceBasedTeams = false,
            int forceRegenTime = k_DefaultForceRegenTime,
            int forcePowerDisable = 0,
            int weaponDisable = 0,
            int duelWeaponDisable = k_DefaultDuelWeaponDisable,
            int maxHolocronCarry = k_DefaultMaxHolocronCarry,
            int forceDodge = k_DefaultForceDodge,
            bool teamAutoJoin = false)
        {
            // Both ends are inclusive: 0 and MAX_FORCE_RANK pass, while -1 throws
            // ArgumentOutOfRangeException carrying the rejected value.
            if (maxForceRank < 0 || maxForceRank > Jk2Constants.MAX_FORCE_RANK)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maxForceRank),
                    maxForceRank,
                    $"g_maxForceRank muss in 0..{Jk2Constants.MAX_FORCE_RANK} liegen.");
            }

            // Zero is accepted; only negative values throw.
            if (forceRegenTime < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(forceRegenTime), forceRegenTime, "g_forceRegenTime darf nicht negativ sein.");
            }

            this.MaxForceRank = maxForceRank;
            this.ForceBasedTeams = forceBasedTeams;
            this.ForceRegenTime = forceRegenTime;
            // ForcePowerDisable, WeaponDisable, DuelWeaponDisable, MaxHolocronCarry and ForceDodge
            // are kept as raw integers, and nothing here checks their bits or range.
            this.ForcePowerDisable = forcePowerDisable;
            this.WeaponDisable = weaponDisable;
            this.DuelWeaponDisable = duelWeaponDisable;
            this.MaxHolocronCarry = maxHolocronCarry;
            this.ForceDodge = forceDodge;
            this.TeamAutoJoin = teamAutoJoin;
        }
    }
}
