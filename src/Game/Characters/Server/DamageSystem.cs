/*
 * Resolves damage against server-side combat entities, from the first blocking checks through
 * armor, health, death, scoring and the pain feedback a client sees. Every entry point (direct
 * hits, RadiusDamage, FallDamage, drowning and lava or slime in WorldEffects) builds a
 * DamageRequest and goes through Damage, which filters and scales it, applies knockback and hands
 * it to InflictDamage. InflictDamage splits the damage between armor and health, applies force
 * protect and rage, and calls KillTarget when health reaches zero or below; KillTarget then runs
 * BodyDie for corpses or PlayerDie for live players. Per-entity mutable data lives in
 * CombatClientState records keyed by entity number and created on first use by GetClientState,
 * which every method shares. InflictDamage adds to the damage_blood, damage_armor and
 * damage_knockback counters, and a later DamageFeedback call turns them into pain events and
 * clears them.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Holds per-entity CombatClientState records and a pool of reusable lists across calls. The
    /// numbered constants below are either indices into PlayerState arrays (stats, persistant,
    /// powerups) or bit masks tested against its flag fields.
    /// </summary>
    public sealed class DamageSystem
    {
        const int k_ChannelWeapon = 2;
        const int k_RespawnDelay = 1000;
        const int k_GibHealth = -40;
        const int k_DisintegrationDelay = 2000;
        const int k_CarnageRewardTime = 3000;
        const int k_RewardSpriteTime = 2000;
        const int k_PlayerEventGauntletReward = 2;
        const int k_DeathEventCount = 3;
        const float k_DeadMaxsY = -0.2032f;
        /// <summary>
        /// Mask cleared from eFlags in AwardAttacker before one award flag is set, so only the
        /// newest award flag stays set.
        /// </summary>
        const int k_AwardFlags = 231496;

        /// <summary>
        /// Cycles 0, 1, 2 across all deaths handled by this instance, so successive deaths emit
        /// EV_DEATH1, EV_DEATH1 + 1 and EV_DEATH1 + 2 in turn.
        /// </summary>
        int m_DeathEventCycle;

        /// <summary>
        /// Sentinel results of PickDeathAnim, kept negative so PlayDeath's "below 1" test maps both
        /// to animation 0.
        /// </summary>
        const int k_NoDeathAnim = -1;
        const int k_AlreadyDying = -2;
        /// <summary>
        /// Dismemberment needs at least this much damage and a roll from Irand(0, 100), which has
        /// 101 possible values.
        /// </summary>
        const int k_MinDismemberDamage = 20;
        const int k_MaxDismemberRoll = 100;
        const float k_HitQuadTorsoDepth = 0.508f;
        const int k_VerticalStride = 25;
        const int k_ForwardStride = 5;
        const int k_MaxFeetIndex = 10;
        const int k_MaxLegsIndex = 50;
        const int k_MaxHealth = 100;
        /// <summary>
        /// Spawn stats relative to k_MaxHealth 100: health 125 and armor 25.
        /// </summary>
        const double k_SpawnHealthScale = 1.25;
        const double k_SpawnArmorScale = 0.25;
        /// <summary>
        /// A fall must exceed delta 44 to hurt; damage is delta * 0.16 truncated, so delta 60 deals
        /// 9.
        /// </summary>
        const int k_MinFallDelta = 44;
        const double k_FallDamageScale = 0.16;
        const int k_SilentPainTime = 200;
        /// <summary>
        /// waterlevel 3 means fully submerged. Air lasts 10 s with the suit and 12 s after
        /// surfacing; drown damage then rises by 2 every second, up to 15.
        /// </summary>
        const int k_FullyUnderwater = 3;
        const int k_SuitAirTime = 10000;
        const int k_SurfaceAirTime = 12000;
        const int k_DrownInterval = 1000;
        const int k_DrownDamageStep = 2;
        const int k_MaxDrownDamage = 15;
        /// <summary>
        /// Lava and slime damage scale with waterlevel, so lava deals 30, 60 or 90 at levels 1 to
        /// 3.
        /// </summary>
        const int k_LavaDamagePerLevel = 30;
        const int k_SlimeDamagePerLevel = 10;
        const string k_GurpSound1 = "sound/player/gurp1.wav";
        const string k_GurpSound2 = "sound/player/gurp2.wav";
        const int k_MaxDamageCount = 255;

        /// <summary>
        /// 255 in both damage angles marks world damage. Other angles are scaled by 256/360 so a
        /// full turn fits 0..255.
        /// </summary>
        const int k_WorldDamageAngle = 255;
        const float k_DamageAngleScale = 256f / 360f;
        const int k_MinPainInterval = 500;
        const int k_PainDebounce = 700;
        const int k_DamageTypeHealth = 0;
        const int k_DamageTypeShield = 1;
        const int k_DamageTypeShieldAndHealth = 2;

        const float k_MinRadius = 0.0254f;
        const float k_RadiusKnockbackLift = 0.6096f;
        const float k_CanDamageOffset = 0.38099998f;
        const float k_LinkEpsilon = 0.0254f;
        const float k_FullCircle = 360f;
        const float k_StraightUpPitch = 90f;
        const float k_StraightDownPitch = 270f;
        const double k_RadiansToDegrees = 57.29577951308232;

        /// <summary>
        /// Knockback velocity is Knockback rule * amount / 200, with the amount capped at 200.
        /// </summary>
        const float k_KnockbackMass = 200f;
        const int k_MaxKnockback = 200;
        const int k_MinKnockbackTime = 50;
        const int k_MaxKnockbackTime = 200;
        /// <summary>
        /// An attacker who knocks a player back is remembered for 5000 ms, so a fall or crush in
        /// that window is credited to them.
        /// </summary>
        const int k_OtherKillerDuration = 5000;
        const int k_OtherKillerDebounce = 100;
        const float k_GravityKnockbackScale = 0.8f;
        const float k_GravityKnockbackLift = 1.5f;
        const double k_HalfDamage = 0.5;
        const int k_HandicapBase = 100;
        const double k_ArmorProtection = 0.5;
        const double k_ArmorReductionFactor = 0.5;
        const int k_Demp2HealthDivisor = 3;
        const int k_MinHealth = -999;

        /// <summary>
        /// k_PersAttackeeArmor stores health shifted left by 8 bits, ORed with armor.
        /// </summary>
        const int k_AttackeeHealthShift = 8;

        const int k_PredefinedSoundProtectHit = 1;

        const int k_StatHealth = 0;
        const int k_StatArmor = 5;
        const int k_StatDeadYaw = 6;
        const int k_StatMaxHealth = 8;

        const int k_PersHits = 1;
        const int k_PersPlayerEvents = 5;
        const int k_PersAttacker = 6;
        const int k_PersAttackeeArmor = 7;
        const int k_PersKilled = 8;
        const int k_PersExcellentCount = 10;
        const int k_PersGauntletFragCount = 13;

        const int k_PowerupBattlesuit = 2;
        const int k_PowerupYsalamiri = 14;

        const int k_EntityFlagDead = 1;
        const int k_EntityFlagAwardExcellent = 8;
        const int k_EntityFlagAwardGauntlet = 64;
        const int k_EntityFlagDisintegration = 33554432;
        const int k_EntityFlagInvulnerable = 67108864;

        const int k_FlagGodMode = 16;
        const int k_FlagNoKnockback = 2048;

        const int k_DamageRadius = 1;
        const int k_DamageNoArmor = 2;
        const int k_DamageNoKnockback = 4;
        const int k_DamageNoProtection = 8;
        const int k_DamageHalfAbsorb = 1024;
        const int k_DamageHalfArmorReduction = 2048;

        const int k_ContentsLava = 2;
        const int k_ContentsSlime = 131072;
        const int k_ContentsCorpse = 512;

        const int k_SightTraceMask = 1023;
        const int k_SightTraceCollision = 1;

        const int k_PmDead = 4;
        const int k_PmFlagTimeKnockback = 64;
        const int k_AnimToggleBit = 2048;

        const int k_MaxClients = 32;
        const int k_EntityNumWorld = 1022;

        const int k_SaberFootDeathAnim = 9;
        const int k_CollapseDeathAnim = 18;
        const int k_HeavyHeadDeathAnim = 12;

        /// <summary>
        /// Indexed by damage band in PickSideDeath: 0 for at most a quarter of max health, 1 for at
        /// most half, 2 for at most three quarters, and 3 (or a random earlier entry) above that.
        /// </summary>
        static readonly Jk2Anim[] s_RightSideDeaths =
        {
            Jk2Anim.BOTH_DEATH9,
            Jk2Anim.BOTH_DEATH3,
            Jk2Anim.BOTH_DEATH6,
            Jk2Anim.BOTH_DEATH8
        };

        static readonly Jk2Anim[] s_LeftSideDeaths =
        {
            Jk2Anim.BOTH_DEATH11,
            Jk2Anim.BOTH_DEATH7,
            Jk2Anim.BOTH_DEATH12,
            Jk2Anim.BOTH_DEATH14
        };

        /// <summary>
        /// Four corners in the horizontal x/z plane around the target's bounds center, tried by
        /// CanDamage when the straight line to the center is blocked.
        /// </summary>
        static readonly Vector3[] s_CanDamageOffsets =
        {
            new Vector3(-k_CanDamageOffset, 0f, k_CanDamageOffset),
            new Vector3(k_CanDamageOffset, 0f, k_CanDamageOffset),
            new Vector3(-k_CanDamageOffset, 0f, -k_CanDamageOffset),
            new Vector3(k_CanDamageOffset, 0f, -k_CanDamageOffset)
        };

        /// <summary>
        /// Force protect tables indexed by protect level 1..3. Index 0 is used for out-of-range
        /// levels: it costs nothing, absorbs nothing and caps nothing.
        /// </summary>
        static readonly float[] s_ProtectForceCost = { 0f, 1f, 0.5f, 0.25f };

        static readonly float[] s_ProtectAbsorb = { 0f, 0.4f, 0.6f, 0.8f };

        static readonly int[] s_ProtectMaxTake = { int.MaxValue, 100, 200, 400 };

        readonly ICombatWorld m_World;
        readonly CombatRules m_Rules;
        readonly ICombatHost m_Host;
        readonly System.Random m_Random;
        /// <summary>
        /// Lists are popped rather than shared, so a nested RadiusDamage call gets its own list.
        /// RadiusDamage clears each list and pushes it back in its finally block.
        /// </summary>
        readonly Stack<List<ICombatEntity>> m_TargetListPool = new Stack<List<ICombatEntity>>();
        /// <summary>
        /// Filled on demand by GetClientState. An entry is dropped only by RemoveClientState.
        /// </summary>
        readonly Dictionary<int, CombatClientState> m_ClientStates = new Dictionary<int, CombatClientState>();

        public DamageSystem(ICombatWorld world, CombatRules rules, ICombatHost host, System.Random random)
        {
            m_World = world ?? throw new ArgumentNullException(nameof(world));
            m_Rules = rules ?? throw new ArgumentNullException(nameof(rules));
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
            m_Random = random ?? throw new ArgumentNullException(nameof(random));
        }

        /// <summary>
        /// Creates a default CombatClientState the first time any entity number is seen, so callers
        /// never receive null. Read-only checks such as takedamage also create an entry.
        /// </summary>
        public CombatClientState GetClientState(int entityNumber)
        {
            if (!m_ClientStates.TryGetValue(entityNumber, out var state))
            {
                state = new CombatClientState();
                m_ClientStates.Add(entityNumber, state);
            }

            return state;
        }

        /// <summary>
        /// The next GetClientState call for this number starts again from a fresh default state.
        /// </summary>
        public void RemoveClientState(int entityNumber) => m_ClientStates.Remove(entityNumber);

        /// <summary>
        /// Checks run in order: takedamage or duel protection, target rage (halves), intermission,
        /// attacker handicap, noclip, knockback, protection, battlesuit. Then come hit counting,
        /// self-damage halving and a minimum of 1. A blocked result still carries the knockback
        /// applied before the protection check. Example: damage 30 from an attacker with max health
        /// 80 gives 30 * 80 / 100 = 24.
        /// </summary>
        public DamageResult Damage(in DamageRequest request)
        {
            var target = request.target;
            var self = target ?? throw new ArgumentException("DamageRequest.target fehlt.", nameof(request));
            var attacker = request.attacker;
            var targetState = GetClientState(self.EntityNumber);
            var blockedResult = new DamageResult
            {
                wasBlocked = true
            };
            var dflags = request.dflags;
            var damage = request.damage;

            // A null attacker skips the duel test, so world damage can still reach duelists.
            if (!targetState.takedamage || IsDuelProtected(self, attacker, request.mod))
                return blockedResult;

            // Integer truncation: 5 becomes 2.
            if (IsForcePowerActive(self.ps, ForcePower.FP_RAGE))
                damage = (int)(damage * 0.5);

            if (m_Host.IsIntermissionQueued)
                return blockedResult;

            // Integer arithmetic: the product is formed before dividing by 100, so damage 7 with
            // max health 50 gives 3.
            if (attacker != null && !ReferenceEquals(attacker, self))
                damage = damage * attacker.ps.stats[k_StatMaxHealth] / k_HandicapBase;

            if (targetState.noclip)
                return blockedResult;

            // request is an in parameter, so the direction is copied before Normalize. A zero
            // direction switches knockback off instead of being normalized.
            var direction = request.direction;
            if (IsNullVector(direction))
                dflags |= k_DamageNoKnockback;
            else
                direction.Normalize();

            // Knockback is pushed before the protection check, so god mode, team and spawn
            // protection still let the target be shoved.
            blockedResult.knockback = ApplyDamageKnockback(self, attacker, direction, damage, dflags);

            if ((dflags & k_DamageNoProtection) == 0 && IsProtected(self, attacker))
                return blockedResult;

            // Radius and falling damage are fully blocked here, and other damage is halved. The
            // battlesuit event is emitted on every hit either way.
            if (self.ps.powerups[k_PowerupBattlesuit] != 0)
            {
                m_World.AddEvent(self, EntityEvent.EV_POWERUP_BATTLESUIT, 0);
                if ((dflags & k_DamageRadius) != 0 ||
                    request.mod == MeansOfDeath.MOD_FALLING)
                    return blockedResult;

                damage = (int)(damage * k_HalfDamage);
            }

            // Runs before the self-damage halving and the minimum-1 clamp, using the target's
            // health before this hit.
            CountAttackerHit(self, attacker);

            if (ReferenceEquals(self, attacker))
                damage = (int)(damage * k_HalfDamage);

            // Any request that gets past the blocks deals at least 1, even one that started at 0.
            if (damage < 1)
                damage = 1;

            return InflictDamage(request, direction, damage, blockedResult);
        }

        /// <summary>
        /// Returns the damage armor absorbed, which can exceed the armor actually removed. Example:
        /// damage 30 and armor 20 absorb 20. With half-absorb set, ceil(30 * 0.5) = 15 is absorbed;
        /// with half-armor-reduction also set, only (int)(15 * 0.5) = 7 armor is lost.
        /// </summary>
        public int CheckArmor(ICombatEntity ent, int damage, int dflags)
        {
            if (damage == 0 || ent == null || (dflags & k_DamageNoArmor) != 0)
                return 0;

            var stats = ent.ps.stats;
            var armor = stats[k_StatArmor];
            var actualArmor = (dflags & k_DamageHalfAbsorb) != 0
                ? (int)Math.Ceiling(damage * k_ArmorReductionFactor)
                : damage;
            if (actualArmor >= armor)
                actualArmor = armor;

            if (actualArmor == 0)
                return 0;

            var armorTaken = (dflags & k_DamageHalfArmorReduction) != 0
                ? (int)(actualArmor * k_ArmorReductionFactor)
                : actualArmor;
            stats[k_StatArmor] -= armorTaken;
            return actualArmor;
        }

        /// <summary>
        /// Velocity is Knockback rule * knockback / 200, converted to meters. With gravity on, the
        /// horizontal push is scaled by 0.8 and the vertical part is replaced by dir.y * velocity *
        /// 1.5. Unlike ApplyDamageKnockback, this does not record an otherKiller.
        /// </summary>
        public void ApplyKnockback(ICombatEntity targ, Vector3 newDir, float knockback)
        {
            var ps = targ.ps;
            if (ps.usingATST)
                return;

            var velocity = Jk2Units.ToMeters(m_Rules.Knockback * knockback / k_KnockbackMass);
            Vector3 appliedVelocity;
            if (m_Rules.Gravity > 0f)
            {
                appliedVelocity = newDir * (velocity * k_GravityKnockbackScale);
                appliedVelocity.y = newDir.y * velocity * k_GravityKnockbackLift;
            }
            else
            {
                appliedVelocity = newDir * velocity;
            }

            ps.velocity += appliedVelocity;
            // Timer length is twice the knockback, clamped to 50..200 ms by StartKnockbackTimer.
            StartKnockbackTimer(ps, (int)(knockback * 2f));
        }

        /// <summary>
        /// Gametypes ordered below GT_TEAM never count as teams, and a null entity is never a
        /// teammate.
        /// </summary>
        public bool OnSameTeam(ICombatEntity ent1, ICombatEntity ent2)
        {
            if (ent1 == null || ent2 == null || m_World.Gametype < Jk2Gametype.GT_TEAM)
                return false;

            return ent1.Team == ent2.Team;
        }

        /// <summary>
        /// Scans every entity in the list without checking IsInUse, unlike GetJediMaster.
        /// </summary>
        public bool ThereIsAMaster()
        {
            var entities = m_World.Entities;
            for (var i = 0; i < entities.Count; i++)
            {
                if (entities[i].ps.isJediMaster)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if at least one target counted as an accurate hit under LogAccuracyHit, not
        /// whether any damage was dealt. Radius is clamped to at least k_MinRadius so the falloff
        /// divide stays away from zero.
        /// </summary>
        public bool RadiusDamage(
            Vector3 origin,
            ICombatEntity attacker,
            float damage,
            float radius,
            ICombatEntity ignore,
            MeansOfDeath mod)
        {
            if (radius < k_MinRadius)
                radius = k_MinRadius;

            var results = m_TargetListPool.Count > 0 ? m_TargetListPool.Pop() : new List<ICombatEntity>();
            var hitClient = false;

            try
            {
                // A broad cube test first; DamageInRadius then applies the exact distance and
                // line-of-sight checks.
                CollectEntitiesInBox(origin, radius, results);
                for (var i = 0; i < results.Count; i++)
                    hitClient |= DamageInRadius(results[i], origin, attacker, damage, radius, ignore, mod);
            }
            finally
            {
                results.Clear();
                m_TargetListPool.Push(results);
            }

            return hitClient;
        }

        /// <summary>
        /// Passes when the trace to the bounds center is clear or stops on the target itself. A
        /// corner trace passes only when fully clear: fraction 1, even if it would hit the target.
        /// </summary>
        public bool CanDamage(ICombatEntity targ, Vector3 origin)
        {
            var targetCenter = GetBoundsCenter(targ);
            var trace = TraceSight(origin, targetCenter);
            if (trace.fraction == 1f || trace.entityNum == targ.EntityNumber)
                return true;

            for (var i = 0; i < s_CanDamageOffsets.Length; i++)
            {
                trace = TraceSight(origin, targetCenter + s_CanDamageOffsets[i]);
                if (trace.fraction == 1f)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Zero-size box trace, so this is a ray test using the sight mask.
        /// </summary>
        PmoveTrace TraceSight(Vector3 start, Vector3 end) =>
            m_World.Trace(start, Vector3.zero, Vector3.zero, end, k_SightTraceMask, k_SightTraceCollision);

        /// <summary>
        /// Inclusive overlap test between a cube of half-size radius around origin and each in-use
        /// entity's bounds, expanded by the link epsilon in GetAbsBounds.
        /// </summary>
        void CollectEntitiesInBox(Vector3 origin, float radius, List<ICombatEntity> results)
        {
            var bounds = new Vector3(radius, radius, radius);
            var boxMin = origin - bounds;
            var boxMax = origin + bounds;
            var entities = m_World.Entities;
            for (var i = 0; i < entities.Count; i++)
            {
                var entity = entities[i];
                if (!entity.IsInUse)
                    continue;

                GetAbsBounds(entity, out var absMin, out var absMax);
                if (absMin.x <= boxMax.x && absMin.y <= boxMax.y && absMin.z <= boxMax.z &&
                    absMax.x >= boxMin.x && absMax.y >= boxMin.y && absMax.z >= boxMin.z)
                    results.Add(entity);
            }
        }

        /// <summary>
        /// Falloff is linear in the distance from origin to the nearest point of the target's box.
        /// Example: radius 100, distance 25, damage 80 gives 80 * 0.75 = 60. Accuracy is logged
        /// before Damage runs, so it uses the target's health before this hit.
        /// </summary>
        bool DamageInRadius(
            ICombatEntity ent,
            Vector3 origin,
            ICombatEntity attacker,
            float damage,
            float radius,
            ICombatEntity ignore,
            MeansOfDeath mod)
        {
            if (ReferenceEquals(ent, ignore) || !GetClientState(ent.EntityNumber).takedamage)
                return false;

            var distance = DistanceToBounds(ent, origin);
            if (distance >= radius || !CanDamage(ent, origin))
                return false;

            // distance is below radius here, so damageScale is in (0, 1]; it is 1 when origin lies
            // inside the box.
            var damageScale = 1f - distance / radius;
            var scaledDamage = damage * damageScale;
            var isAccurateHit = LogAccuracyHit(ent, attacker);
            // The push points from the blast toward the target's origin and is raised by 0.6096 on
            // y, so targets are also lifted.
            var dir = ent.ps.origin - origin;
            dir.y += k_RadiusKnockbackLift;
            var request = new DamageRequest
            {
                target = ent,
                attacker = attacker,
                direction = dir,
                point = origin,
                damage = (int)scaledDamage,
                dflags = k_DamageRadius,
                mod = mod
            };
            Damage(request);
            return isAccurateHit;
        }

        /// <summary>
        /// Per axis, measures how far origin lies outside the box on that axis (0 when inside the
        /// slab), then returns the length of that gap vector. Any point inside the box gives 0.
        /// </summary>
        float DistanceToBounds(ICombatEntity ent, Vector3 origin)
        {
            GetAbsBounds(ent, out var absMin, out var absMax);

            var delta = Vector3.zero;
            for (var axis = 0; axis < 3; axis++)
            {
                if (origin[axis] < absMin[axis])
                    delta[axis] = absMin[axis] - origin[axis];
                else if (origin[axis] > absMax[axis])
                    delta[axis] = origin[axis] - absMax[axis];
            }

            return delta.magnitude;
        }

        bool LogAccuracyHit(ICombatEntity target, ICombatEntity attacker)
        {
            if (attacker == null || ReferenceEquals(target, attacker) || !GetClientState(target.EntityNumber).takedamage)
                return false;

            // stats[0] is health (k_StatHealth). Dead targets and teammates do not count as
            // accurate hits.
            return target.ps.stats[0] > 0 && !OnSameTeam(target, attacker);
        }

        /// <summary>
        /// Bounds are the client state's mins and maxs around the current origin, grown by
        /// k_LinkEpsilon on every side.
        /// </summary>
        public void GetAbsBounds(ICombatEntity entity, out Vector3 absmin, out Vector3 absmax)
        {
            var state = GetClientState(entity.EntityNumber);
            var origin = entity.ps.origin;
            var linkEpsilon = new Vector3(k_LinkEpsilon, k_LinkEpsilon, k_LinkEpsilon);
            absmin = origin + state.mins - linkEpsilon;
            absmax = origin + state.maxs + linkEpsilon;
        }

        Vector3 GetBoundsCenter(ICombatEntity entity)
        {
            GetAbsBounds(entity, out var absMin, out var absMax);
            return (absMin + absMax) * 0.5f;
        }

        static bool IsNullVector(Vector3 vector) => vector.x == 0f && vector.y == 0f && vector.z == 0f;

        /// <summary>
        /// Yaw 0 points along +z, and yaw grows toward +x. Example: (1, 0, 0) gives atan2(-1, 0) =
        /// -90, which becomes 270 after wrapping and 360 - 270 = 90 after mirroring. This is the
        /// inverse of YawVectors. A vector with no horizontal part gives 0.
        /// </summary>
        static float VecToYaw(Vector3 vector)
        {
            var fx = vector.z;
            var fy = -vector.x;
            var yaw = 0f;
            if (fx != 0f || fy != 0f)
            {
                yaw = (float)(Math.Atan2(fy, fx) * k_RadiansToDegrees);
                if (yaw < 0f)
                    yaw += k_FullCircle;

                if (yaw != 0f)
                    yaw = k_FullCircle - yaw;
            }

            return yaw;
        }

        /// <summary>
        /// The x component of the result is the negated pitch, where pitch is wrapped to [0, 360).
        /// A purely vertical vector gets 90 (up) or 270 (down); the zero vector also takes the 270
        /// branch.
        /// </summary>
        static Vector3 VecToAngles(Vector3 vector)
        {
            float pitch;
            if (vector.x == 0f && vector.z == 0f)
            {
                pitch = vector.y > 0f ? k_StraightUpPitch : k_StraightDownPitch;
            }
            else
            {
                var fx = Math.Sqrt(vector.x * vector.x + vector.z * vector.z);
                pitch = (float)(Math.Atan2(vector.y, fx) * k_RadiansToDegrees);
                if (pitch < 0f)
                    pitch += k_FullCircle;
            }

            return new Vector3(-pitch, VecToYaw(vector), 0f);
        }

        /// <summary>
        /// Yaw 0 gives forward +z and right +x. Yaw 90 gives forward +x and right -z.
        /// </summary>
        static void YawVectors(float yaw, out Vector3 forward, out Vector3 right)
        {
            var radians = yaw * Mathf.Deg2Rad;
            var sy = Mathf.Sin(radians);
            var cy = Mathf.Cos(radians);

            forward = new Vector3(sy, 0f, cy);
            right = new Vector3(cy, 0f, -sy);
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so max + 1 makes both ends inclusive: Irand(0, 2)
        /// returns 0, 1 or 2.
        /// </summary>
        int Irand(int min, int max) => m_Random.Next(min, max + 1);

        /// <summary>
        /// Buckets the normalized direction from bounds center to the hit point along up, forward
        /// and right into indices 0..4 each, then combines them as vertical * 25 + forward * 5 +
        /// right (0..124). Example: a hit straight ahead gives up 2, forward 4, right 2, so 50 + 20
        /// + 2 = 72. That is not a hand, arm or head cell, and with udot 0 below 0.3 it resolves to
        /// HL_WAIST.
        /// </summary>
        public CombatHitLocation GetHitLocation(ICombatEntity target, Vector3 ppoint)
        {
            if (IsNullVector(ppoint))
                return CombatHitLocation.HL_NONE;

            // Uses the yaw stored in client state, while GetHitQuad uses the view angles.
            YawVectors(GetClientState(target.EntityNumber).currentYaw, out var forward, out var right);
            var bodyVec = ppoint - GetBoundsCenter(target);
            bodyVec.Normalize();

            var udot = Vector3.Dot(Vector3.up, bodyVec);
            var fdot = Vector3.Dot(forward, bodyVec);
            var rdot = Vector3.Dot(right, bodyVec);
            var verticalIndex = GridIndex(udot, 0.8f, 0.4f, -0.333f, -0.666f);
            var forwardIndex = GridIndex(fdot, 0.666f, 0.333f, -0.333f, -0.666f);
            var rightIndex = GridIndex(rdot, 0.666f, 0.333f, -0.333f, -0.666f);
            var hitLoc = verticalIndex * 25 + forwardIndex * 5 + rightIndex;
            var isRightSideHit = rdot > 0f;

            // Cells up to 10 lie in the lowest vertical band; up to 50 covers the rest of the two
            // lowest bands. Left or right follows only the sign of rdot.
            if (hitLoc <= 10)
                return isRightSideHit ? CombatHitLocation.HL_FOOT_RT : CombatHitLocation.HL_FOOT_LT;

            if (hitLoc <= 50)
                return isRightSideHit ? CombatHitLocation.HL_LEG_RT : CombatHitLocation.HL_LEG_LT;

            if (IsHandCell(hitLoc))
                return isRightSideHit ? CombatHitLocation.HL_HAND_RT : CombatHitLocation.HL_HAND_LT;

            if (IsArmCell(hitLoc))
                return isRightSideHit ? CombatHitLocation.HL_ARM_RT : CombatHitLocation.HL_ARM_LT;

            if (IsHeadCell(hitLoc))
                return CombatHitLocation.HL_HEAD;

            return GetTorsoLocation(udot, fdot, rdot);
        }

        /// <summary>
        /// Measured from eye height (origin plus viewheight). Above the eyes, |rightdot| over 0.3
        /// picks an arm and otherwise the head. Down to 0.508 below the eyes, the threshold drops
        /// to 0.1. Lower hits pick a leg, with rightdot exactly 0 going right.
        /// </summary>
        public DismemberLimb GetHitQuad(ICombatEntity self, Vector3 hitloc)
        {
            var ps = self.ps;
            var entityCenter = ps.origin;
            entityCenter.y += Jk2Units.ToMeters(ps.viewheight);

            var impactVector = hitloc - entityCenter;
            impactVector.y = 0f;
            impactVector.Normalize();

            YawVectors(ps.viewangles.y, out _, out var right);
            var rightdot = Vector3.Dot(right, impactVector);
            var height = hitloc.y - entityCenter.y;
            if (height > 0f)
                return GetUpperBodyLimb(rightdot, 0.3f);

            if (height > -k_HitQuadTorsoDepth)
                return GetUpperBodyLimb(rightdot, 0.1f);

            return rightdot < 0f ? DismemberLimb.G2_MODELPART_LLEG : DismemberLimb.G2_MODELPART_RLEG;
        }

        /// <summary>
        /// With Dismember 50, rolls 0..50 pass, so 51 of 101. A value of 100 or more always passes
        /// the roll. Damage under 20 never dismembers. Head, torso and unresolved locations fall
        /// back to GetHitQuad.
        /// </summary>
        public bool CheckForDismemberment(ICombatEntity ent, Vector3 point, int damage, out DismemberLimb limb)
        {
            limb = default;
            // Short-circuiting means no random number is drawn when the rule is 0.
            if (m_Rules.Dismember == 0 || Irand(0, k_MaxDismemberRoll) > m_Rules.Dismember ||
                damage < k_MinDismemberDamage)
                return false;

            switch (GetHitLocation(ent, point))
            {
                case CombatHitLocation.HL_FOOT_RT:
                case CombatHitLocation.HL_LEG_RT:
                    limb = DismemberLimb.G2_MODELPART_RLEG;
                    break;
                case CombatHitLocation.HL_FOOT_LT:
                case CombatHitLocation.HL_LEG_LT:
                    limb = DismemberLimb.G2_MODELPART_LLEG;
                    break;
                case CombatHitLocation.HL_WAIST:
                    limb = DismemberLimb.G2_MODELPART_WAIST;
                    break;
                case CombatHitLocation.HL_ARM_RT:
                case CombatHitLocation.HL_HAND_RT:
                    limb = DismemberLimb.G2_MODELPART_RARM;
                    break;
                case CombatHitLocation.HL_ARM_LT:
                case CombatHitLocation.HL_HAND_LT:
                    limb = DismemberLimb.G2_MODELPART_LARM;
                    break;
                default:
                    limb = GetHitQuad(ent, point);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Thresholds must be given in descending order, and each comparison is strict, so a dot
        /// exactly on a threshold falls into the lower bucket.
        /// </summary>
        static int GridIndex(float dot, float fourth, float third, float second, float first)
        {
            if (dot > fourth)
                return 4;

            if (dot > third)
                return 3;

            if (dot > second)
                return 2;

            return dot > first ? 1 : 0;
        }

        static bool IsHandCell(int hitLoc) =>
            hitLoc == 56 || hitLoc == 60 || hitLoc == 61 || hitLoc == 65 || hitLoc == 66 || hitLoc == 70;

        static bool IsArmCell(int hitLoc) =>
            hitLoc == 83 || hitLoc == 87 || hitLoc == 88 || hitLoc == 92 || hitLoc == 93 || hitLoc == 97;

        /// <summary>
        /// Only the top vertical band (100..124), with forward index 1..3 and right index 2..4,
        /// counts as head.
        /// </summary>
        static bool IsHeadCell(int hitLoc) =>
            hitLoc >= 107 && hitLoc <= 109 ||
            hitLoc >= 112 && hitLoc <= 114 ||
            hitLoc >= 117 && hitLoc <= 119;

        /// <summary>
        /// Hits low on the torso are waist. Behind the body splits at |rdot| 0.4 and in front at
        /// 0.3. A frontal hit near the middle returns HL_NONE, which PickDeathAnim turns into
        /// k_NoDeathAnim.
        /// </summary>
        static CombatHitLocation GetTorsoLocation(float udot, float fdot, float rdot)
        {
            if (udot < 0.3f)
                return CombatHitLocation.HL_WAIST;

            if (fdot < 0f)
            {
                if (rdot > 0.4f)
                    return CombatHitLocation.HL_BACK_RT;

                return rdot < -0.4f ? CombatHitLocation.HL_BACK_LT : CombatHitLocation.HL_BACK;
            }

            if (rdot > 0.3f)
                return CombatHitLocation.HL_CHEST_RT;

            return rdot < -0.3f ? CombatHitLocation.HL_CHEST_LT : CombatHitLocation.HL_NONE;
        }

        static DismemberLimb GetUpperBodyLimb(float rightdot, float armThreshold)
        {
            if (rightdot > armThreshold)
                return DismemberLimb.G2_MODELPART_RARM;

            return rightdot < -armThreshold ? DismemberLimb.G2_MODELPART_LARM : DismemberLimb.G2_MODELPART_HEAD;
        }

        /// <summary>
        /// Returns an animation value or a negative sentinel. The toggle bit is masked off legsAnim
        /// so a dying player is recognized whatever the bit's state. Standing still means exactly
        /// zero velocity.
        /// </summary>
        int PickDeathAnim(ICombatEntity self, Vector3 point, int damage, MeansOfDeath mod, CombatHitLocation hitLoc)
        {
            var ps = self.ps;
            var maxHealth = ps.stats[k_StatMaxHealth];
            var isStandingStill = ps.velocity.sqrMagnitude == 0f;

            if (hitLoc == CombatHitLocation.HL_NONE)
                hitLoc = GetHitLocation(self, point);

            if (IsDeathAnim((Jk2Anim)(ps.legsAnim & ~k_AnimToggleBit)))
                return k_AlreadyDying;

            switch (hitLoc)
            {
                case CombatHitLocation.HL_FOOT_RT:
                case CombatHitLocation.HL_FOOT_LT:
                    return mod == MeansOfDeath.MOD_SABER && Irand(0, 2) == 0
                        ? k_SaberFootDeathAnim
                        : (int)PickForwardDeath();

                case CombatHitLocation.HL_LEG_RT:
                case CombatHitLocation.HL_LEG_LT:
                    return (int)PickForwardDeath();

                case CombatHitLocation.HL_BACK:
                    return isStandingStill ? k_CollapseDeathAnim : (int)PickForwardDeath();

                case CombatHitLocation.HL_BACK_RT:
                case CombatHitLocation.HL_CHEST_RT:
                case CombatHitLocation.HL_ARM_RT:
                case CombatHitLocation.HL_HAND_RT:
                    return (int)PickSideDeath(damage, maxHealth, s_RightSideDeaths);

                case CombatHitLocation.HL_BACK_LT:
                case CombatHitLocation.HL_CHEST_LT:
                case CombatHitLocation.HL_ARM_LT:
                case CombatHitLocation.HL_HAND_LT:
                    return (int)PickSideDeath(damage, maxHealth, s_LeftSideDeaths);

                case CombatHitLocation.HL_WAIST:
                case CombatHitLocation.HL_CHEST:
                    return (int)PickCenterDeath(damage, maxHealth, isStandingStill);

                case CombatHitLocation.HL_HEAD:
                    // More than half of max health to the head selects the heavy head death, so
                    // with max 100, damage 51 picks it and 50 does not.
                    return damage > maxHealth * 0.5f
                        ? k_HeavyHeadDeathAnim
                        : k_CollapseDeathAnim;

                default:
                    return k_NoDeathAnim;
            }
        }

        /// <summary>
        /// Each of the three animations comes out with probability one third: one third from the
        /// first roll, then half of the remaining two thirds each.
        /// </summary>
        Jk2Anim PickForwardDeath()
        {
            if (Irand(0, 2) == 0)
                return Jk2Anim.BOTH_DEATH4;

            return Irand(0, 1) != 0 ? Jk2Anim.BOTH_DEATH15 : Jk2Anim.BOTH_DEATH5;
        }

        /// <summary>
        /// Example with max health 100: damage 25 gives index 0, 40 gives 1, 60 gives 2. Damage 90
        /// gives index 3 half the time and otherwise a random one of indices 0..2.
        /// </summary>
        Jk2Anim PickSideDeath(int damage, int maxHealth, Jk2Anim[] anims)
        {
            if (damage <= maxHealth * 0.25f)
                return anims[0];

            if (damage <= maxHealth * 0.5f)
                return anims[1];

            if (damage <= maxHealth * 0.75f)
                return anims[2];

            return Irand(0, 1) == 0 ? anims[Irand(0, 2)] : anims[3];
        }

        /// <summary>
        /// Low damage or standing still picks one of two stagger deaths at random; higher damage
        /// bands step to heavier animations.
        /// </summary>
        Jk2Anim PickCenterDeath(int damage, int maxHealth, bool isStandingStill)
        {
            if (damage <= maxHealth * 0.25f || isStandingStill)
                return Irand(0, 1) != 0 ? Jk2Anim.BOTH_DEATH19 : Jk2Anim.BOTH_DEATH18;

            if (damage <= maxHealth * 0.5f)
                return Jk2Anim.BOTH_DEATH2;

            if (damage <= maxHealth * 0.75f)
                return Irand(0, 1) != 0 ? Jk2Anim.BOTH_DEATH16 : Jk2Anim.BOTH_DEATH1;

            return Jk2Anim.BOTH_DEATH10;
        }

        static bool IsDeathAnim(Jk2Anim anim) => anim switch
        {
            Jk2Anim.BOTH_DEATH1 or Jk2Anim.BOTH_DEATH2 or Jk2Anim.BOTH_DEATH3 or Jk2Anim.BOTH_DEATH4 or
                Jk2Anim.BOTH_DEATH5 or Jk2Anim.BOTH_DEATH6 or Jk2Anim.BOTH_DEATH7 or Jk2Anim.BOTH_DEATH8 or
                Jk2Anim.BOTH_DEATH9 or Jk2Anim.BOTH_DEATH10 or Jk2Anim.BOTH_DEATH11 or Jk2Anim.BOTH_DEATH12 or
                Jk2Anim.BOTH_DEATH13 or Jk2Anim.BOTH_DEATH14 or Jk2Anim.BOTH_DEATH15 or Jk2Anim.BOTH_DEATH16 or
                Jk2Anim.BOTH_DEATH17 or Jk2Anim.BOTH_DEATH18 or Jk2Anim.BOTH_DEATH19 or
                Jk2Anim.BOTH_DEATHFORWARD1 or Jk2Anim.BOTH_DEATHFORWARD2 or
                Jk2Anim.BOTH_DEATHBACKWARD1 or Jk2Anim.BOTH_DEATHBACKWARD2 or
                Jk2Anim.BOTH_DEATH1IDLE or Jk2Anim.BOTH_LYINGDEATH1 or Jk2Anim.BOTH_STUMBLEDEATH1 or
                Jk2Anim.BOTH_FALLDEATH1 or Jk2Anim.BOTH_FALLDEATH1INAIR or Jk2Anim.BOTH_FALLDEATH1LAND or
                Jk2Anim.BOTH_DEAD1 or Jk2Anim.BOTH_DEAD2 or Jk2Anim.BOTH_DEAD3 or Jk2Anim.BOTH_DEAD4 or
                Jk2Anim.BOTH_DEAD5 or Jk2Anim.BOTH_DEAD6 or Jk2Anim.BOTH_DEAD7 or Jk2Anim.BOTH_DEAD8 or
                Jk2Anim.BOTH_DEAD9 or Jk2Anim.BOTH_DEAD10 or Jk2Anim.BOTH_DEAD11 or Jk2Anim.BOTH_DEAD12 or
                Jk2Anim.BOTH_DEAD13 or Jk2Anim.BOTH_DEAD14 or Jk2Anim.BOTH_DEAD15 or Jk2Anim.BOTH_DEAD16 or
                Jk2Anim.BOTH_DEAD17 or Jk2Anim.BOTH_DEAD18 or Jk2Anim.BOTH_DEAD19 or Jk2Anim.BOTH_DEADFORWARD1 or
                Jk2Anim.BOTH_DEADFORWARD2 or Jk2Anim.BOTH_DEADBACKWARD1 or Jk2Anim.BOTH_DEADBACKWARD2 or
                Jk2Anim.BOTH_LYINGDEAD1 or Jk2Anim.BOTH_STUMBLEDEAD1 or Jk2Anim.BOTH_FALLDEAD1LAND or
                Jk2Anim.BOTH_DEADFLOP1 => true,
            _ => false
        };

        /// <summary>
        /// Returns false without changes if the player is already dead or an intermission is
        /// running. The order matters: the other-killer lookup runs before pm_type becomes dead,
        /// and powerups are copied into killInfo before EnterCorpseState clears them. The killer
        /// number is forced to the world number for anything outside 0..31. state.pos1 must already
        /// hold the hit point, which KillTarget sets.
        /// </summary>
        public bool PlayerDie(
            ICombatEntity self,
            ICombatEntity inflictor,
            ICombatEntity attacker,
            int damage,
            MeansOfDeath meansOfDeath,
            out KillInfo killInfo)
        {
            killInfo = default;
            var ps = self.ps;
            if (ps.pm_type == k_PmDead || m_Host.IsIntermission)
                return false;

            var state = GetClientState(self.EntityNumber);
            var wasJediMaster = ps.isJediMaster;
            m_World.AddEvent(self, EntityEvent.EV_MUTE_SOUND, k_ChannelWeapon);
            ps.fd.forceDeactivateAll = 1;
            attacker = ResolveOtherKiller(self, attacker, meansOfDeath);
            ps.pm_type = k_PmDead;

            var killer = GetEntityNumber(attacker);
            if (killer < 0 || killer >= k_MaxClients)
                killer = k_EntityNumWorld;

            m_Host.BroadcastObituary(self, killer, meansOfDeath, wasJediMaster);
            // Unlike killer, this is not clamped to client numbers; a null attacker gives the
            // world number.
            state.enemy = GetEntityNumber(attacker);
            ps.persistant[k_PersKilled]++;
            if (ReferenceEquals(self, attacker))
                ps.fd.suicides++;

            killInfo.victim = self;
            killInfo.attacker = attacker;
            killInfo.killerEntityNumber = killer;
            killInfo.mod = meansOfDeath;
            killInfo.damage = damage;
            killInfo.wasJediMaster = wasJediMaster;
            killInfo.hitPoint = state.pos1;
            killInfo.victimPowerups = (int[])ps.powerups.Clone();

            AttributeKill(self, attacker, meansOfDeath, ref killInfo);
            EnterCorpseState(self, inflictor, attacker);
            PlayDeath(self, damage, meansOfDeath, ref killInfo);
            // Lowers the top of the box once the corpse state is set up.
            state.maxs.y = k_DeadMaxsY;
            m_Host.OnPlayerKilled(killInfo);
            return true;
        }

        /// <summary>
        /// Only crush, fall, trigger-hurt and unknown deaths with no attacker or a self attacker
        /// are reassigned, and only while otherKillerTime from ApplyDamageKnockback lies in the
        /// future. The lookup can itself return null.
        /// </summary>
        ICombatEntity ResolveOtherKiller(ICombatEntity self, ICombatEntity attacker, MeansOfDeath meansOfDeath)
        {
            var isEnvironmentKill = meansOfDeath == MeansOfDeath.MOD_CRUSH ||
                meansOfDeath == MeansOfDeath.MOD_FALLING ||
                meansOfDeath == MeansOfDeath.MOD_TRIGGER_HURT ||
                meansOfDeath == MeansOfDeath.MOD_UNKNOWN;

            if ((ReferenceEquals(attacker, self) || attacker == null) && isEnvironmentKill &&
                self.ps.otherKillerTime > m_World.Time)
                return m_World.GetEntity(self.ps.otherKiller);

            return attacker;
        }

        /// <summary>
        /// With no attacker, the victim is scored as culprit and a held Jedi master status is
        /// dropped with no recipient. Suicides and team kills charge the attacker through
        /// ScoreOwnDeath. Real kills score +1 (or follow the Jedi master rules) and then check
        /// awards. At most one score change is recorded in killInfo.
        /// </summary>
        void AttributeKill(ICombatEntity self, ICombatEntity attacker, MeansOfDeath meansOfDeath, ref KillInfo killInfo)
        {
            var gametype = m_World.Gametype;
            if (attacker == null)
            {
                ReleaseJediMasterSaber(self, null, ref killInfo);
                ScoreOwnDeath(self, self, ref killInfo);
                return;
            }

            GetClientState(attacker.EntityNumber).lastkilled_client = self.EntityNumber;
            killInfo.wasSuicide = ReferenceEquals(attacker, self);
            killInfo.wasTeamKill = !ReferenceEquals(attacker, self) && OnSameTeam(self, attacker);
            if (killInfo.wasSuicide || killInfo.wasTeamKill)
            {
                ScoreOwnDeath(self, attacker, ref killInfo);
                if (gametype == Jk2Gametype.GT_JEDIMASTER)
                    ReleaseJediMasterSaber(self, null, ref killInfo);

                return;
            }

            if (gametype == Jk2Gametype.GT_JEDIMASTER)
                ScoreJediMasterKill(self, attacker, ref killInfo);
            else
                SetScore(attacker, 1, ref killInfo);

            AwardAttacker(self, attacker, meansOfDeath);
        }

        /// <summary>
        /// In tournament, the victim's duel opponent gets +1 instead of the culprit losing 1,
        /// unless no valid opponent is found.
        /// </summary>
        void ScoreOwnDeath(ICombatEntity self, ICombatEntity culprit, ref KillInfo killInfo)
        {
            if (m_World.Gametype == Jk2Gametype.GT_TOURNAMENT)
            {
                var opponent = FindDuelOpponent(self, culprit);
                if (opponent != null)
                {
                    SetScore(opponent, 1, ref killInfo);
                    return;
                }
            }

            SetScore(culprit, -1, ref killInfo);
        }

        /// <summary>
        /// The opponent is whichever of the first two sorted clients is not the victim. The result
        /// is null if the victim is not among them, the number is not a client, the opponent is the
        /// culprit itself, or the entity is missing or not in use.
        /// </summary>
        ICombatEntity FindDuelOpponent(ICombatEntity self, ICombatEntity culprit)
        {
            var first = m_Host.GetSortedClient(0);
            var second = m_Host.GetSortedClient(1);
            var opponentNumber = -1;
            if (first == self.EntityNumber)
                opponentNumber = second;
            else if (second == self.EntityNumber)
                opponentNumber = first;

            if (opponentNumber < 0 || opponentNumber >= k_MaxClients || opponentNumber == culprit.EntityNumber)
                return null;

            var opponent = m_World.GetEntity(opponentNumber);
            if (opponent == null || !opponent.IsInUse)
                return null;

            return opponent;
        }

        /// <summary>
        /// If either side is the master, the attacker scores and the status passes to the attacker;
        /// the release only happens when the victim was the master. If neither is the master, the
        /// current master, if any, scores for the kill.
        /// </summary>
        void ScoreJediMasterKill(ICombatEntity self, ICombatEntity attacker, ref KillInfo killInfo)
        {
            if (attacker.ps.isJediMaster || self.ps.isJediMaster)
            {
                SetScore(attacker, 1, ref killInfo);
                ReleaseJediMasterSaber(self, attacker, ref killInfo);
                return;
            }

            var master = GetJediMaster();
            if (master != null)
                SetScore(master, 1, ref killInfo);
        }

        ICombatEntity GetJediMaster()
        {
            var entities = m_World.Entities;
            for (var i = 0; i < entities.Count; i++)
            {
                var entity = entities[i];
                if (entity.IsInUse && entity.ps.isJediMaster)
                    return entity;
            }

            return null;
        }

        /// <summary>
        /// Overwrites any earlier recipient, so the last call decides the score change.
        /// </summary>
        static void SetScore(ICombatEntity recipient, int delta, ref KillInfo killInfo)
        {
            killInfo.scoreRecipient = recipient;
            killInfo.scoreDelta = delta;
        }

        /// <summary>
        /// A null target means the status is released with no recipient.
        /// </summary>
        static void ReleaseJediMasterSaber(ICombatEntity self, ICombatEntity target, ref KillInfo killInfo)
        {
            if (!self.ps.isJediMaster)
                return;

            self.ps.isJediMaster = false;
            killInfo.isJediMasterSaberReleased = true;
            killInfo.jediMasterSaberTarget = target;
        }

        /// <summary>
        /// Both awards can fire on one kill. The excellent flag then replaces the gauntlet flag,
        /// since each clears the whole award mask. Excellent needs the previous kill less than 3000
        /// ms ago, and lastKillTime updates on every awarded kill.
        /// </summary>
        void AwardAttacker(ICombatEntity self, ICombatEntity attacker, MeansOfDeath meansOfDeath)
        {
            var now = m_World.Time;
            var attackerPs = attacker.ps;
            var attackerState = GetClientState(attacker.EntityNumber);
            if (meansOfDeath == MeansOfDeath.MOD_STUN_BATON)
            {
                attackerPs.persistant[k_PersGauntletFragCount]++;
                attackerPs.eFlags = (attackerPs.eFlags & ~k_AwardFlags) | k_EntityFlagAwardGauntlet;
                attackerState.rewardTime = now + k_RewardSpriteTime;
                // XOR toggles the bit, so every gauntlet kill changes the victim's event field,
                // even when the bit was already set.
                self.ps.persistant[k_PersPlayerEvents] ^= k_PlayerEventGauntletReward;
            }

            if (now - attackerState.lastKillTime < k_CarnageRewardTime)
            {
                attackerPs.persistant[k_PersExcellentCount]++;
                attackerPs.eFlags = (attackerPs.eFlags & ~k_AwardFlags) | k_EntityFlagAwardExcellent;
                attackerState.rewardTime = now + k_RewardSpriteTime;
            }

            attackerState.lastKillTime = now;
        }

        /// <summary>
        /// takedamage stays true so the corpse can be hit again and go through BodyDie. Pitch and
        /// roll are zeroed, and the view angles are copied from the client state angles;
        /// LookAtKiller writes only the dead-yaw stat.
        /// </summary>
        void EnterCorpseState(ICombatEntity self, ICombatEntity inflictor, ICombatEntity attacker)
        {
            var ps = self.ps;
            var state = GetClientState(self.EntityNumber);
            state.takedamage = true;
            state.isBody = true;
            state.contents = k_ContentsCorpse;
            ps.zoomMode = 0;
            state.angles.x = 0f;
            state.angles.z = 0f;
            LookAtKiller(self, inflictor, attacker);
            ps.viewangles = state.angles;
            Array.Clear(ps.powerups, 0, ps.powerups.Length);
            ps.eFlags |= k_EntityFlagDead;
        }

        /// <summary>
        /// The animation is chosen from pos1, the hit point KillTarget recorded. Saber deaths may
        /// add dismemberment. Health is raised to -39 so the corpse starts just above the gib
        /// threshold. respawnTime is set to now + 1000, which BodyDie later measures from.
        /// </summary>
        void PlayDeath(ICombatEntity self, int damage, MeansOfDeath meansOfDeath, ref KillInfo killInfo)
        {
            var ps = self.ps;
            var state = GetClientState(self.EntityNumber);
            var anim = PickDeathAnim(self, state.pos1, damage, meansOfDeath, CombatHitLocation.HL_NONE);
            if (anim < 1)
                anim = 0;

            if (meansOfDeath == MeansOfDeath.MOD_SABER)
                killInfo.hasDismemberment = CheckForDismemberment(self, state.pos1, damage, out killInfo.dismemberLimb);

            if (ps.stats[k_StatHealth] <= k_GibHealth)
                ps.stats[k_StatHealth] = k_GibHealth + 1;

            state.respawnTime = m_World.Time + k_RespawnDelay;
            SetDeathAnim(ps, anim);
            killInfo.deathAnim = (Jk2Anim)anim;
            m_World.AddEvent(self, EntityEvent.EV_DEATH1 + m_DeathEventCycle, killInfo.wasJediMaster ? 1 : 0);
            m_DeathEventCycle = (m_DeathEventCycle + 1) % k_DeathEventCount;
        }

        /// <summary>
        /// Flips each toggle bit while replacing the animation, so the same animation set twice
        /// still registers as a change.
        /// </summary>
        static void SetDeathAnim(PlayerState ps, int anim)
        {
            ps.legsAnim = ((ps.legsAnim & k_AnimToggleBit) ^ k_AnimToggleBit) | anim;
            ps.torsoAnim = ((ps.torsoAnim & k_AnimToggleBit) ^ k_AnimToggleBit) | anim;
        }

        /// <summary>
        /// Faces the attacker if there is another one, otherwise the inflictor, otherwise keeps the
        /// current yaw. A null attacker or inflictor counts as standing at Vector3.zero via
        /// GetOrigin.
        /// </summary>
        void LookAtKiller(ICombatEntity self, ICombatEntity inflictor, ICombatEntity attacker)
        {
            var stats = self.ps.stats;
            Vector3 dir;
            if (!ReferenceEquals(attacker, self))
            {
                dir = GetOrigin(attacker) - self.ps.origin;
            }
            else if (!ReferenceEquals(inflictor, self))
            {
                dir = GetOrigin(inflictor) - self.ps.origin;
            }
            else
            {
                stats[k_StatDeadYaw] = (int)GetClientState(self.EntityNumber).angles.y;
                return;
            }

            stats[k_StatDeadYaw] = (int)VecToYaw(dir);
        }

        static Vector3 GetOrigin(ICombatEntity entity) => entity == null ? Vector3.zero : entity.ps.origin;

        /// <summary>
        /// Called when a corpse's health drops again. Health below -39 is clamped back to -39.
        /// Disintegration starts once 2000 ms have passed since respawnTime, which is 3000 ms after
        /// death, and is flagged only once.
        /// </summary>
        void BodyDie(ICombatEntity self)
        {
            var ps = self.ps;
            var stats = ps.stats;
            var isReadyForGib = false;
            if (stats[0] < k_GibHealth + 1)
            {
                stats[0] = k_GibHealth + 1;
                isReadyForGib = m_World.Time - GetClientState(self.EntityNumber).respawnTime >= k_DisintegrationDelay;
            }

            if ((ps.eFlags & k_EntityFlagDisintegration) != 0 || !isReadyForGib)
                return;

            ps.eFlags |= k_EntityFlagDisintegration;
            ps.lastHitLoc = ps.origin;
        }

        /// <summary>
        /// The caller must run this on each spawn. With max health 100, the player gets 125 health
        /// and 25 armor. The invulnerable flag's timer is cleared later, on the first protected hit
        /// after it expires, in IsProtected.
        /// </summary>
        public void InitializeSpawnedClient(ICombatEntity entity)
        {
            var ps = entity.ps;
            var state = GetClientState(entity.EntityNumber);
            var now = m_World.Time;

            state.ResetForSpawn(now);
            ps.eFlags &= ~k_EntityFlagDead;
            ps.stats[k_StatMaxHealth] = k_MaxHealth;
            ps.stats[k_StatHealth] = (int)(k_MaxHealth * k_SpawnHealthScale);
            ps.stats[k_StatArmor] = (int)(k_MaxHealth * k_SpawnArmorScale);

            if (m_Rules.SpawnInvulnerability != 0)
            {
                ps.eFlags |= k_EntityFlagInvulnerable;
                state.invulnerableTimer = now + m_Rules.SpawnInvulnerability;
            }
        }

        /// <summary>
        /// Setting pain_debounce_time to 200 ms ahead means DamageFeedback will not start a pain
        /// event for this hit. The damage skips armor and goes through Damage, where an active
        /// battlesuit blocks MOD_FALLING entirely.
        /// </summary>
        public DamageResult FallDamage(ICombatEntity entity, int delta)
        {
            if (entity.ps.fallingToDeath != 0 || m_Rules.IsFallingDamageDisabled || delta <= k_MinFallDelta)
                return new DamageResult { wasBlocked = true };

            var state = GetClientState(entity.EntityNumber);
            state.pain_debounce_time = m_World.Time + k_SilentPainTime;

            var localDamage = (int)(delta * k_FallDamageScale);
            return DamageFromWorld(entity, localDamage, k_DamageNoArmor, MeansOfDeath.MOD_FALLING);
        }

        /// <summary>
        /// In noclip only the air timer is refreshed. The envirosuit test treats the battlesuit
        /// powerup as an expiry time, and wearing it refreshes 10 s of air while submerged.
        /// Surfacing restores 12 s of air and resets the drown damage step to 2. Lava and slime are
        /// checked after drowning and are rate-limited by pain_debounce_time, which StartPain
        /// pushes 700 ms ahead.
        /// </summary>
        public void WorldEffects(ICombatEntity ent, int waterlevel, int watertype)
        {
            var ps = ent.ps;
            var state = GetClientState(ent.EntityNumber);
            var now = m_World.Time;
            if (state.noclip)
            {
                state.airOutTime = now + k_SurfaceAirTime;
                return;
            }

            var hasEnvirosuit = ps.powerups[k_PowerupBattlesuit] > now;
            if (waterlevel == k_FullyUnderwater)
            {
                if (hasEnvirosuit)
                    state.airOutTime = now + k_SuitAirTime;

                if (state.airOutTime < now)
                    Drown(ent);
            }
            else
            {
                state.airOutTime = now + k_SurfaceAirTime;
                state.damage = k_DrownDamageStep;
            }

            if (waterlevel != 0 && (watertype & (k_ContentsLava | k_ContentsSlime)) != 0 &&
                ps.stats[k_StatHealth] > 0 && state.pain_debounce_time <= now)
                Sizzle(ent, waterlevel, watertype, hasEnvirosuit);
        }

        /// <summary>
        /// Call once per frame after damage. The counters are capped at 255 in total. If pain is
        /// due but less than 500 ms have passed since the last painTime, it returns before clearing
        /// the counters, so the damage carries into the next call. Otherwise it publishes
        /// damageCount and zeroes all three counters.
        /// </summary>
        public void DamageFeedback(ICombatEntity player)
        {
            var ps = player.ps;
            var state = GetClientState(player.EntityNumber);
            if (ps.pm_type == k_PmDead)
                return;

            var totalDamage = Mathf.Min(state.damage_blood + state.damage_armor, k_MaxDamageCount);
            if (totalDamage == 0)
                return;

            SetDamageAngles(ps, state);
            var now = m_World.Time;
            if (now > state.pain_debounce_time && (state.flags & k_FlagGodMode) == 0)
            {
                if (now - ps.painTime < k_MinPainInterval)
                    return;

                StartPain(player, state);
            }

            ps.damageCount = totalDamage;
            state.damage_blood = 0;
            state.damage_armor = 0;
            state.damage_knockback = 0;
        }

        /// <summary>
        /// No attacker and a zero direction: Damage therefore disables knockback, and InflictDamage
        /// marks the hit as world damage.
        /// </summary>
        DamageResult DamageFromWorld(ICombatEntity target, int damage, int dflags, MeansOfDeath mod)
        {
            var request = new DamageRequest
            {
                target = target,
                damage = damage,
                dflags = dflags,
                mod = mod
            };
            return Damage(request);
        }

        /// <summary>
        /// Each call pushes airOutTime one second ahead, so drowning repeats every second while
        /// submerged. The damage grows by 2 from the step WorldEffects reset to 2 on surfacing: 4,
        /// 6, 8 and so on, capped at 15. A breath that will kill always plays the first sound;
        /// otherwise the choice is random.
        /// </summary>
        void Drown(ICombatEntity ent)
        {
            var state = GetClientState(ent.EntityNumber);
            var health = ent.ps.stats[k_StatHealth];
            state.airOutTime += k_DrownInterval;
            if (health <= 0)
                return;

            state.damage = Mathf.Min(state.damage + k_DrownDamageStep, k_MaxDrownDamage);
            var isFatalBreath = health <= state.damage;
            var gurpSound = isFatalBreath || m_Random.Next(2) != 0 ? k_GurpSound1 : k_GurpSound2;
            m_World.PlaySound(ent, gurpSound);
            state.pain_debounce_time = m_World.Time + k_SilentPainTime;
            DamageFromWorld(ent, state.damage, k_DamageNoArmor, MeansOfDeath.MOD_WATER);
        }

        /// <summary>
        /// An active suit only emits the battlesuit event. Otherwise lava and slime both apply when
        /// both content bits are set.
        /// </summary>
        void Sizzle(ICombatEntity ent, int waterlevel, int watertype, bool hasEnvirosuit)
        {
            if (hasEnvirosuit)
            {
                m_World.AddEvent(ent, EntityEvent.EV_POWERUP_BATTLESUIT, 0);
                return;
            }

            if ((watertype & k_ContentsLava) != 0)
                DamageFromWorld(ent, k_LavaDamagePerLevel * waterlevel, 0, MeansOfDeath.MOD_LAVA);

            if ((watertype & k_ContentsSlime) != 0)
                DamageFromWorld(ent, k_SlimeDamagePerLevel * waterlevel, 0, MeansOfDeath.MOD_SLIME);
        }

        /// <summary>
        /// World damage sets both angles to 255 and clears the flag. Otherwise damage_from, the
        /// normalized hit direction, is turned into angles and scaled by 256/360; a direction along
        /// +x gives yaw 90, scaled to 64.
        /// </summary>
        static void SetDamageAngles(PlayerState ps, CombatClientState state)
        {
            if (state.damage_fromWorld)
            {
                ps.damagePitch = k_WorldDamageAngle;
                ps.damageYaw = k_WorldDamageAngle;
                state.damage_fromWorld = false;
                return;
            }

            var angles = VecToAngles(state.damage_from);
            ps.damagePitch = (int)(angles.x * k_DamageAngleScale);
            ps.damageYaw = (int)(angles.y * k_DamageAngleScale);
        }

        /// <summary>
        /// painDirection alternates on each pain event, and the next pain is held off for 700 ms.
        /// damageType is 0 for health only, 1 when only armor was hit, and 2 when both were.
        /// </summary>
        void StartPain(ICombatEntity player, CombatClientState state)
        {
            var ps = player.ps;
            var now = m_World.Time;
            ps.painTime = now;
            ps.painDirection ^= 1;
            state.pain_debounce_time = now + k_PainDebounce;
            m_World.AddEvent(player, EntityEvent.EV_PAIN, ps.stats[k_StatHealth]);
            ps.damageEvent++;

            if (state.damage_armor == 0)
            {
                ps.damageType = k_DamageTypeHealth;
                return;
            }

            ps.damageType = state.damage_blood == 0 ? k_DamageTypeShield : k_DamageTypeShieldAndHealth;
        }

        static bool IsForcePowerActive(PlayerState ps, ForcePower forcePower) =>
            (ps.fd.forcePowersActive & (1 << (int)forcePower)) != 0;

        /// <summary>
        /// Null maps to the world entity number.
        /// </summary>
        static int GetEntityNumber(ICombatEntity entity) => entity?.EntityNumber ?? k_EntityNumWorld;

        /// <summary>
        /// While either side is in a duel, only saber damage between the two duelists gets through.
        /// </summary>
        static bool IsDuelProtected(ICombatEntity targ, ICombatEntity attacker, MeansOfDeath mod)
        {
            if (attacker == null)
                return false;

            if ((targ.ps.duelInProgress && (attacker.EntityNumber != targ.ps.duelIndex ||
                mod != MeansOfDeath.MOD_SABER)) || (attacker.ps.duelInProgress &&
                (targ.EntityNumber != attacker.ps.duelIndex || mod != MeansOfDeath.MOD_SABER)))
                return true;

            return false;
        }

        /// <summary>
        /// Uses the damage after handicap and rage but before battlesuit halving, self halving and
        /// the minimum-1 clamp, capped at 200. Unlike ApplyKnockback, there is no gravity-dependent
        /// split. A hit from another attacker records them as otherKiller for 5 s.
        /// </summary>
        int ApplyDamageKnockback(ICombatEntity targ, ICombatEntity attacker, Vector3 dir, int damage, int dflags)
        {
            var ps = targ.ps;
            if ((GetClientState(targ.EntityNumber).flags & k_FlagNoKnockback) != 0 ||
                (dflags & k_DamageNoKnockback) != 0 || ps.usingATST)
                return 0;

            var appliedKnockback = Math.Min(damage, k_MaxKnockback);
            if (appliedKnockback == 0)
                return 0;

            ps.velocity += dir * Jk2Units.ToMeters(m_Rules.Knockback * appliedKnockback / k_KnockbackMass);
            if (attacker != null && !ReferenceEquals(attacker, targ))
            {
                var now = m_World.Time;
                ps.otherKiller = attacker.EntityNumber;
                ps.otherKillerTime = now + k_OtherKillerDuration;
                ps.otherKillerDebounceTime = now + k_OtherKillerDebounce;
            }

            StartKnockbackTimer(ps, appliedKnockback * 2);
            return appliedKnockback;
        }

        /// <summary>
        /// A timer that is already running is left alone. Example: knockback 10 gives duration 20,
        /// raised to 50 ms.
        /// </summary>
        static void StartKnockbackTimer(PlayerState ps, int duration)
        {
            if (ps.pm_time != 0)
                return;

            ps.pm_time = Mathf.Clamp(duration, k_MinKnockbackTime, k_MaxKnockbackTime);
            ps.pm_flags |= k_PmFlagTimeKnockback;
        }

        /// <summary>
        /// friendlyFire here is true when the world's FriendlyFire setting is off. Team protection
        /// and the rule that non-masters cannot hurt each other while a master exists both depend
        /// on it. God mode blocks everything. Spawn invulnerability blocks only other attackers,
        /// and the flag is cleared on the first such hit after its timer ends.
        /// </summary>
        bool IsProtected(ICombatEntity targ, ICombatEntity attacker)
        {
            var friendlyFire = !m_World.FriendlyFire;
            var sameEntity = ReferenceEquals(targ, attacker);
            if (!sameEntity && friendlyFire && OnSameTeam(targ, attacker))
                return true;

            if (m_World.Gametype == Jk2Gametype.GT_JEDIMASTER && friendlyFire && attacker != null &&
                !ReferenceEquals(targ, attacker) && !targ.ps.isJediMaster && !attacker.ps.isJediMaster &&
                ThereIsAMaster())
                return true;

            var state = GetClientState(targ.EntityNumber);
            if ((state.flags & k_FlagGodMode) != 0)
                return true;

            if ((targ.ps.eFlags & k_EntityFlagInvulnerable) == 0 || attacker == null ||
                ReferenceEquals(targ, attacker))
                return false;

            if (state.invulnerableTimer <= m_World.Time)
            {
                targ.ps.eFlags &= ~k_EntityFlagInvulnerable;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hits on enemies add 1 to the attacker's hit count and hits on teammates subtract 1. The
        /// attacker also gets the target's health and armor packed into one value: health 80 and
        /// armor 25 give 80 &lt;&lt; 8 | 25 = 20505.
        /// </summary>
        void CountAttackerHit(ICombatEntity targ, ICombatEntity attacker)
        {
            var health = targ.ps.stats[k_StatHealth];
            if (attacker == null || ReferenceEquals(targ, attacker) || health <= 0)
                return;

            var persistant = attacker.ps.persistant;
            persistant[k_PersHits] += OnSameTeam(targ, attacker) ? -1 : 1;
            persistant[k_PersAttackeeArmor] = health << k_AttackeeHealthShift | targ.ps.stats[k_StatArmor];
        }

        /// <summary>
        /// Armor absorbs first. Force protect then applies after the feedback counters are updated,
        /// so damage_blood holds the amount before protect. Example: 30 damage against 20 armor
        /// absorbs 20 and leaves 10 for health.
        /// </summary>
        DamageResult InflictDamage(in DamageRequest request, Vector3 dir, int damage, DamageResult result)
        {
            var targetEntity = request.target;
            var attackerEntity = request.attacker;
            var state = GetClientState(targetEntity.EntityNumber);
            var ps = targetEntity.ps;
            var armorTaken = CheckArmor(targetEntity, damage, request.dflags);
            var healthTaken = damage - armorTaken;

            // DEMP2 keeps a third of the health damage, with a minimum of 1: 10 becomes 3, and 2
            // becomes 1.
            if ((request.mod == MeansOfDeath.MOD_DEMP2 || request.mod == MeansOfDeath.MOD_DEMP2_ALT) && healthTaken > 0)
                healthTaken = Math.Max(healthTaken / k_Demp2HealthDivisor, 1);

            ps.persistant[k_PersAttacker] = GetEntityNumber(attackerEntity);
            state.damage_armor += armorTaken;
            state.damage_blood += healthTaken;
            state.damage_knockback += result.knockback;
            state.damage_fromWorld = IsNullVector(dir);
            // For world damage the victim's own origin is stored, though SetDamageAngles uses the
            // world flag instead.
            state.damage_from = state.damage_fromWorld ? ps.origin : dir;

            var gametype = m_World.Gametype;
            if (attackerEntity != null && gametype is Jk2Gametype.GT_CTF or Jk2Gametype.GT_CTY &&
                m_Host is ITeamCombatHost teamHost)
                teamHost.CheckHurtCarrier(targetEntity, attackerEntity);

            state.lasthurt_client = GetEntityNumber(attackerEntity);
            state.lasthurt_mod = (int)request.mod;
            healthTaken = ApplyForceProtect(targetEntity, healthTaken);

            if (armorTaken != 0)
                m_Host.ShieldHit(targetEntity, dir, armorTaken);

            // Once here the hit counts as landed, even when all of it went to armor or protect.
            result.wasBlocked = false;
            result.armorAbsorbed = armorTaken;
            if (healthTaken == 0)
                return result;

            // Rage divides health damage by level + 1 (level 3 turns 40 into 10) and keeps the
            // target at 1 health against attackers. This is on top of the halving in Damage.
            var applyRageRecovery = IsForcePowerActive(ps, ForcePower.FP_RAGE) && attackerEntity != null;
            if (applyRageRecovery)
                healthTaken /= ps.fd.forcePowerLevel[(int)ForcePower.FP_RAGE] + 1;

            var health = ps.stats[k_StatHealth] - healthTaken;
            if (applyRageRecovery && health <= 0)
                health = 1;

            ps.stats[k_StatHealth] = health;
            result.healthTaken = healthTaken;
            if (health > 0)
                return result;

            // take passed on is the health actually removed by this hit.
            return KillTarget(request, healthTaken, result);
        }

        /// <summary>
        /// Example at level 2 with 100 force: take 150 is capped at 200, costs 150 * 0.5 = 75
        /// force, and absorbs (int)(150 * 0.6) = 90, returning 60. With the Ysalamiri powerup the
        /// cost is halved. If force goes negative, the shortfall comes off the absorbed amount and
        /// force is set to 0. The sound event fires whenever protect engages.
        /// </summary>
        int ApplyForceProtect(ICombatEntity targ, int take)
        {
            var ps = targ.ps;
            var forceData = ps.fd;
            if (take == 0 || !IsForcePowerActive(ps, ForcePower.FP_PROTECT) || forceData.forcePower == 0)
                return take;

            m_World.AddEvent(targ, EntityEvent.EV_PREDEFSOUND, k_PredefinedSoundProtectHit);
            var protectLevel = forceData.forcePowerLevel[(int)ForcePower.FP_PROTECT];
            var protectIndex = protectLevel > 0 && protectLevel <= 3 ? protectLevel : 0;
            var protectTake = Math.Min(take, s_ProtectMaxTake[protectIndex]);
            var forceCost = protectTake * s_ProtectForceCost[protectIndex];

            if (ps.powerups[k_PowerupYsalamiri] != 0)
                forceCost /= 2f;

            forceData.forcePower = (int)(forceData.forcePower - forceCost);
            var protected_take = (int)(protectTake * s_ProtectAbsorb[protectIndex] + (take - protectTake));
            if (forceData.forcePower < 0)
            {
                protected_take += forceData.forcePower;
                forceData.forcePower = 0;
            }

            if (protected_take == 0)
                return take;

            return Math.Max(take - protected_take, 0);
        }

        /// <summary>
        /// Sets the no-knockback flag so the dead body is not pushed further. The hit point falls
        /// back to the origin when none was given, and health is floored at -999. Corpses go to
        /// BodyDie; live players go to PlayerDie with no inflictor, which fills result.kill.
        /// </summary>
        DamageResult KillTarget(in DamageRequest request, int take, DamageResult result)
        {
            var targetEntity = request.target;
            var state = GetClientState(targetEntity.EntityNumber);
            var ps = targetEntity.ps;
            state.flags |= k_FlagNoKnockback;
            state.pos1 = IsNullVector(request.point) ? ps.origin : request.point;
            if (ps.stats[0] < k_MinHealth)
                ps.stats[0] = k_MinHealth;

            state.enemy = GetEntityNumber(request.attacker);
            if (state.isBody)
            {
                BodyDie(targetEntity);
                return result;
            }

            result.wasKilled = PlayerDie(targetEntity, null, request.attacker, take, request.mod, out result.kill);
            return result;
        }
    }
}
