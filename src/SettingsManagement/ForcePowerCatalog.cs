using System;
using System.Collections.Generic;

using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// One force-power row of the force selection menu.
    /// </summary>
    /// <param name="Power">Power type read from the shared force table.</param>
    /// <param name="Section">Menu section the row belongs to.</param>
    /// <param name="NameReference">IGT key for the power's name, resolved by the caller.</param>
    /// <param name="DescriptionReference">IGT key for the power's description, resolved by the caller.</param>
    /// <param name="FallbackName">English name used while IGT strings are not resolved yet.</param>
    /// <param name="IconTextureKey">Texture key of the power's icon.</param>
    /// <param name="IsTeamPower">True for Team Heal and Team Energize.</param>
    public readonly struct ForcePowerDisplay
    {
        public readonly ForcePower Power;
        public readonly ForcePowerSection Section;
        public readonly string NameReference;
        public readonly string DescriptionReference;
        public readonly string FallbackName;
        public readonly string IconTextureKey;
        public readonly bool IsTeamPower;

        public ForcePowerDisplay(
            ForcePower power,
            ForcePowerSection section,
            string nameReference,
            string descriptionReference,
            string fallbackName,
            string iconTextureKey,
            bool isTeamPower = false)
        {
            Power = power;
            Section = section;
            NameReference = nameReference;
            DescriptionReference = descriptionReference;
            FallbackName = fallbackName;
            IconTextureKey = iconTextureKey;
            // isTeamPower defaults to false. In the catalog below only Team Heal and Team Energize
            // pass true.
            IsTeamPower = isTeamPower;
        }
    }

    /// <summary>
    /// Catalog of all force-power rows of the force selection menu, in menu order.
    /// Name and description references point into the base ingame strings.
    /// </summary>
    public static class ForcePowerCatalog
    {
        /// <summary>
        /// Greyed-out description of a power whose saber requirement is not met.
        /// </summary>
        public const string k_NoSaberReference = "@MENUS2_MUST_ACQUIRE_A_MINIMUM";

        /// <summary>
        /// IGT package holding all force-power and status strings referenced here.
        /// </summary>
        public const string k_MasteryPackage = "INGAMETEXT";

        /// <summary>
        /// Returns the backing array as a read-only list, with rows in menu order.
        /// </summary>
        public static IReadOnlyList<ForcePowerDisplay> Powers
        {
            get { return s_Powers; }
        }

        /// <summary>
        /// Scans the rows linearly and returns the first row with a matching power. A power without
        /// a row throws ArgumentOutOfRangeException, so every power shown in the menu needs an
        /// entry.
        /// </summary>
        public static ForcePowerDisplay Get(ForcePower power)
        {
            foreach (ForcePowerDisplay display in s_Powers)
            {
                if (display.Power == power)
                {
                    return display;
                }
            }

            throw new ArgumentOutOfRangeException("power", power, "Power ohne Eintrag im Macht-Menue.");
        }

        /// <summary>
        /// One row per power, 18 in all, matching the 18 ranks ForceConfiguration keeps. This order
        /// is the menu order and is independent of the enum values. Each power must appear only
        /// once, since Get stops at the first match. Name and description keys are looked up in the
        /// INGAMETEXT package by callers, and FallbackName is shown until they resolve.
        /// </summary>
        private static readonly ForcePowerDisplay[] s_Powers =
        {
            new ForcePowerDisplay(ForcePower.FP_LEVITATION, ForcePowerSection.Neutral, "@MENUS0_FORCE_JUMP", "@MENUS2_LEAP_TO_AMAZING_HEIGHTS", "Jump", "gfx/mp/f_icon_levitation"),
            new ForcePowerDisplay(ForcePower.FP_PUSH, ForcePowerSection.Neutral, "@MENUS0_FORCE_PUSH", "@MENUS2_PUSH_YOUR_FOES_AWAY_AND", "Push", "gfx/mp/f_icon_push"),
            new ForcePowerDisplay(ForcePower.FP_PULL, ForcePowerSection.Neutral, "@MENUS0_FORCE_PULL", "@MENUS2_PULL_YOUR_FOES_TO_YOU", "Pull", "gfx/mp/f_icon_pull"),
            new ForcePowerDisplay(ForcePower.FP_SPEED, ForcePowerSection.Neutral, "@MENUS0_FORCE_SPEED", "@MENUS2_MOVE_AT_AN_ACCELERATED", "Speed", "gfx/mp/f_icon_speed"),
            new ForcePowerDisplay(ForcePower.FP_SEE, ForcePowerSection.Neutral, "@MENUS0_FORCE_SIGHT", "@MENUS2_SEE_ENEMIES_AT_ALL_TIMES", "Sight", "gfx/mp/f_icon_sight"),
            new ForcePowerDisplay(ForcePower.FP_ABSORB, ForcePowerSection.Light, "@MENUS0_FORCE_ABSORB", "@MENUS2_PROTECT_AGAINST_FORCE", "Absorb", "gfx/mp/f_icon_lt_absorb"),
            new ForcePowerDisplay(ForcePower.FP_HEAL, ForcePowerSection.Light, "@MENUS0_FORCE_HEAL", "@MENUS2_HEAL_YOUR_BODY_WITH_THE", "Heal", "gfx/mp/f_icon_lt_heal"),
            new ForcePowerDisplay(ForcePower.FP_PROTECT, ForcePowerSection.Light, "@MENUS0_FORCE_PROTECT", "@MENUS2_CREATE_AN_AURA_THAT_PROTECTS", "Protect", "gfx/mp/f_icon_lt_protect"),
            new ForcePowerDisplay(ForcePower.FP_TELEPATHY, ForcePowerSection.Light, "@MENUS0_FORCE_MINDTRICK", "@MENUS2_RENDER_YOURSELF_INVISIBLE", "Mind Trick", "gfx/mp/f_icon_lt_telepathy"),
            new ForcePowerDisplay(ForcePower.FP_TEAM_HEAL, ForcePowerSection.Light, "@MENUS0_FORCE_TEAM_HEAL", "@MENUS2_CHANNEL_THE_FORCE_TO", "Team Heal", "gfx/mp/f_icon_lt_healother", isTeamPower: true),
            new ForcePowerDisplay(ForcePower.FP_GRIP, ForcePowerSection.Dark, "@MENUS0_FORCE_GRIP", "@MENUS2_IMMOBILIZE_OPPONENTS", "Grip", "gfx/mp/f_icon_dk_grip"),
            new ForcePowerDisplay(ForcePower.FP_DRAIN, ForcePowerSection.Dark, "@MENUS0_FORCE_DRAIN", "@MENUS2_DRAIN_THE_FORCE_POWER", "Drain", "gfx/mp/f_icon_dk_drain"),
            new ForcePowerDisplay(ForcePower.FP_LIGHTNING, ForcePowerSection.Dark, "@MENUS0_FORCE_LIGHTNING", "@MENUS2_UNLEASH_DEADLY_ELECTRICAL", "Lightning", "gfx/mp/f_icon_dk_l1"),
            new ForcePowerDisplay(ForcePower.FP_RAGE, ForcePowerSection.Dark, "@MENUS0_DARK_RAGE", "@MENUS2_BECOME_A_NEARLY_UNSTOPPABLE", "Dark Rage", "gfx/mp/f_icon_dk_rage"),
            new ForcePowerDisplay(ForcePower.FP_TEAM_FORCE, ForcePowerSection.Dark, "@MENUS0_FORCE_TEAM_REPLENISH", "@MENUS2_THE_FORCE_TO_BOOST_THE", "Team Energize", "gfx/mp/f_icon_dk_forceother", isTeamPower: true),
            new ForcePowerDisplay(ForcePower.FP_SABERATTACK, ForcePowerSection.Saber, "@MENUS0_SABER_ATTACK", "@MENUS2_USE_MORE_POWERFUL_LIGHTSABER", "Saber Attack", "gfx/mp/f_icon_saber_attack"),
            new ForcePowerDisplay(ForcePower.FP_SABERDEFEND, ForcePowerSection.Saber, "@MENUS0_SABER_DEFEND", "@MENUS2_USE_THE_LIGHTSABER_TO", "Saber Defend", "gfx/mp/f_icon_saber_defend"),
            new ForcePowerDisplay(ForcePower.FP_SABERTHROW, ForcePowerSection.Saber, "@MENUS0_SABER_THROW", "@MENUS2_THROW_YOUR_LIGHTSABER", "Saber Throw", "gfx/mp/f_icon_saber_throw"),
        };
    }
}
