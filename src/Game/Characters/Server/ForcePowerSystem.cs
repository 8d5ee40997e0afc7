/*
 * Runs the server side of every player's force powers. InitForcePowers turns a player's requested
 * configuration into base levels. Then ForcePowersUpdate, once per frame, recomputes levels, takes
 * the selection and buttons from the command, starts, ticks and stops powers, and regenerates
 * points. Per-player state lives in the player's ForceData: a bitmask of active powers, plus
 * per-power duration and debounce times compared against the world clock. Alongside it sits a
 * ForceClientState kept per entity number in this class. Targets come from the world's entity list
 * through the host's bounds, visibility and trace queries, and every search fills the one shared
 * list m_Targets.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Server side of the force powers: levels from each player's legalized configuration,
    /// selection and use from the command, force point cost and regeneration, and each power's
    /// effect on its user and on the targets found in the world.
    /// </summary>
    public sealed class ForcePowerSystem
    {
        /// <summary>
        /// Every per-power array and every bit of the active and known masks is indexed 0 to 17,
        /// and each loop over the powers stops at this count.
        /// </summary>
        private const int k_PowerCount = 18;
        /// <summary>
        /// Stored wherever there is no grip target or drain target, and compared against the ground
        /// entity to tell that a player is in the air.
        /// </summary>
        private const int k_NoEntity = Jk2Constants.ENTITYNUM_NONE;
        /// <summary>
        /// Trick masks split the clients: numbers 0 to 15 set their own bit in the first mask,
        /// higher numbers set bit (number - 16) in the second, so client 18 sets bit 2 of the
        /// second mask.
        /// </summary>
        private const int k_TrickBitsPerIndex = 16;

        // A held power (grip, lightning, drain) costs one point per 100 ms while it runs, and
        // can be started again one second after it stopped.
        private const int k_HoldIntervalMs = 100;
        /// <summary>
        /// Taken by Upkeep for each interval that has passed; when fewer points than this remain,
        /// the held power stops instead.
        /// </summary>
        private const int k_HoldUpkeep = 1;
        /// <summary>
        /// Written into a held power's debounce slot when it stops; CanUseForcePower refuses the
        /// power while that slot still lies in the future.
        /// </summary>
        private const int k_HoldReuseDelayMs = 1000;
        /// <summary>
        /// Push and pull never stay active, so they put this delay into their debounce slot at the
        /// moment of use.
        /// </summary>
        private const int k_ThrowReuseDelayMs = 1000;
        // A duration power can be switched off by using it again 1.5 s after it started.
        private const int k_DeactivateDelayMs = 1500;

        /// <summary>
        /// Duration of the caster's push or pull hand pose, and of the answering pose of a target
        /// that resists.
        /// </summary>
        private const int k_ThrowHandExtendMs = 1000;
        /// <summary>
        /// Grip poses on both players last only this long, so they lapse unless GripHold renews
        /// them on every tick.
        /// </summary>
        private const int k_HoldHandExtendMs = 200;
        // PW_DISINT_4 is what the client reads to draw the push clouds at the caster's hand.
        private const int k_ThrowBlurMs = 300;
        /// <summary>
        /// Knockdown pose given to a grounded target thrown at level 3; CanUseForcePower also
        /// blocks the target's own powers until it ends.
        /// </summary>
        private const int k_KnockdownMs = 1100;
        /// <summary>
        /// Set as pm_time together with PMF_TIME_KNOCKBACK, so for this long the thrown target's
        /// movement keeps the velocity given to it.
        /// </summary>
        private const int k_KnockbackTimeMs = 200;
        /// <summary>
        /// How long a throw or grip victim keeps the caster as otherKiller, for credit if it dies
        /// from a fall or similar.
        /// </summary>
        private const int k_OtherKillerMs = 5000;
        private const int k_OtherKillerDebounceMs = 100;
        /// <summary>
        /// Minimum upward speed a thrown target receives, so it always leaves the ground.
        /// </summary>
        private const float k_ThrowLiftUnits = 64f;
        /// <summary>
        /// Speed handed to the host for a gun pulled out of a target's hands.
        /// </summary>
        private const float k_WeaponPullSpeedUnits = 300f;
        /// <summary>
        /// Cosine limits for aim: 0.9 is about 26 degrees off the aim line, 0.5 is 60 degrees, and
        /// 0.3 is about 72 degrees for a resisting target facing the caster.
        /// </summary>
        private const float k_SingleTargetDot = 0.9f;
        private const float k_WideConeDot = 0.5f;
        private const float k_ResistFacingDot = 0.3f;

        /// <summary>
        /// Grip damage is dealt once per this interval, through the catch-up loop in GripTick.
        /// </summary>
        private const int k_GripDamageIntervalMs = 1000;
        private const int k_GripSoundIntervalMs = 1000;
        /// <summary>
        /// A grip already running holds out to 1.5 times the distance at which it can start, before
        /// GripTick releases it.
        /// </summary>
        private const float k_GripReleaseRangeScale = 1.5f;
        // A lifted target is pulled toward its hold point at 4 times its distance per second, up
        // to 200 units per second.
        private const float k_GripPullRate = 4f;
        /// <summary>
        /// With the pull rate, a target 1 metre below its hold point moves at 4 m/s; a target 20
        /// metres away would get 80 m/s, so this cap (converted to metres) bounds it.
        /// </summary>
        private const float k_GripMaxSpeedUnits = 200f;

        /// <summary>
        /// Reach of lightning at levels 1 and 2; level 3 uses the lightning radius and a wide cone
        /// instead (FindBeamTargets).
        /// </summary>
        private const float k_NarrowLightningRangeUnits = 2048f;
        private const float k_DrainRangeUnits = 512f;
        /// <summary>
        /// How long a lightning victim's electrifyTime lasts after each hit.
        /// </summary>
        private const int k_ElectrifyMs = 700;
        /// <summary>
        /// Limits the drained event to one per second per target, even though drain takes points
        /// every tick.
        /// </summary>
        private const int k_DrainedEventIntervalMs = 1000;

        /// <summary>
        /// Rage starts only above this health, because RageTick takes one point a second.
        /// </summary>
        private const int k_RageMinHealth = 10;
        private const int k_RageDrainIntervalMs = 1000;
        /// <summary>
        /// After rage stops, CanUseForcePower refuses it for this long through
        /// forceRageRecoveryTime.
        /// </summary>
        private const int k_RageRecoveryMs = 10000;
        /// <summary>
        /// Radius within which team heal and team force reach teammates.
        /// </summary>
        private const float k_TeamPowerRadiusUnits = 256f;
        /// <summary>
        /// Event parameters of EV_TEAM_POWER, telling the client which kind of team power arrived.
        /// </summary>
        private const int k_TeamPowerHeal = 1;
        private const int k_TeamPowerForce = 2;
        /// <summary>
        /// Force points a successful dodge costs, also the minimum pool needed to dodge at all.
        /// </summary>
        private const int k_DodgeCost = 10;
        private const int k_DodgeMs = 500;

        /// <summary>
        /// Sound paths handed to the host; the loop sounds go to tracked channels, which
        /// ForcePowerStop mutes when the last power using a channel ends.
        /// </summary>
        private const string k_HealSound = "sound/weapons/force/heal.wav";
        private const string k_SpeedSound = "sound/weapons/force/speed.wav";
        private const string k_SpeedLoopSound = "sound/weapons/force/speedloop.wav";
        private const string k_PushSound = "sound/weapons/force/push.wav";
        private const string k_PullSound = "sound/weapons/force/pull.wav";
        private const string k_DistractSound = "sound/weapons/force/distract.wav";
        private const string k_LightningSound = "sound/weapons/force/lightning.wav";
        private const string k_LightningLoopSound = "sound/weapons/force/lightningloop.wav";
        private const string k_DrainSound = "sound/weapons/force/drain.wav";
        private const string k_DrainLoopSound = "sound/weapons/force/drainloop.wav";
        private const string k_RageSound = "sound/weapons/force/rage.wav";
        private const string k_RageLoopSound = "sound/weapons/force/rageloop.wav";
        private const string k_ProtectLoopSound = "sound/weapons/force/protectloop.wav";
        private const string k_AbsorbLoopSound = "sound/weapons/force/absorbloop.wav";
        private const string k_SeeSound = "sound/weapons/force/see.wav";
        private const string k_SeeLoopSound = "sound/weapons/force/seeloop.wav";

        // The powers of GENCMD_FORCE_HEAL (3) to GENCMD_FORCE_SEEING (13), in command order.
        private static readonly ForcePower[] s_CommandPowers =
        {
            ForcePower.FP_HEAL, ForcePower.FP_SPEED, ForcePower.FP_PUSH, ForcePower.FP_PULL, ForcePower.FP_TELEPATHY,
            ForcePower.FP_RAGE, ForcePower.FP_PROTECT, ForcePower.FP_ABSORB, ForcePower.FP_TEAM_HEAL,
            ForcePower.FP_TEAM_FORCE, ForcePower.FP_SEE
        };

        // Per level 0..3.
        private static readonly float[] s_ThrowRangeUnits = { 0f, 256f, 384f, 512f };
        /// <summary>
        /// Index 0 fills the slot of a power the player does not know; the use paths reject level 0
        /// before indexing, so only entries 1 to 3 take effect.
        /// </summary>
        private static readonly float[] s_ThrowConeDot = { 1f, k_SingleTargetDot, 0.7f, k_WideConeDot };
        private static readonly float[] s_ThrowSpeedUnits = { 0f, 256f, 384f, 512f };
        /// <summary>
        /// Grip damage per second at each level, dealt once per k_GripDamageIntervalMs.
        /// </summary>
        private static readonly int[] s_GripDamage = { 0, 2, 3, 5 };
        private static readonly int[] s_LightningDamage = { 0, 1, 2, 2 };
        /// <summary>
        /// Force points drained per 100 ms tick of upkeep, multiplied by the ticks that passed.
        /// </summary>
        private static readonly int[] s_DrainAmount = { 0, 1, 2, 3 };
        private static readonly int[] s_HealAmount = { 0, 25, 35, 50 };
        /// <summary>
        /// An interval of 0 at level 3 makes the heal instant in ForceHeal; levels 1 and 2 heal one
        /// point per interval over time.
        /// </summary>
        private static readonly int[] s_HealIntervalMs = { 0, 100, 50, 0 };
        private static readonly int[] s_TeamPowerAmount = { 0, 25, 33, 50 };
        /// <summary>
        /// Telepathy at level 3 accepts anyone in front (dot 0); levels 2 and 3 take every target
        /// that passes, level 1 only the best one.
        /// </summary>
        private static readonly float[] s_TelepathyConeDot = { 1f, k_SingleTargetDot, k_WideConeDot, 0f };
        /// <summary>
        /// Durations of the duration powers, added to the world time as the expiry in
        /// forcePowerDuration.
        /// </summary>
        private static readonly int[] s_SpeedDurationMs = { 0, 10000, 15000, 20000 };
        private static readonly int[] s_TelepathyDurationMs = { 0, 20000, 25000, 30000 };
        private static readonly int[] s_RageDurationMs = { 0, 8000, 14000, 20000 };
        private static readonly int[] s_ShieldDurationMs = { 0, 10000, 15000, 20000 };
        private static readonly int[] s_SeeDurationMs = { 0, 10000, 20000, 30000 };

        /// <summary>
        /// Source of the clock, the entity list, traces, events and damage.
        /// </summary>
        private readonly ICombatWorld m_World;
        private readonly ForcePowerTable m_Table;
        private readonly IForceHost m_Host;
        private readonly ForceRules m_Rules;
        /// <summary>
        /// Built once from the power table and reused for every configuration request.
        /// </summary>
        private readonly ForcePowerLegalizer m_Legalizer;
        /// <summary>
        /// Keyed by entity number, so a slot's state outlives respawns until RemoveClient drops it.
        /// </summary>
        private readonly Dictionary<int, ForceClientState> m_Clients = new Dictionary<int, ForceClientState>();
        /// <summary>
        /// Scratch list that every target search clears and refills; callers iterate it straight
        /// after the search, before anything searches again.
        /// </summary>
        private readonly List<ICombatEntity> m_Targets = new List<ICombatEntity>();

        public ForcePowerSystem(ICombatWorld world, ForcePowerTable table, IForceHost host, ForceRules rules)
        {
            // Each dependency is required; a null throws here rather than at the first frame.
            m_World = world ?? throw new ArgumentNullException(nameof(world));
            m_Table = table ?? throw new ArgumentNullException(nameof(table));
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
            m_Rules = rules ?? throw new ArgumentNullException(nameof(rules));
            m_Legalizer = new ForcePowerLegalizer(table);
        }

        /// <summary>
        /// Handed on by the host with the missile system; force powers fire no missiles.
        /// </summary>
        public ITurretMissileLauncher MissileLauncher { get; set; }

        /// <summary>
        /// Missiles that push reflects; null until the host wires its missile system in.
        /// </summary>
        public IForceThrowMissiles MissileTargets { get; set; }

        /// <summary>
        /// Creates the state on first request, so any entity that reaches this system gets one even
        /// before InitForcePowers.
        /// </summary>
        public ForceClientState GetClientState(ICombatEntity ent)
        {
            if (!m_Clients.TryGetValue(ent.EntityNumber, out ForceClientState state))
            {
                state = new ForceClientState();
                m_Clients[ent.EntityNumber] = state;
            }

            return state;
        }

        /// <summary>
        /// Forgets the slot and lets go of anything other players hold on it, so a player who
        /// takes the slot next starts ungripped and untricked.
        /// </summary>
        public void RemoveClient(int clientNum)
        {
            // Only this system's record goes; the player's own ForceData is left to whoever reuses
            // the slot.
            m_Clients.Remove(clientNum);
            IReadOnlyList<ICombatEntity> entities = m_World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ICombatEntity other = entities[i];
                // The leaving player's own holds are skipped; only holds that others have on it
                // are released.
                if (other.EntityNumber == clientNum)
                {
                    continue;
                }

                ForceData fd = other.ps.fd;
                // ForcePowerStop releases the grip, puts the grip on its reuse delay and mutes
                // nothing, since grip has no loop channel.
                if (IsActive(fd, ForcePower.FP_GRIP) && fd.forceGripEntityNum == clientNum)
                {
                    ForcePowerStop(other, ForcePower.FP_GRIP);
                }

                if (fd.forceDrainEntNum == clientNum)
                {
                    fd.forceDrainEntNum = k_NoEntity;
                }

                // Removes the leaving client from every other player's telepathy masks;
                // ClearTrickBit ignores numbers outside the client range.
                ClearTrickBit(fd, clientNum);
            }
        }

        /// <summary>
        /// Reads the requested "rank-side-levels" string through the legalizer and sets the base
        /// levels, side and rank. A request the server had to change is answered with the force
        /// menu, so the player can choose again.
        /// </summary>
        public void InitForcePowers(IServerPlayer ent)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            ForceClientState state = GetClientState(ent);
            Jk2Gametype gametype = m_World.Gametype;
            // A player who never sent a configuration is read as an empty string, and the
            // legalizer decides what that becomes.
            string requested = state.forcePowers ?? string.Empty;
            int position = 0;
            // The first field, the rank, is read only to move past it; the second field is the
            // side the player asked for, kept to compare with the side the team imposes.
            ForcePowerLegalizer.ReadField(requested, ref position);
            int requestedSide = ForcePowerLegalizer.Atoi(ForcePowerLegalizer.ReadField(requested, ref position));

            // Zero means no side is imposed; otherwise it is the side the player's team must use,
            // and it is passed into legalization.
            int teamForce = ForceConfigServerRules.ForceTeam(m_Rules.ForceBasedTeams && gametype >= Jk2Gametype.GT_TEAM, ent.Team);
            string powers = requested;
            // The string is rewritten in place through ref; the return is false when the request
            // had to be changed.
            bool isLegal = m_Legalizer.LegalizedForcePowers(ref powers, m_Rules.MaxForceRank, IsSaberOnly(gametype), teamForce, gametype, m_Rules.ForcePowerDisable);
            // The legalized string is stored back, so the next InitForcePowers for this slot
            // starts from it.
            state.forcePowers = powers;

            // Parsing restarts from the beginning of the legalized string, since its fields may
            // differ from the request.
            position = 0;
            fd.forceRank = ForcePowerLegalizer.Atoi(ForcePowerLegalizer.ReadField(powers, ref position));
            fd.forceSide = ForcePowerLegalizer.Atoi(ForcePowerLegalizer.ReadField(powers, ref position));
            // The legalized string always holds one digit per power after the second field.
            for (int i = 0; i < k_PowerCount; i++)
            {
                // Each character is a digit, so subtracting '0' gives the level: '3' becomes 3.
                fd.forcePowerBaseLevel[i] = powers[position + i] - '0';
            }

            bool isFixedSet = gametype == Jk2Gametype.GT_HOLOCRON || gametype == Jk2Gametype.GT_JEDIMASTER;
            if (isFixedSet)
            {
                // Holocron and Jedi Master ignore the configuration: everyone jumps, holocron
                // players also start with a level 1 saber, and the rest comes from holocrons or
                // the master's saber.
                Array.Clear(fd.forcePowerBaseLevel, 0, k_PowerCount);
                // Levitation at level 1 is the only power every player of these game types gets
                // from the configuration step.
                fd.forcePowerBaseLevel[(int)ForcePower.FP_LEVITATION] = Jk2Constants.FORCE_LEVEL_1;
                if (gametype == Jk2Gametype.GT_HOLOCRON)
                {
                    fd.forcePowerBaseLevel[(int)ForcePower.FP_SABERATTACK] = Jk2Constants.FORCE_LEVEL_1;
                    fd.forcePowerBaseLevel[(int)ForcePower.FP_SABERDEFEND] = Jk2Constants.FORCE_LEVEL_1;
                }
            }

            // Levels, the known mask and any stops for powers now at level 0 are derived from the
            // new base before the pool and selection are checked.
            ApplyLevels(ent);
            fd.forcePowerMax = Jk2Constants.FORCE_POWER_MAX;
            // The first setup of a slot starts with a full pool; later ones keep what is left.
            if (!state.setForce)
            {
                fd.forcePower = fd.forcePowerMax;
            }

            // Keeps a pool carried over from an earlier setup within the maximum just set.
            fd.forcePower = Mathf.Min(fd.forcePower, fd.forcePowerMax);
            // A selection that no longer names a known, selectable power moves forward to the next
            // known one.
            if (!IsSelectable(fd, fd.forcePowerSelected))
            {
                fd.forcePowerSelected = ForceSelection.Cycle(fd.forcePowersKnown, fd.forcePowerSelected, 1);
            }

            // Runs after ApplyLevels because the clamp reads the saber attack level just computed.
            RestoreSaberLevel(fd, state);
            state.setForce = true;
            // The side was forced when a team side exists and the player asked for another one.
            bool isSideForced = teamForce != 0 && requestedSide != teamForce;
            // Holocron and Jedi Master replace the configuration anyway, so their players never
            // get the menu.
            if (!isFixedSet && (!isLegal || isSideForced))
            {
                m_Host.SendForceRank(ent, m_Rules.MaxForceRank, true, ent.Team);
            }
        }

        /// <summary>
        /// Every spawn starts with a full pool, nothing running and the levels of the current
        /// base, holocrons and powerups.
        /// </summary>
        public void SpawnInitForcePowers(IServerPlayer ent)
        {
            // Everything is reset directly on the state rather than through ForcePowerStop, so no
            // stop effects or sounds are produced here.
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            fd.forcePowerMax = Jk2Constants.FORCE_POWER_MAX;
            fd.forcePower = fd.forcePowerMax;
            fd.forcePowerRegenDebounceTime = 0;
            fd.forcePowersActive = 0;
            Array.Clear(fd.forcePowerDuration, 0, k_PowerCount);
            Array.Clear(fd.forcePowerDebounce, 0, k_PowerCount);
            fd.forceButtonNeedRelease = 0;
            fd.forceDeactivateAll = 0;
            // No grip or drain target carries over into the new life.
            fd.forceGripEntityNum = k_NoEntity;
            fd.forceGripBeingGripped = 0f;
            fd.forceGripCripple = 0;
            fd.forceDrainEntNum = k_NoEntity;
            fd.forceMindtrickTargetIndex = 0;
            fd.forceMindtrickTargetIndex2 = 0;
            fd.forceRageRecoveryTime = 0;
            fd.forceHealAmount = 0;
            fd.forceJumpCharge = 0f;
            fd.forceJumpSound = 0;
            ps.activeForcePass = 0;
            ps.forceGripChangeMovetype = 0;
            ForceClientState state = GetClientState(ent);
            state.fjDidJump = false;
            // Levels are rebuilt after the reset so holocrons and enlightenment carried into the
            // spawn count at once; RestoreSaberLevel then reads the new saber attack level.
            ApplyLevels(ent);
            RestoreSaberLevel(fd, state);
        }

        public void StopAllForcePowers(IServerPlayer ent)
        {
            StopAll(ent);
        }

        /// <summary>
        /// The force commands of the generic command byte use their power once; using a running
        /// duration power again switches it off.
        /// </summary>
        public void ExecuteGenericCommand(IServerPlayer ent, int genericCommand)
        {
            // The commands map in order onto s_CommandPowers: GENCMD_FORCE_HEAL gives index 0
            // (heal) and GENCMD_FORCE_SEEING index 10 (see); any other command falls outside the
            // range and is ignored.
            int index = genericCommand - (int)GenericCommand.GENCMD_FORCE_HEAL;
            if (index >= 0 && index < s_CommandPowers.Length)
            {
                UseForcePower(ent, s_CommandPowers[index]);
            }
        }

        /// <summary>
        /// Once per server frame with the player's latest command: selection, the force buttons,
        /// the running powers, regeneration and the lightning/drain pass the client draws.
        /// </summary>
        public void ForcePowersUpdate(IServerPlayer ent, in PlayerCommand ucmd)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            ForceClientState state = GetClientState(ent);
            // Death asks for everything to stop through forceDeactivateAll.
            if (fd.forceDeactivateAll != 0)
            {
                // StopAll runs every active power through ForcePowerStop; the flag is cleared
                // afterwards so the request is handled once.
                StopAll(ent);
                fd.forceDeactivateAll = 0;
            }

            // Levels are recomputed every frame before anything reads them, so picking up or
            // losing a holocron or powerup takes effect in the same frame.
            ApplyLevels(ent);
            // The stance the saber code cycles to is remembered for the next spawn, and no stance
            // may pass the saber attack level.
            int maxStance = Mathf.Max(fd.forcePowerLevel[(int)ForcePower.FP_SABERATTACK], Jk2Constants.FORCE_LEVEL_1);
            fd.saberAnimLevel = Mathf.Min(fd.saberAnimLevel, maxStance);
            fd.saberDrawAnimLevel = Mathf.Min(fd.saberDrawAnimLevel, maxStance);
            // Only a nonzero stance is remembered, so a frame with no stance leaves the remembered
            // one alone.
            state.saberLevel = fd.saberAnimLevel != 0 ? fd.saberAnimLevel : state.saberLevel;
            // A dead player has every power stopped each frame and skips selection, buttons,
            // ticking and regeneration.
            if (ent.Health < 1 || ps.pm_type == (int)PlayerMoveType.PM_DEAD)
            {
                StopAll(ent);
                return;
            }

            UpdateSelection(fd, state, ucmd.forcesel);
            UpdateLevitation(ent, state);
            int buttons = ucmd.buttons;
            // forceButtonNeedRelease works as an edge detector: it is set on the first frame the
            // button is down and cleared when it is up, so holding the button uses the power once.
            bool isForcePressed = (buttons & CommandButtons.BUTTON_FORCEPOWER) != 0;
            if (!isForcePressed)
            {
                fd.forceButtonNeedRelease = 0;
            }
            else if (fd.forceButtonNeedRelease == 0)
            {
                // One use per press of the force button.
                fd.forceButtonNeedRelease = 1;
                // The selection was updated just above, so the power used is the one the command
                // selects this frame.
                UseForcePower(ent, (ForcePower)fd.forcePowerSelected);
            }

            // Each held power is checked every frame: it starts on the first held frame it can be
            // used and stops on the first frame its button is up.
            HoldPower(ent, ForcePower.FP_GRIP, IsHeld(fd, buttons, CommandButtons.BUTTON_FORCEGRIP, ForcePower.FP_GRIP));
            HoldPower(ent, ForcePower.FP_LIGHTNING, IsHeld(fd, buttons, CommandButtons.BUTTON_FORCE_LIGHTNING, ForcePower.FP_LIGHTNING));
            HoldPower(ent, ForcePower.FP_DRAIN, IsHeld(fd, buttons, CommandButtons.BUTTON_FORCE_DRAIN, ForcePower.FP_DRAIN));
            // Runs after the holds, so a hold started this frame is charged and applied in the
            // same frame.
            RunActivePowers(ent, state);
            // Runs after the ticks, so a held power stopped this frame no longer blocks
            // regeneration.
            Regenerate(ps);
            // Tells the client which beam to draw: lightning gives its level 1 to 3, drain gives 4
            // to 6 (drain level 2 gives 5), and neither gives 0.
            ps.activeForcePass = IsActive(fd, ForcePower.FP_LIGHTNING) ? fd.forcePowerLevel[(int)ForcePower.FP_LIGHTNING]
                : IsActive(fd, ForcePower.FP_DRAIN) ? 3 + fd.forcePowerLevel[(int)ForcePower.FP_DRAIN]
                : 0;
        }

        /// <summary>
        /// A dodge needs the dodge rule, force sight running, footing, free hands and ten points;
        /// the shot then passes and the player plays a sidestep away from where it would hit.
        /// </summary>
        public bool Jedi_DodgeEvasion(ICombatEntity self, ICombatEntity shooter, in PmoveTrace tr, int hitLoc)
        {
            // A zero dodge rule turns dodging off; the shooter itself and a dead target never
            // dodge.
            if (m_Rules.ForceDodge == 0 || self == null || ReferenceEquals(self, shooter) || self.Health < 1)
            {
                return false;
            }

            PlayerState ps = self.ps;
            ForceData fd = ps.fd;
            int time = m_World.Time;
            // Force sight must be running, the player must stand on something, and no other hand
            // pose may still be under way.
            if (!IsActive(fd, ForcePower.FP_SEE)
                || ps.groundEntityNum == k_NoEntity
                || (ps.forceHandExtend != (int)HandExtend.HANDEXTEND_NONE && ps.forceHandExtendTime > time)
                || fd.forcePower < k_DodgeCost)
            {
                return false;
            }

            // The pool cannot go negative here, since the check above required at least the cost.
            fd.forcePower -= k_DodgeCost;
            ps.forceHandExtend = (int)HandExtend.HANDEXTEND_DODGE;
            ps.forceHandExtendTime = time + k_DodgeMs;
            // The shot's hit location decides which way the sidestep goes (DodgeAnim).
            ps.forceDodgeAnim = (int)DodgeAnim((CombatHitLocation)hitLoc);
            return true;
        }

        /// <summary>
        /// Leg and foot hits give a jump; right-side hits give the left landing and left-side hits
        /// the right one, so the body moves away from the hit; other locations give the plain
        /// landing.
        /// </summary>
        private static Jk2Anim DodgeAnim(CombatHitLocation hitLoc)
        {
            switch (hitLoc)
            {
                case CombatHitLocation.HL_FOOT_RT:
                case CombatHitLocation.HL_FOOT_LT:
                case CombatHitLocation.HL_LEG_RT:
                case CombatHitLocation.HL_LEG_LT:
                    return Jk2Anim.BOTH_JUMP1;
                case CombatHitLocation.HL_BACK_RT:
                case CombatHitLocation.HL_CHEST_RT:
                case CombatHitLocation.HL_ARM_RT:
                case CombatHitLocation.HL_HAND_RT:
                    return Jk2Anim.BOTH_FORCELANDLEFT1;
                case CombatHitLocation.HL_BACK_LT:
                case CombatHitLocation.HL_CHEST_LT:
                case CombatHitLocation.HL_ARM_LT:
                case CombatHitLocation.HL_HAND_LT:
                    return Jk2Anim.BOTH_FORCELANDRIGHT1;
                default:
                    return Jk2Anim.BOTH_FORCELAND1;
            }
        }

        private void UseForcePower(ICombatEntity ent, ForcePower power)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            // Rejects values outside the power enum, as from a bad selection.
            if (power < ForcePower.FP_FIRST || power >= ForcePower.NUM_FORCE_POWERS)
            {
                return;
            }

            // Using a running power again never restarts it: a duration power past its deactivate
            // time is switched off, and any other running power is left alone.
            if (IsActive(fd, power))
            {
                if (IsDurationPower(power) && m_World.Time >= ps.forceAllowDeactivateTime)
                {
                    ForcePowerStop(ent, power);
                }

                return;
            }

            // Level, life, disable rules, ysalamiri, knockdown, debounce, rage recovery and the
            // point cost are all checked before any effect.
            if (!CanUseForcePower(ent, power))
            {
                return;
            }

            // Only the powers below have an effect here; grip, lightning, drain, levitation and
            // the saber powers fall through the switch with nothing done.
            int level = fd.forcePowerLevel[(int)power];
            switch (power)
            {
                case ForcePower.FP_HEAL:
                    ForceHeal(ent, level);
                    break;
                case ForcePower.FP_SPEED:
                    StartDurationPower(ent, power, s_SpeedDurationMs[level], k_SpeedSound);
                    m_Host.PlayTrackedSound(ent, ForceTrackChannel.TRACK_CHANNEL_2, k_SpeedLoopSound);
                    break;
                case ForcePower.FP_PUSH:
                case ForcePower.FP_PULL:
                    ForceThrow(ent, power, level);
                    break;
                case ForcePower.FP_TELEPATHY:
                    ForceTelepathy(ent, level);
                    break;
                case ForcePower.FP_RAGE:
                    // Rage costs health as it runs, so it needs some to start.
                    if (ent.Health > k_RageMinHealth)
                    {
                        // Sets the first health drain one second after the start; RageTick
                        // advances it from there.
                        StartDurationPower(ent, power, s_RageDurationMs[level], k_RageSound);
                        ps.forceRageDrainTime = m_World.Time + k_RageDrainIntervalMs;
                        m_Host.PlayTrackedSound(ent, ForceTrackChannel.TRACK_CHANNEL_3, k_RageLoopSound);
                    }
                    break;
                case ForcePower.FP_PROTECT:
                case ForcePower.FP_ABSORB:
                    // Protect and absorb share the duration table, differing only in the
                    // predefined sound event and the loop sound.
                    bool isProtect = power == ForcePower.FP_PROTECT;
                    StartDurationPower(ent, power, s_ShieldDurationMs[level], null);
                    m_World.AddEvent(ent, EntityEvent.EV_PREDEFSOUND, (int)(isProtect ? ForcePredefinedSound.PDSOUND_PROTECT : ForcePredefinedSound.PDSOUND_ABSORB));
                    m_Host.PlayTrackedSound(ent, ForceTrackChannel.TRACK_CHANNEL_3, isProtect ? k_ProtectLoopSound : k_AbsorbLoopSound);
                    break;
                case ForcePower.FP_TEAM_HEAL:
                case ForcePower.FP_TEAM_FORCE:
                    ForceTeamPower(ent, power, level);
                    break;
                case ForcePower.FP_SEE:
                    StartDurationPower(ent, power, s_SeeDurationMs[level], k_SeeSound);
                    m_Host.PlayTrackedSound(ent, ForceTrackChannel.TRACK_CHANNEL_5, k_SeeLoopSound);
                    break;
            }

            // Grip, lightning and drain run while their button is held (HoldPower); levitation and
            // the saber powers are used by the movement and saber code.
        }

        private bool CanUseForcePower(ICombatEntity ent, ForcePower power)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            int time = m_World.Time;
            int level = fd.forcePowerLevel[(int)power];
            // Level 0 means the power is not known at the current levels.
            if (level <= 0 || ent.Health < 1 || ps.pm_type == (int)PlayerMoveType.PM_DEAD)
            {
                return false;
            }

            // Bit n of g_forcePowerDisable disables power n; ysalamiri and lying knocked down
            // block every power.
            if ((m_Rules.ForcePowerDisable & (1 << (int)power)) != 0
                || ps.powerups[(int)Powerup.PW_YSALAMIRI] != 0
                || (ps.forceHandExtend == (int)HandExtend.HANDEXTEND_KNOCKDOWN && ps.forceHandExtendTime > time)
                || fd.forcePowerDebounce[(int)power] > time
                || (power == ForcePower.FP_RAGE && fd.forceRageRecoveryTime > time))
            {
                return false;
            }

            // The cost depends on both the power and the level it is used at, and the check is
            // that the whole cost is available.
            return fd.forcePower >= ForcePowerCosts.GetNeeded(level, power);
        }

        private void StartDurationPower(ICombatEntity ent, ForcePower power, int durationMs, string soundPath)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            int time = m_World.Time;
            // The cost is taken before the power is marked active, and Spend never takes the pool
            // below 0.
            Spend(fd, power);
            fd.forcePowersActive |= 1 << (int)power;
            // The expiry is absolute; RunActivePowers stops the power on the first frame after it.
            fd.forcePowerDuration[(int)power] = time + durationMs;
            // This is one field on the player for all duration powers, so starting any duration
            // power delays switching off every running one by 1.5 s.
            ps.forceAllowDeactivateTime = time + k_DeactivateDelayMs;
            if (soundPath != null)
            {
                m_Host.PlayEntitySound(ent, soundPath);
            }
        }

        private void HoldPower(ICombatEntity ent, ForcePower power, bool isHeld)
        {
            ForceData fd = ent.ps.fd;
            // A running hold needs no further check here; releasing its button stops it, and its
            // cost is charged by Upkeep during RunActivePowers.
            if (IsActive(fd, power))
            {
                if (!isHeld)
                {
                    ForcePowerStop(ent, power);
                }

                return;
            }

            if (!isHeld || !CanUseForcePower(ent, power))
            {
                return;
            }

            int level = fd.forcePowerLevel[(int)power];
            // Grip finds its target before spending, so it can fail without cost when no one is
            // aimed at.
            if (power == ForcePower.FP_GRIP)
            {
                ForceGripStart(ent, level);
                return;
            }

            // Lightning and drain pay their start cost and become active with no target check;
            // whom they hit is decided on each tick.
            Spend(fd, power);
            fd.forcePowersActive |= 1 << (int)power;
            // Setting the debounce to now makes the first Upkeep in this same frame charge one
            // interval immediately.
            fd.forcePowerDebounce[(int)power] = m_World.Time;
            bool isLightning = power == ForcePower.FP_LIGHTNING;
            m_Host.PlayTrackedSound(ent, ForceTrackChannel.TRACK_CHANNEL_4, isLightning ? k_LightningSound : k_DrainSound);
            m_Host.PlayTrackedSound(ent, ForceTrackChannel.TRACK_CHANNEL_3, isLightning ? k_LightningLoopSound : k_DrainLoopSound);
        }

        /// <summary>
        /// Holding the force button counts only while the power is selected, so the same button can
        /// hold grip, lightning or drain depending on the selection.
        /// </summary>
        private static bool IsHeld(ForceData fd, int buttons, int button, ForcePower power)
        {
            // Its own button, or the force button while the power is selected.
            return (buttons & button) != 0
                || ((buttons & CommandButtons.BUTTON_FORCEPOWER) != 0 && fd.forcePowerSelected == (int)power);
        }

        private void RunActivePowers(ICombatEntity ent, ForceClientState state)
        {
            ForceData fd = ent.ps.fd;
            int time = m_World.Time;
            for (int i = 0; i < k_PowerCount; i++)
            {
                ForcePower power = (ForcePower)i;
                if (!IsActive(fd, power))
                {
                    continue;
                }

                // A zero duration means the power has no expiry: held powers, levitation and heal
                // over time stay until stopped by their own rules.
                if (fd.forcePowerDuration[i] != 0 && time > fd.forcePowerDuration[i])
                {
                    ForcePowerStop(ent, power);
                    continue;
                }

                // Powers without a case here, like speed, protect, absorb and see, only wait for
                // their expiry.
                switch (power)
                {
                    case ForcePower.FP_HEAL:
                        HealTick(ent);
                        break;
                    case ForcePower.FP_GRIP:
                        GripTick(ent);
                        break;
                    case ForcePower.FP_LIGHTNING:
                        LightningTick(ent);
                        break;
                    case ForcePower.FP_DRAIN:
                        DrainTick(ent);
                        break;
                    case ForcePower.FP_RAGE:
                        RageTick(ent);
                        break;
                    case ForcePower.FP_TELEPATHY:
                        TelepathyTick(ent, state);
                        break;
                }
            }
        }

        /// <summary>
        /// One point per g_forceRegenTime ms (two with the force boon), never while a held power
        /// or rage runs.
        /// </summary>
        private void Regenerate(PlayerState ps)
        {
            ForceData fd = ps.fd;
            int time = m_World.Time;
            // A full pool, any held power or rage, or a debounce still in the future means no
            // point this frame.
            if (fd.forcePower >= fd.forcePowerMax
                || IsActive(fd, ForcePower.FP_GRIP) || IsActive(fd, ForcePower.FP_LIGHTNING)
                || IsActive(fd, ForcePower.FP_DRAIN) || IsActive(fd, ForcePower.FP_RAGE)
                || time < fd.forcePowerRegenDebounceTime)
            {
                return;
            }

            int amount = ps.powerups[(int)Powerup.PW_FORCE_BOON] != 0 ? 2 : 1;
            fd.forcePower = Mathf.Min(fd.forcePower + amount, fd.forcePowerMax);
            // Example: with a regen time of 200 ms, a player at 50 points gets 51 at this frame
            // and nothing more until 200 ms later.
            fd.forcePowerRegenDebounceTime = time + m_Rules.ForceRegenTime;
        }

        private void ForcePowerStop(ICombatEntity ent, ForcePower power)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            int time = m_World.Time;
            int index = (int)power;
            // The bit is cleared first, so the loop below no longer counts this power as a user of
            // its loop channel.
            fd.forcePowersActive &= ~(1 << index);
            fd.forcePowerDuration[index] = 0;
            switch (power)
            {
                case ForcePower.FP_HEAL:
                    fd.forceHealAmount = 0;
                    break;
                case ForcePower.FP_GRIP:
                    ReleaseGrip(ent);
                    // Grip, lightning and drain wait one second after stopping before HoldPower
                    // can start them again.
                    fd.forcePowerDebounce[index] = time + k_HoldReuseDelayMs;
                    break;
                case ForcePower.FP_LIGHTNING:
                case ForcePower.FP_DRAIN:
                    if (power == ForcePower.FP_DRAIN)
                    {
                        fd.forceDrainEntNum = k_NoEntity;
                    }

                    ps.activeForcePass = 0;
                    fd.forcePowerDebounce[index] = time + k_HoldReuseDelayMs;
                    break;
                case ForcePower.FP_TELEPATHY:
                    fd.forceMindtrickTargetIndex = 0;
                    fd.forceMindtrickTargetIndex2 = 0;
                    // Telepathy's debounce slot held its start time while it ran; zero here lets
                    // it be used again at once.
                    fd.forcePowerDebounce[index] = 0;
                    break;
                case ForcePower.FP_RAGE:
                    // Rage may not be used again for ten seconds after it ends, however it ended.
                    fd.forceRageRecoveryTime = time + k_RageRecoveryMs;
                    break;
            }

            ForceTrackChannel channel = LoopChannel(power);
            // Powers without a loop sound stop here with no sound change.
            if (channel == ForceTrackChannel.TRACK_CHANNEL_NONE)
            {
                return;
            }

            // A loop channel is shared, so it is muted only when no other power still uses it.
            for (int i = 0; i < k_PowerCount; i++)
            {
                if (IsActive(fd, (ForcePower)i) && LoopChannel((ForcePower)i) == channel)
                {
                    return;
                }
            }

            // Example: if rage and absorb both run on channel 3 and rage stops, absorb keeps the
            // channel playing; it is muted only once absorb stops too.
            m_Host.MuteTrackedSound(ent, channel);
        }

        private void StopAll(ICombatEntity ent)
        {
            // ForcePowerStop is called only for powers that are active, so powers already stopped
            // keep their debounce times.
            ForceData fd = ent.ps.fd;
            for (int i = 0; i < k_PowerCount; i++)
            {
                if (IsActive(fd, (ForcePower)i))
                {
                    ForcePowerStop(ent, (ForcePower)i);
                }
            }

            // Cleared even when nothing was active, so no beam stays drawn after death.
            ent.ps.activeForcePass = 0;
        }

        private static ForceTrackChannel LoopChannel(ForcePower power)
        {
            // Channel 3 is shared by rage, protect, absorb, lightning and drain, so the latest of
            // these to start decides what plays there.
            switch (power)
            {
                case ForcePower.FP_SPEED:
                    return ForceTrackChannel.TRACK_CHANNEL_2;
                case ForcePower.FP_RAGE:
                case ForcePower.FP_PROTECT:
                case ForcePower.FP_ABSORB:
                case ForcePower.FP_LIGHTNING:
                case ForcePower.FP_DRAIN:
                    return ForceTrackChannel.TRACK_CHANNEL_3;
                case ForcePower.FP_SEE:
                    return ForceTrackChannel.TRACK_CHANNEL_5;
                default:
                    return ForceTrackChannel.TRACK_CHANNEL_NONE;
            }
        }

        private void ForceHeal(ICombatEntity ent, int level)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            // Both the instant heal and the heal over time stop at this maximum.
            int maxHealth = ps.stats[(int)StatIndex.STAT_MAX_HEALTH];
            // Nothing to heal costs nothing.
            if (ent.Health >= maxHealth)
            {
                return;
            }

            Spend(fd, ForcePower.FP_HEAL);
            m_Host.PlayEntitySound(ent, k_HealSound);
            // Level 3 heals 50 at once, capped at the maximum, and never becomes active.
            if (s_HealIntervalMs[level] == 0)
            {
                m_Host.SetHealth(ent, Mathf.Min(ent.Health + s_HealAmount[level], maxHealth));
                return;
            }

            // Lower levels heal one point per interval until the amount is given or health is full.
            fd.forcePowersActive |= 1 << (int)ForcePower.FP_HEAL;
            fd.forceHealAmount = s_HealAmount[level];
            fd.forceHealTime = m_World.Time + s_HealIntervalMs[level];
        }

        private void HealTick(ICombatEntity ent)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            int maxHealth = ps.stats[(int)StatIndex.STAT_MAX_HEALTH];
            // Reads the current level each tick, so a level change while healing changes the pace.
            int interval = s_HealIntervalMs[fd.forcePowerLevel[(int)ForcePower.FP_HEAL]];
            int health = ent.Health;
            // Catches up on every interval passed since the last frame: at time 350 with the next
            // heal due at 100, three points are given and the next falls due at 400.
            while (interval > 0 && fd.forceHealAmount > 0 && health < maxHealth && m_World.Time >= fd.forceHealTime)
            {
                health++;
                fd.forceHealAmount--;
                fd.forceHealTime += interval;
            }

            // The host is called only when health actually changed, once per tick however many
            // points were given.
            if (health != ent.Health)
            {
                m_Host.SetHealth(ent, health);
            }

            // Also stops the power if the level has become 3, whose interval of 0 makes the loop
            // above give nothing.
            if (interval == 0 || fd.forceHealAmount <= 0 || health >= maxHealth)
            {
                ForcePowerStop(ent, ForcePower.FP_HEAL);
            }
        }

        /// <summary>
        /// Push and pull: level 1 takes the one target in the crosshair, higher levels everyone in
        /// a widening cone; doors and missiles in range answer too.
        /// </summary>
        private void ForceThrow(ICombatEntity self, ForcePower power, int level)
        {
            PlayerState ps = self.ps;
            ForceData fd = ps.fd;
            int time = m_World.Time;
            bool isPull = power == ForcePower.FP_PULL;
            // Ranges and speeds are in the table's units and converted to metres, the units the
            // world and the host work in.
            float range = Jk2Units.ToMeters(s_ThrowRangeUnits[level]);
            Vector3 forward = ForceMath.Forward(ps.viewangles);
            Spend(fd, power);
            // The reuse delay is set before targets are searched, so a throw that finds no one
            // still costs its points and its delay.
            fd.forcePowerDebounce[(int)power] = time + k_ThrowReuseDelayMs;
            ps.forceHandExtend = (int)(isPull ? HandExtend.HANDEXTEND_FORCEPULL : HandExtend.HANDEXTEND_FORCEPUSH);
            ps.forceHandExtendTime = time + k_ThrowHandExtendMs;
            // The caster's PW_DISINT_4 powerup holds the time until which the client draws the
            // push clouds.
            ps.powerups[(int)Powerup.PW_DISINT_4] = time + k_ThrowBlurMs;
            m_Host.PlayTrackedSound(self, ForceTrackChannel.TRACK_CHANNEL_1, isPull ? k_PullSound : k_PushSound);

            // Level 1 keeps only the best-aimed target; higher levels take everyone within the
            // cone of their level.
            FindTargets(self, range, s_ThrowConeDot[level], level == Jk2Constants.FORCE_LEVEL_1, true);
            for (int i = 0; i < m_Targets.Count; i++)
            {
                ThrowTarget(self, m_Targets[i], power, level);
            }

            // Doors get the non-player entity under the crosshair, found by a separate trace of
            // the same range.
            m_Host.ForceThrowDoors(self, forward, range, isPull, AimedEntity(self, range));
            // Missiles are thrown only once the host has set MissileTargets; before that this step
            // does nothing.
            MissileTargets?.ForceThrowMissiles(self, forward, range, isPull);
        }

        private void ThrowTarget(ICombatEntity self, ICombatEntity target, ForcePower power, int level)
        {
            PlayerState targetPs = target.ps;
            int time = m_World.Time;
            bool isPull = power == ForcePower.FP_PULL;
            // An absorbing target turns the throw into force points and feels nothing else.
            if (Absorbs(target, power, level))
            {
                return;
            }

            // A target who knows the same power at least as well, stands and faces the caster
            // holds its ground and answers with its own hand.
            if (targetPs.fd.forcePowerLevel[(int)power] >= level
                && targetPs.groundEntityNum != k_NoEntity
                && ForceMath.InFront(self.ps.origin, targetPs.origin, targetPs.viewangles, k_ResistFacingDot))
            {
                targetPs.forceHandExtend = (int)(isPull ? HandExtend.HANDEXTEND_FORCEPULL : HandExtend.HANDEXTEND_FORCEPUSH);
                targetPs.forceHandExtendTime = time + k_ThrowHandExtendMs;
                return;
            }

            Vector3 direction = targetPs.origin - self.ps.origin;
            // The push runs flat along the ground; height comes separately from the lift below.
            direction.y = 0f;
            PmoveMath.VectorNormalize(ref direction);
            if (isPull)
            {
                // Pull reverses the push direction, toward the caster.
                direction = -direction;
            }

            // Example: level 2 gives 384 units per second horizontally, converted to metres,
            // replacing the target's horizontal velocity.
            Vector3 velocity = direction * Jk2Units.ToMeters(s_ThrowSpeedUnits[level]);
            // An upward speed the target already has is kept if it is greater than the lift.
            velocity.y = Mathf.Max(targetPs.velocity.y, Jk2Units.ToMeters(k_ThrowLiftUnits));
            targetPs.velocity = velocity;
            targetPs.pm_time = k_KnockbackTimeMs;
            targetPs.pm_flags |= PmFlags.PMF_TIME_KNOCKBACK;
            // The caster is credited if the throw ends in a fall.
            targetPs.otherKiller = self.EntityNumber;
            targetPs.otherKillerTime = time + k_OtherKillerMs;
            targetPs.otherKillerDebounceTime = time + k_OtherKillerDebounceMs;
            // A target already knocked down is not knocked down again, so its knockdown time is
            // not extended.
            if (level >= Jk2Constants.FORCE_LEVEL_3 && targetPs.groundEntityNum != k_NoEntity && targetPs.forceHandExtend != (int)HandExtend.HANDEXTEND_KNOCKDOWN)
            {
                targetPs.forceHandExtend = (int)HandExtend.HANDEXTEND_KNOCKDOWN;
                targetPs.forceHandExtendTime = time + k_KnockdownMs;
                targetPs.forceDodgeAnim = 0;
            }

            // From level 2, pull takes a gun out of the target's hands.
            if (isPull && level >= Jk2Constants.FORCE_LEVEL_2 && targetPs.weapon > (int)Jk2Weapon.WP_SABER && targetPs.weapon < (int)Jk2Weapon.WP_EMPLACED_GUN)
            {
                // The gun flies along the flattened, reversed direction, toward the caster.
                m_Host.TossClientWeapon(target, direction, Jk2Units.ToMeters(k_WeaponPullSpeedUnits));
            }
        }

        /// <summary>
        /// The non-player entity the caster aims at within range, for the doors; none when the
        /// aim meets nothing or only the world.
        /// </summary>
        private int AimedEntity(ICombatEntity self, float range)
        {
            Vector3 eye = self.EyePosition;
            // The trace ignores the caster itself and stops on solid content.
            PmoveTrace tr = m_World.Trace(eye, Vector3.zero, Vector3.zero, eye + ForceMath.Forward(self.ps.viewangles) * range, self.EntityNumber, ContentFlags.MASK_SOLID);
            // Entity numbers from MAX_CLIENTS up to but not including the world are non-player
            // entities; a hit on a player or the world counts as none.
            bool isEntity = tr.fraction < 1f && tr.entityNum >= Jk2Constants.MAX_CLIENTS && tr.entityNum < Jk2Constants.ENTITYNUM_WORLD;
            return isEntity ? tr.entityNum : k_NoEntity;
        }

        private void ForceGripStart(ICombatEntity self, int level)
        {
            PlayerState ps = self.ps;
            ForceData fd = ps.fd;
            int time = m_World.Time;
            // Grip always takes the single best-aimed hostile target within the maximum grip
            // distance.
            FindTargets(self, Jk2Units.ToMeters(Jk2Constants.MAX_GRIP_DISTANCE), k_SingleTargetDot, true, true);
            if (m_Targets.Count == 0)
            {
                return;
            }

            ICombatEntity target = m_Targets[0];
            // The cost is paid before the absorb check, so an absorbed grip still costs the caster
            // and then gets the full reuse delay.
            Spend(fd, ForcePower.FP_GRIP);
            if (Absorbs(target, ForcePower.FP_GRIP, level))
            {
                fd.forcePowerDebounce[(int)ForcePower.FP_GRIP] = time + k_HoldReuseDelayMs;
                return;
            }

            // The grip target is recorded on the caster's state; the target learns of the grip
            // only through the fields written below.
            fd.forcePowersActive |= 1 << (int)ForcePower.FP_GRIP;
            fd.forceGripEntityNum = target.EntityNumber;
            fd.forceGripUseTime = time;
            fd.forceGripDamageDebounceTime = time + k_GripDamageIntervalMs;
            // The first upkeep falls 100 ms after the start, unlike lightning and drain which are
            // charged at once.
            fd.forcePowerDebounce[(int)ForcePower.FP_GRIP] = time + k_HoldIntervalMs;
            PlayerState targetPs = target.ps;
            targetPs.fd.forceGripStarted = time;
            targetPs.fd.forceGripSoundTime = time;
            targetPs.otherKiller = self.EntityNumber;
            targetPs.otherKillerTime = time + k_OtherKillerMs;
            targetPs.otherKillerDebounceTime = time + k_OtherKillerDebounceMs;
            // The target is held from the start frame, before the first tick.
            GripHold(self, target, level);
        }

        /// <summary>
        /// Level 1 holds the target where it stands; level 2 lifts it to the caster's eye height;
        /// level 3 also carries it along the caster's aim.
        /// </summary>
        private void GripHold(ICombatEntity self, ICombatEntity target, int level)
        {
            PlayerState ps = self.ps;
            PlayerState targetPs = target.ps;
            int time = m_World.Time;
            // Renewed on every hold, so if the grip stops, these poses run out within 200 ms.
            targetPs.fd.forceGripBeingGripped = time + k_HoldHandExtendMs;
            targetPs.forceHandExtend = (int)HandExtend.HANDEXTEND_CHOKE;
            targetPs.forceHandExtendTime = time + k_HoldHandExtendMs;
            ps.forceHandExtend = (int)HandExtend.HANDEXTEND_FORCEGRIP;
            ps.forceHandExtendTime = time + k_HoldHandExtendMs;
            ps.powerups[(int)Powerup.PW_DISINT_4] = time + k_ThrowBlurMs;
            if (level <= Jk2Constants.FORCE_LEVEL_1)
            {
                // Level 1 freezes the target where it stands and zeroes its velocity.
                targetPs.forceGripChangeMovetype = (int)PlayerMoveType.PM_FREEZE;
                targetPs.fd.forceGripCripple = 1;
                targetPs.velocity = Vector3.zero;
                return;
            }

            Vector3 eye = self.EyePosition;
            // Level 2 keeps the target's horizontal position and raises it to the caster's eye
            // height.
            Vector3 holdPoint = new Vector3(targetPs.origin.x, eye.y, targetPs.origin.z);
            if (level >= Jk2Constants.FORCE_LEVEL_3)
            {
                Vector3 offset = targetPs.origin - eye;
                offset.y = 0f;
                // Level 3 places the hold point along the caster's aim at the target's current
                // horizontal distance, so turning swings the target around the caster.
                holdPoint = eye + ForceMath.Forward(ps.viewangles) * offset.magnitude;
            }

            targetPs.forceGripChangeMovetype = (int)PlayerMoveType.PM_FLOAT;
            // The velocity is proportional to the remaining offset: 0.5 m from the hold point
            // gives 2 m/s, and the cap below limits large offsets.
            Vector3 velocity = (holdPoint - targetPs.origin) * k_GripPullRate;
            float maxSpeed = Jk2Units.ToMeters(k_GripMaxSpeedUnits);
            targetPs.velocity = velocity.magnitude > maxSpeed ? velocity.normalized * maxSpeed : velocity;
        }

        private void GripTick(ICombatEntity self)
        {
            PlayerState ps = self.ps;
            ForceData fd = ps.fd;
            int time = m_World.Time;
            int level = fd.forcePowerLevel[(int)ForcePower.FP_GRIP];
            // The target number is looked up fresh each tick, so a target whose entity is gone
            // yields null.
            ICombatEntity target = m_World.GetEntity(fd.forceGripEntityNum);
            // The grip breaks on a target that is gone, dead, out of reach or out of sight.
            if (target == null || !CanAffect(self, target, true) || !InReach(self, target, Jk2Units.ToMeters(Jk2Constants.MAX_GRIP_DISTANCE) * k_GripReleaseRangeScale))
            {
                ForcePowerStop(self, ForcePower.FP_GRIP);
                return;
            }

            // Upkeep has already stopped the grip when it returns -1; zero ticks still renews the
            // hold.
            if (Upkeep(self, ForcePower.FP_GRIP) < 0)
            {
                return;
            }

            GripHold(self, target, level);
            ForceData targetFd = target.ps.fd;
            if (time >= targetFd.forceGripSoundTime)
            {
                m_World.AddEvent(target, EntityEvent.EV_PREDEFSOUND, (int)ForcePredefinedSound.PDSOUND_FORCEGRIP);
                targetFd.forceGripSoundTime = time + k_GripSoundIntervalMs;
            }

            // Catches up on every second passed: at level 3, a 2.5 s grip deals 5 damage at 1 s
            // and again at 2 s.
            while (time >= fd.forceGripDamageDebounceTime)
            {
                fd.forceGripDamageDebounceTime += k_GripDamageIntervalMs;
                DamageTarget(self, target, s_GripDamage[level]);
            }
        }

        private void ReleaseGrip(ICombatEntity self)
        {
            PlayerState ps = self.ps;
            // The target is fetched before the number is cleared, so its state can still be reset
            // below.
            ICombatEntity target = m_World.GetEntity(ps.fd.forceGripEntityNum);
            ps.fd.forceGripEntityNum = k_NoEntity;
            // The caster's pose is cleared only if it is still the grip pose, so a pose set by
            // something else is left alone.
            if (ps.forceHandExtend == (int)HandExtend.HANDEXTEND_FORCEGRIP)
            {
                ps.forceHandExtend = (int)HandExtend.HANDEXTEND_NONE;
            }

            if (target == null)
            {
                return;
            }

            PlayerState targetPs = target.ps;
            targetPs.forceGripChangeMovetype = 0;
            targetPs.fd.forceGripBeingGripped = 0f;
            targetPs.fd.forceGripCripple = 0;
            // Likewise, only the choke pose is cleared from the target.
            if (targetPs.forceHandExtend == (int)HandExtend.HANDEXTEND_CHOKE)
            {
                targetPs.forceHandExtend = (int)HandExtend.HANDEXTEND_NONE;
            }
        }

        /// <summary>
        /// Levels 1 and 2 strike the one target in the crosshair far out, level 3 everyone in a
        /// wide cone within the lightning radius; struck players glow with the electric shell.
        /// </summary>
        private void LightningTick(ICombatEntity self)
        {
            int ticks = Upkeep(self, ForcePower.FP_LIGHTNING);
            // No interval passed this frame means no damage this frame; -1 means the pool ran dry
            // and the power has stopped.
            if (ticks <= 0)
            {
                return;
            }

            int level = self.ps.fd.forcePowerLevel[(int)ForcePower.FP_LIGHTNING];
            // Targets are searched anew every tick, so the beam follows the caster's aim.
            FindBeamTargets(self, level, k_NarrowLightningRangeUnits);
            for (int i = 0; i < m_Targets.Count; i++)
            {
                ICombatEntity target = m_Targets[i];
                if (Absorbs(target, ForcePower.FP_LIGHTNING, level))
                {
                    continue;
                }

                // Damage grows with the ticks paid for: level 2 over three intervals deals 2 times
                // 3 = 6.
                DamageTarget(self, target, s_LightningDamage[level] * ticks);
                target.ps.electrifyTime = m_World.Time + k_ElectrifyMs;
            }
        }

        /// <summary>
        /// Takes force points from the targets and gives them to the caster as health, up to its
        /// maximum.
        /// </summary>
        private void DrainTick(ICombatEntity self)
        {
            int ticks = Upkeep(self, ForcePower.FP_DRAIN);
            if (ticks <= 0)
            {
                return;
            }

            PlayerState ps = self.ps;
            ForceData fd = ps.fd;
            int time = m_World.Time;
            int level = fd.forcePowerLevel[(int)ForcePower.FP_DRAIN];
            FindBeamTargets(self, level, k_DrainRangeUnits);
            // The first target found is the one the client's drain beam is drawn to.
            fd.forceDrainEntNum = m_Targets.Count > 0 ? m_Targets[0].EntityNumber : k_NoEntity;
            for (int i = 0; i < m_Targets.Count; i++)
            {
                ICombatEntity target = m_Targets[i];
                ForceData targetFd = target.ps.fd;
                // The take is capped at what the target has: level 3 over two ticks wants 6
                // points, but a target holding 4 gives 4.
                int taken = Mathf.Min(s_DrainAmount[level] * ticks, targetFd.forcePower);
                // An empty target is skipped before the absorb check, so it is not credited with
                // points.
                if (taken <= 0 || Absorbs(target, ForcePower.FP_DRAIN, level))
                {
                    continue;
                }

                targetFd.forcePower -= taken;
                // The caster's health rises by the points taken, capped at its maximum; points
                // taken with full health are lost.
                int health = Mathf.Min(self.Health + taken, ps.stats[(int)StatIndex.STAT_MAX_HEALTH]);
                if (health > self.Health)
                {
                    m_Host.SetHealth(self, health);
                }

                // The target's own forceDrainTime spaces the drained events, apart from how often
                // points are taken.
                if (time >= targetFd.forceDrainTime)
                {
                    m_World.AddEvent(target, EntityEvent.EV_FORCE_DRAINED, 0);
                    targetFd.forceDrainTime = time + k_DrainedEventIntervalMs;
                }
            }
        }

        private void FindBeamTargets(ICombatEntity self, int level, float narrowRangeUnits)
        {
            // Level 3 takes every target within the lightning radius and a 60-degree cone; lower
            // levels take only the best-aimed target out to the narrow range given.
            if (level >= Jk2Constants.FORCE_LEVEL_3)
            {
                FindTargets(self, Jk2Units.ToMeters(Jk2Constants.FORCE_LIGHTNING_RADIUS), k_WideConeDot, false, true);
                return;
            }

            FindTargets(self, Jk2Units.ToMeters(narrowRangeUnits), k_SingleTargetDot, true, true);
        }

        private void RageTick(ICombatEntity ent)
        {
            PlayerState ps = ent.ps;
            int time = m_World.Time;
            // Rage burns one health point a second but never kills.
            while (time >= ps.forceRageDrainTime)
            {
                ps.forceRageDrainTime += k_RageDrainIntervalMs;
                if (ent.Health > 1)
                {
                    m_Host.SetHealth(ent, ent.Health - 1);
                }
            }
        }

        /// <summary>
        /// Hides the caster from the targets in view (bit n of the two target masks is client n);
        /// a target whose sight runs at least as strong sees through it.
        /// </summary>
        private void ForceTelepathy(ICombatEntity self, int level)
        {
            ForceData fd = self.ps.fd;
            // Level 1 tricks only the best-aimed target; higher levels trick everyone in the cone
            // of their level.
            FindTargets(self, Jk2Units.ToMeters(Jk2Constants.MAX_TRICK_DISTANCE), s_TelepathyConeDot[level], level == Jk2Constants.FORCE_LEVEL_1, true);
            int tricked = 0;
            int tricked2 = 0;
            for (int i = 0; i < m_Targets.Count; i++)
            {
                ICombatEntity target = m_Targets[i];
                ForceData targetFd = target.ps.fd;
                // Sight must be running, at a level at least that of the trick.
                bool seesThrough = IsActive(targetFd, ForcePower.FP_SEE) && targetFd.forcePowerLevel[(int)ForcePower.FP_SEE] >= level;
                if (seesThrough || Absorbs(target, ForcePower.FP_TELEPATHY, level))
                {
                    continue;
                }

                int clientNum = target.EntityNumber;
                // Client numbers decide the bit: client 3 sets bit 3 of the first mask, client 20
                // bit 4 of the second.
                if (clientNum < k_TrickBitsPerIndex)
                {
                    tricked |= 1 << clientNum;
                }
                else
                {
                    tricked2 |= 1 << (clientNum - k_TrickBitsPerIndex);
                }
            }

            // With no one to trick, nothing is spent.
            if (tricked == 0 && tricked2 == 0)
            {
                return;
            }

            // The start also spends the cost and sets the deactivate time; the masks are written
            // after it.
            StartDurationPower(self, ForcePower.FP_TELEPATHY, s_TelepathyDurationMs[level], k_DistractSound);
            fd.forceMindtrickTargetIndex = tricked;
            fd.forceMindtrickTargetIndex2 = tricked2;
            // While telepathy runs, its debounce slot holds the start time.
            fd.forcePowerDebounce[(int)ForcePower.FP_TELEPATHY] = m_World.Time;
        }

        private void TelepathyTick(ICombatEntity self, ForceClientState state)
        {
            ForceData fd = self.ps.fd;
            // Attacking breaks the trick.
            if (state.dangerTime > fd.forcePowerDebounce[(int)ForcePower.FP_TELEPATHY])
            {
                ForcePowerStop(self, ForcePower.FP_TELEPATHY);
                return;
            }

            // A tricked client that has left or died loses its bit, so the trick ends on its own
            // once no one alive is tricked.
            for (int clientNum = 0; clientNum < Jk2Constants.MAX_CLIENTS; clientNum++)
            {
                ICombatEntity target = m_World.GetEntity(clientNum);
                if (target == null || target.Health < 1)
                {
                    ClearTrickBit(fd, clientNum);
                }
            }

            if (fd.forceMindtrickTargetIndex == 0 && fd.forceMindtrickTargetIndex2 == 0)
            {
                ForcePowerStop(self, ForcePower.FP_TELEPATHY);
            }
        }

        private static void ClearTrickBit(ForceData fd, int clientNum)
        {
            // Numbers outside the client range are ignored, so removing a non-player entity
            // touches no mask.
            if (clientNum < 0 || clientNum >= Jk2Constants.MAX_CLIENTS)
            {
                return;
            }

            if (clientNum < k_TrickBitsPerIndex)
            {
                fd.forceMindtrickTargetIndex &= ~(1 << clientNum);
            }
            else
            {
                fd.forceMindtrickTargetIndex2 &= ~(1 << (clientNum - k_TrickBitsPerIndex));
            }
        }

        /// <summary>
        /// Team heal and team force give health or force points to the teammates in sight nearby
        /// that lack them; with no one in need nothing is spent.
        /// </summary>
        private void ForceTeamPower(ICombatEntity self, ForcePower power, int level)
        {
            // Below the team game types there are no teammates, so nothing happens and nothing is
            // spent.
            if (m_World.Gametype < Jk2Gametype.GT_TEAM)
            {
                return;
            }

            bool isHeal = power == ForcePower.FP_TEAM_HEAL;
            float radius = Jk2Units.ToMeters(k_TeamPowerRadiusUnits);
            // The list is filled here rather than by FindTargets because team powers need no aim,
            // only reach and need.
            m_Targets.Clear();
            IReadOnlyList<ICombatEntity> entities = m_World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ICombatEntity other = entities[i];
                // The friendly check accepts only living teammates in a team game, and InReach
                // requires them within the radius and in clear sight.
                if (!CanAffect(self, other, false) || !InReach(self, other, radius))
                {
                    continue;
                }

                PlayerState otherPs = other.ps;
                // Heal looks for teammates below their maximum health, force for teammates below
                // their maximum pool.
                bool isInNeed = isHeal ? other.Health < otherPs.stats[(int)StatIndex.STAT_MAX_HEALTH] : otherPs.fd.forcePower < otherPs.fd.forcePowerMax;
                if (isInNeed)
                {
                    m_Targets.Add(other);
                }
            }

            if (m_Targets.Count == 0)
            {
                return;
            }

            // Paid once for the whole group, however many teammates are helped.
            Spend(self.ps.fd, power);
            // Example: level 2 team heal gives each teammate 33 health, capped at its maximum.
            int amount = s_TeamPowerAmount[level];
            for (int i = 0; i < m_Targets.Count; i++)
            {
                ICombatEntity other = m_Targets[i];
                PlayerState otherPs = other.ps;
                if (isHeal)
                {
                    m_Host.SetHealth(other, Mathf.Min(other.Health + amount, otherPs.stats[(int)StatIndex.STAT_MAX_HEALTH]));
                }
                else
                {
                    otherPs.fd.forcePower = Mathf.Min(otherPs.fd.forcePower + amount, otherPs.fd.forcePowerMax);
                }

                m_World.AddEvent(other, EntityEvent.EV_TEAM_POWER, isHeal ? k_TeamPowerHeal : k_TeamPowerForce);
            }
        }

        /// <summary>
        /// Plays the force jump sound the movement code asks for, and ends levitation on landing.
        /// </summary>
        private void UpdateLevitation(ICombatEntity ent, ForceClientState state)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            // The movement code sets forceJumpSound when a force jump starts; it is consumed here
            // so the sound plays once.
            if (fd.forceJumpSound != 0)
            {
                fd.forceJumpSound = 0;
                m_World.AddEvent(ent, EntityEvent.EV_PREDEFSOUND, (int)ForcePredefinedSound.PDSOUND_FORCEJUMP);
                // Levitation is marked active on the jump frame and returns at once, so landing is
                // not checked in the same frame.
                fd.forcePowersActive |= 1 << (int)ForcePower.FP_LEVITATION;
                state.fjDidJump = true;
                return;
            }

            // The first frame on the ground after a force jump ends levitation.
            if (state.fjDidJump && ps.groundEntityNum != k_NoEntity)
            {
                state.fjDidJump = false;
                if (IsActive(fd, ForcePower.FP_LEVITATION))
                {
                    ForcePowerStop(ent, ForcePower.FP_LEVITATION);
                }
            }
        }

        /// <summary>
        /// Charges the held power its upkeep for every interval passed and returns how many passed;
        /// -1 when the pool ran dry and the power stopped.
        /// </summary>
        private int Upkeep(ICombatEntity ent, ForcePower power)
        {
            ForceData fd = ent.ps.fd;
            int time = m_World.Time;
            int ticks = 0;
            // Charges every interval passed since the debounce time: due at 1000, at time 1250 it
            // charges at 1000, 1100 and 1200, returns 3 and leaves the next due at 1300.
            while (time >= fd.forcePowerDebounce[(int)power])
            {
                if (fd.forcePower < k_HoldUpkeep)
                {
                    // The power stops as soon as a due interval cannot be paid, even if earlier
                    // intervals in the same call were paid.
                    ForcePowerStop(ent, power);
                    return -1;
                }

                fd.forcePower -= k_HoldUpkeep;
                fd.forcePowerDebounce[(int)power] += k_HoldIntervalMs;
                ticks++;
            }

            return ticks;
        }

        /// <summary>
        /// Levels come from the base each frame, raised to 3 for carried holocrons, for the Jedi
        /// Master and for the enlightenment of the player's side; a power that drops to 0 stops.
        /// </summary>
        private void ApplyLevels(ICombatEntity ent)
        {
            PlayerState ps = ent.ps;
            ForceData fd = ps.fd;
            Jk2Gametype gametype = m_World.Gametype;
            // Enlightenment counts only when its powerup matches the player's own side.
            bool isEnlightened = (fd.forceSide == Jk2Constants.FORCE_LIGHTSIDE && ps.powerups[(int)Powerup.PW_FORCE_ENLIGHTENED_LIGHT] != 0)
                || (fd.forceSide == Jk2Constants.FORCE_DARKSIDE && ps.powerups[(int)Powerup.PW_FORCE_ENLIGHTENED_DARK] != 0);
            int known = 0;
            for (int i = 0; i < k_PowerCount; i++)
            {
                int level = fd.forcePowerBaseLevel[i];
                // Only powers the table assigns to the player's side are raised by enlightenment;
                // holocrons raise only the carried power, and the Jedi Master gets level 3 in
                // every power.
                if ((gametype == Jk2Gametype.GT_HOLOCRON && ps.holocronsCarried[i] != 0f)
                    || (gametype == Jk2Gametype.GT_JEDIMASTER && ps.isJediMaster)
                    || (isEnlightened && m_Table.ForcePowerDarkLight((ForcePower)i) == fd.forceSide))
                {
                    level = Jk2Constants.FORCE_LEVEL_3;
                }

                // Levels are rebuilt from the base every call, so a bonus ends as soon as its
                // reason ends.
                fd.forcePowerLevel[i] = level;
                if (level > 0)
                {
                    known |= 1 << i;
                }
                else if (IsActive(fd, (ForcePower)i))
                {
                    // A power running when its level falls to 0 is stopped in the same pass.
                    ForcePowerStop(ent, (ForcePower)i);
                }
            }

            // The known mask is replaced whole, listing every power with a level above 0.
            fd.forcePowersKnown = known;
        }

        private static void UpdateSelection(ForceData fd, ForceClientState state, int requested)
        {
            // The client cycles its selection and sends it with every command; the server keeps
            // it only while it names a known, selectable power.
            state.selectedFP = requested;
            // A valid request from the client replaces the server's selection.
            if (IsSelectable(fd, requested))
            {
                fd.forcePowerSelected = requested;
                return;
            }

            // An invalid request leaves a valid current selection in place; only an invalid
            // current one is cycled forward to a known power.
            if (!IsSelectable(fd, fd.forcePowerSelected))
            {
                fd.forcePowerSelected = ForceSelection.Cycle(fd.forcePowersKnown, fd.forcePowerSelected, 1);
            }
        }

        private static bool IsSelectable(ForceData fd, int power)
        {
            // Levitation and the three saber powers are used by other code, so they can never be
            // selected, even when known.
            return power >= 0 && power < k_PowerCount
                && (fd.forcePowersKnown & (1 << power)) != 0
                && power != (int)ForcePower.FP_LEVITATION
                && power != (int)ForcePower.FP_SABERATTACK
                && power != (int)ForcePower.FP_SABERDEFEND
                && power != (int)ForcePower.FP_SABERTHROW;
        }

        /// <summary>
        /// The stance the player chose is kept across spawns and configuration changes, clamped to
        /// the saber attack level the player has now; a new player starts at that level.
        /// </summary>
        private static void RestoreSaberLevel(ForceData fd, ForceClientState state)
        {
            // Example: with saber attack 2 and a remembered stance of 3, the stance becomes 2;
            // with no remembered stance it becomes 2 as well.
            int maxLevel = Mathf.Max(fd.forcePowerLevel[(int)ForcePower.FP_SABERATTACK], Jk2Constants.FORCE_LEVEL_1);
            int wanted = state.saberLevel != 0 ? state.saberLevel : maxLevel;
            fd.saberAnimLevel = Mathf.Clamp(wanted, Jk2Constants.FORCE_LEVEL_1, maxLevel);
            fd.saberDrawAnimLevel = fd.saberAnimLevel;
        }

        private bool IsSaberOnly(Jk2Gametype gametype)
        {
            // Saber only when every gun from the pistol to the det pack is disabled.
            int disabled = gametype == Jk2Gametype.GT_TOURNAMENT ? m_Rules.DuelWeaponDisable : m_Rules.WeaponDisable;
            for (int weapon = (int)Jk2Weapon.WP_BRYAR_PISTOL; weapon <= (int)Jk2Weapon.WP_DET_PACK; weapon++)
            {
                // A single enabled gun in the range is enough to allow guns, and therefore no
                // saber-only legalization.
                if ((disabled & (1 << weapon)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fills m_Targets with the players in reach whose box the aim passes within minDot of,
        /// in sight of the caster; single keeps only the one closest to the aim.
        /// </summary>
        private void FindTargets(ICombatEntity self, float range, float minDot, bool single, bool hostile)
        {
            m_Targets.Clear();
            Vector3 eye = self.EyePosition;
            Vector3 forward = ForceMath.Forward(self.ps.viewangles);
            ICombatEntity best = null;
            // For a single target, the best so far starts at the limit and only a higher dot
            // replaces it, so on equal dots the first one found is kept.
            float bestDot = minDot;
            IReadOnlyList<ICombatEntity> entities = m_World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ICombatEntity other = entities[i];
                // Targets must pass the team and life rules and be within range and in clear sight
                // before their aim is measured.
                if (!CanAffect(self, other, hostile) || !InReach(self, other, range))
                {
                    continue;
                }

                // The aim is measured to the point of the box nearest the aim line, so a box the
                // crosshair rests on counts as dead ahead at any distance.
                m_Host.GetAbsBounds(other, out Vector3 absmin, out Vector3 absmax);
                Vector3 center = (absmin + absmax) * 0.5f;
                // The box centre is projected onto the aim line, never behind the eye; the box's
                // nearest point to that projection decides the angle.
                Vector3 aimPoint = eye + forward * Mathf.Max(Vector3.Dot(center - eye, forward), 0f);
                Vector3 nearest = Vector3.Max(absmin, Vector3.Min(absmax, aimPoint));
                // If the aim line passes through the box, the nearest point lies on the line and
                // the dot is 1, so the target counts as dead ahead.
                float dot = Vector3.Dot((nearest - eye).normalized, forward);
                if (dot < minDot)
                {
                    continue;
                }

                // Without single, every target that passes the cone is added in entity order.
                if (!single)
                {
                    m_Targets.Add(other);
                }
                else if (best == null || dot > bestDot)
                {
                    best = other;
                    bestDot = dot;
                }
            }

            if (best != null)
            {
                m_Targets.Add(best);
            }
        }

        /// <summary>
        /// Within range of the caster's eye (to the nearest point of the box) and with nothing
        /// solid between the eye and the box centre.
        /// </summary>
        private bool InReach(ICombatEntity self, ICombatEntity other, float range)
        {
            Vector3 eye = self.EyePosition;
            m_Host.GetAbsBounds(other, out Vector3 absmin, out Vector3 absmax);
            // Distance is measured to the nearest point of the box, so a large target reaches in
            // earlier than its centre.
            Vector3 nearest = Vector3.Max(absmin, Vector3.Min(absmax, eye));
            if ((nearest - eye).magnitude > range)
            {
                return false;
            }

            Vector3 center = (absmin + absmax) * 0.5f;
            // The visibility check comes before the trace, so a target out of view is rejected
            // without tracing.
            if (!m_Host.InPVS(eye, center))
            {
                return false;
            }

            // The trace ignores the caster and must reach the box centre unobstructed by solid
            // content.
            return m_World.Trace(eye, Vector3.zero, Vector3.zero, center, self.EntityNumber, ContentFlags.MASK_SOLID).fraction >= 1f;
        }

        /// <summary>
        /// Hostile powers reach living enemies (teammates only with friendly fire) that are not
        /// spawn-protected; friendly ones reach living teammates. A duel shuts out everyone but
        /// the two duellists.
        /// </summary>
        private bool CanAffect(ICombatEntity self, ICombatEntity other, bool hostile)
        {
            // Only living, in-use non-spectators can be affected, and never the caster itself.
            if (other == null || ReferenceEquals(other, self) || !other.IsInUse || other.Health < 1 || other.Team == Jk2Team.TEAM_SPECTATOR)
            {
                return false;
            }

            PlayerState otherPs = other.ps;
            if (otherPs.pm_type == (int)PlayerMoveType.PM_DEAD || otherPs.pm_type == (int)PlayerMoveType.PM_SPECTATOR)
            {
                return false;
            }

            // A duellist reaches only its opponent, and no one outside a duel reaches a duellist.
            if ((otherPs.duelInProgress && otherPs.duelIndex != self.EntityNumber) || (self.ps.duelInProgress && self.ps.duelIndex != other.EntityNumber))
            {
                return false;
            }

            // Teams exist only from the team game types up; in free-for-all types everyone counts
            // as an enemy.
            bool isTeammate = m_World.Gametype >= Jk2Gametype.GT_TEAM && other.Team == self.Team;
            if (!hostile)
            {
                return isTeammate;
            }

            // A hostile power reaches an enemy, or a teammate only when friendly fire is on, and
            // never a target flagged invulnerable.
            return (!isTeammate || m_World.FriendlyFire) && (otherPs.eFlags & EntityFlags.EF_INVULNERABLE) == 0;
        }

        /// <summary>
        /// A target with absorb running at least as strong as the incoming power takes it as force
        /// points instead of its effect.
        /// </summary>
        private bool Absorbs(ICombatEntity target, ForcePower power, int level)
        {
            ForceData targetFd = target.ps.fd;
            // Absorb must be running at a level at least that of the incoming power: absorb 2
            // stops level 1 and 2 powers but not level 3.
            if (!IsActive(targetFd, ForcePower.FP_ABSORB) || targetFd.forcePowerLevel[(int)ForcePower.FP_ABSORB] < level)
            {
                return false;
            }

            // The target gains what the incoming power costs at its level, capped at its maximum
            // pool.
            targetFd.forcePower = Mathf.Min(targetFd.forcePower + ForcePowerCosts.GetNeeded(level, power), targetFd.forcePowerMax);
            m_World.AddEvent(target, EntityEvent.EV_PREDEFSOUND, (int)ForcePredefinedSound.PDSOUND_ABSORBHIT);
            return true;
        }

        private void DamageTarget(ICombatEntity self, ICombatEntity target, int damage)
        {
            // Every force damage from this system goes through here, with no direction, at the
            // target's origin, ignoring armour and credited to the caster.
            DamageRequest request = default;
            request.target = target;
            request.attacker = self;
            request.direction = Vector3.zero;
            request.point = target.ps.origin;
            request.damage = damage;
            request.dflags = DamageFlags.DAMAGE_NO_ARMOR;
            request.mod = MeansOfDeath.MOD_FORCE_DARK;
            m_World.Damage(in request);
        }

        private static void Spend(ForceData fd, ForcePower power)
        {
            // The cost is read at the power's current level, and the pool is floored at 0 rather
            // than going negative.
            fd.forcePower = Mathf.Max(fd.forcePower - ForcePowerCosts.GetNeeded(fd.forcePowerLevel[(int)power], power), 0);
        }

        private static bool IsActive(ForceData fd, ForcePower power)
        {
            // A power is running exactly when its bit in the active mask is set.
            return (fd.forcePowersActive & (1 << (int)power)) != 0;
        }

        private static bool IsDurationPower(ForcePower power)
        {
            // These are the powers that a second use switches off; heal can run over time but a
            // second use never stops it.
            return power == ForcePower.FP_SPEED || power == ForcePower.FP_TELEPATHY || power == ForcePower.FP_RAGE
                || power == ForcePower.FP_PROTECT || power == ForcePower.FP_ABSORB || power == ForcePower.FP_SEE;
        }
    }
}
