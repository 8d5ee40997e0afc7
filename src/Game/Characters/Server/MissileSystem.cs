/*
 * Simulates server-side projectiles and loose physics objects. It hands out their entity numbers,
 * moves every in-use one on each RunMissiles call and sends the network state that changed.
 * RunMissiles first syncs the frame times. It then sends missiles through RunMissile, physics
 * objects through RunItem and the rest only through RunThink. RunMissile traces the path, and on a
 * hit MissileImpact picks one of these: bounce, saber block, stick, or damage and removal. Trace
 * merges the host's world trace with the boxes of this system's own entities, so shots can hit
 * missiles. Damage and RadiusDamage send damage to clients, world entities or DamageMissile. A
 * freed entity stays in the list until that pass ends, and PublishStates then sends its removal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server {
    /// <summary>
    /// Raketen-, Shrapnel-, Objekt- und Entity-Trace-Logik.
    /// </summary>
    public sealed class MissileSystem : ITurretMissileLauncher, IForceThrowMissiles {
        /// <summary>
        /// Added to every box and to the swept bounds in Trace before the coarse overlap test, so
        /// boxes that only touch are not culled before the exact box sweep.
        /// </summary>
        private const float k_LinkEpsilon = 0.0254f;
        /// <summary>
        /// Lower clamp for the radius in RadiusDamage, which divides by it when it scales damage by
        /// distance.
        /// </summary>
        private const float k_MinRadius = 0.0254f;
        private const float k_CanDamageOffset = 0.381f;
        private const int k_HandicapBase = 100;
        private const int k_Demp2HealthDivisor = 3;
        private const int k_MinHealth = -999;
        private const float k_ShrapnelBounceScale = 0.25f;
        private const float k_ShrapnelStopNormalUp = 0.7f;
        private const int k_ShrapnelStopThinkDelay = 100;
        private const float k_HalfBounceScale = 0.65f;
        private const float k_HalfBounceStopNormalUp = 0.2f;
        private const float k_BounceStopSpeed = 1.016f;
        private const float k_BounceOffset = 0.0254f;
        private const float k_ReflectJitter = 0.2f;
        private const float k_DeflectJitter = 1f;
        private const float k_OwnerPushSpeedScale = 1.5f;
        /// <summary>
        /// RandFloat divides a value from 0 to 32767 by this, so its result covers [min, max) and
        /// never reaches max.
        /// </summary>
        private const float k_RandMaxPlusOne = 32768f;
        private const int k_SaberBlockBaseDelay = 350;
        private const int k_SaberBlockDelayPerLevel = 100;
        private const float k_ForceThrowConeDot = 0.6f;
        private const int k_ThermalBounceSoundCount = 2;
        private const string k_ThermalBounceSoundFormat = "sound/weapons/thermal/bounce{0}.wav";
        private const float k_ZeroGravityLift = 2.54f;
        private const float k_ZeroGravityFriction = 0.975f;
        private const float k_ObjectBounceScale = 0.5f;
        private const float k_FloorNormalUp = 0.7f;
        private const float k_ImpactGravityShare = 0.25f;
        private const int k_LightMass = 10;
        private const float k_ImpactMassDivisor = 10f;
        private const float k_ImpactDamageMagnitude = 100f;
        private const float k_ImpactMinDot = 0.2f;
        private const float k_ImpactForceDivisor = 50f;
        private const float k_ImpactSelfMagnitude = 700f;
        private const float k_ImpactSelfDivisor = 40f;
        private const float k_ImpactOtherForceForPlayerZero = 10f;
        private const float k_ItemStopLift = 0.0254f;
        /// <summary>
        /// Entity numbers are handed out counting down from here and wrap back here after
        /// k_MinEntityNumber.
        /// </summary>
        public const int k_HighestEntityNumber = 1021;
        private const int k_FrameTime = 100;
        /// <summary>
        /// Numbers below this resolve to clients in ResolveEntity; BuildState also writes this as
        /// the owner byte when the owner is not such a client.
        /// </summary>
        private const int k_NoOwner = 32;
        private const int k_EntityNumNone = 1023;
        private const int k_EntityNumWorld = 1022;
        /// <summary>
        /// Lowest number AllocateEntityNumber hands out, so missile numbers cover 64 to 1021, which
        /// is 958 values.
        /// </summary>
        private const int k_MinEntityNumber = 64;
        private const int k_ShotContents = 769;
        private const int k_LightsaberContents = 262144;
        private const int k_ItemClipMask = 17;
        /// <summary>
        /// A bounceCount equal to this always allows a bounce and is never decremented.
        /// </summary>
        private const int k_IndefiniteBounces = -5;
        private const int k_FiringFlag = 256;
        private const int k_DamageNoArmor = 2;
        private const int k_DamageHalfAbsorb = 1024;
        private const int k_StatMaxHealth = 8;

        /// <summary>
        /// Horizontal corner offsets (x and z, with y as up) that CanDamage adds to the target
        /// centre when the direct line is blocked.
        /// </summary>
        private static readonly Vector3[] s_CanDamageOffsets = {
            new Vector3(-0.381f, 0f, -0.381f),
            new Vector3(-0.381f, 0f, 0.381f),
            new Vector3(0.381f, 0f, -0.381f),
            new Vector3(0.381f, 0f, 0.381f)
        };

        /// <summary>
        /// Result of ResolveEntity for one entity number; at most one of the four reference fields
        /// is set, and all stay null for out-of-range numbers.
        /// </summary>
        public readonly struct TraceEntity {
            public readonly int number;
            public readonly ICombatEntity client;
            public readonly MissileEntity missile;
            public readonly ICombatEntity saberOwner;
            public readonly IDamageableWorldEntity worldEntity;

            /// <summary>
            /// The world (1022) and "none" (1023) numbers are not entities, so DoImpact deals no
            /// damage to them.
            /// </summary>
            public bool IsEntity => number < k_EntityNumWorld;

            public TraceEntity(
                int number,
                ICombatEntity client,
                MissileEntity missile,
                ICombatEntity saberOwner,
                IDamageableWorldEntity worldEntity) {
                this.number = number;
                this.client = client;
                this.missile = missile;
                this.saberOwner = saberOwner;
                this.worldEntity = worldEntity;
            }
        }

        /// <summary>
        /// Every spawned entity in spawn order, including ones freed during the current pass;
        /// RunMissiles and Clear remove the freed ones.
        /// </summary>
        private readonly List<MissileEntity> m_Entities = new();
        /// <summary>
        /// Maps entity number to entity; Spawn adds an entry and FreeEntity removes it.
        /// </summary>
        private readonly Dictionary<int, MissileEntity> m_ByNumber = new();
        /// <summary>
        /// Last state sent for each number, so PublishStates sends only changes and FreeEntity
        /// knows whether a removal must be sent.
        /// </summary>
        private readonly Dictionary<int, MissileState> m_PublishedStates = new();
        /// <summary>
        /// Numbers freed after their state was published; PublishStates sends a removal for each
        /// and then empties the list.
        /// </summary>
        private readonly List<int> m_FreedNumbers = new();

        private readonly ICombatWorld m_World;
        private readonly IWeaponHost m_Host;
        private readonly IMissileEvents m_Events;
        private readonly System.Random m_Random;

        /// <summary>
        /// Next candidate for AllocateEntityNumber.
        /// </summary>
        private int m_NextEntityNumber = k_HighestEntityNumber;
        /// <summary>
        /// Times of the latest and the previous distinct frame, set by SyncFrameTime; the bounce
        /// methods find the moment of impact between them.
        /// </summary>
        private int m_FrameTime;
        private int m_PreviousTime;

        public IMissileCallbacks Callbacks { get; set; }
        public IReadOnlyList<MissileEntity> Entities => m_Entities;

        private int Time => m_World.Time;

        /// <summary>
        /// Both frame times start at the current world time, so the first interval is empty until
        /// the world time moves on.
        /// </summary>
        public MissileSystem(
            ICombatWorld world, IWeaponHost host, IMissileEvents events, System.Random random) {
            m_World = world ?? throw new ArgumentNullException(nameof(world));
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
            m_Events = events ?? throw new ArgumentNullException(nameof(events));
            m_Random = random ?? throw new ArgumentNullException(nameof(random));
            m_FrameTime = world.Time;
            m_PreviousTime = world.Time;
        }

        /// <summary>
        /// Returns null both for unknown numbers and for entities already freed.
        /// </summary>
        public MissileEntity GetMissile(int entityNumber) {
            return m_ByNumber.TryGetValue(entityNumber, out MissileEntity ent) && ent.inuse ? ent : null;
        }

        /// <summary>
        /// Sorts a number in a fixed order. Numbers that are negative or at or above the world
        /// number get an empty result. Numbers below 32 become clients. After that come this
        /// system's missiles, then saber entities and last the host's world entities, which may
        /// also be null.
        /// </summary>
        public TraceEntity ResolveEntity(int entityNumber) {
            if (entityNumber < 0 || entityNumber >= k_EntityNumWorld) {
                return new TraceEntity(entityNumber, null, null, null, null);
            }
            if (entityNumber < k_NoOwner) {
                return new TraceEntity(entityNumber, m_World.GetEntity(entityNumber), null, null, null);
            }

            MissileEntity missile = GetMissile(entityNumber);
            if (missile != null) {
                return new TraceEntity(entityNumber, null, missile, null, null);
            }

            ICombatEntity saberOwner = m_Host.GetSaberOwner(entityNumber);
            if (saberOwner != null) {
                return new TraceEntity(entityNumber, null, null, saberOwner, null);
            }

            return new TraceEntity(entityNumber, null, null, null, m_Host.GetWorldEntity(entityNumber));
        }

        /// <summary>
        /// A result that only holds a saber owner gives false, so hitting a saber entity never
        /// counts as hitting something damageable.
        /// </summary>
        public bool TakesDamage(in TraceEntity other) {
            if (other.client != null) {
                return m_Host.TakesDamage(other.client);
            }
            if (other.missile != null) {
                return other.missile.takedamage;
            }
            return other.worldEntity != null && other.worldEntity.IsInUse && other.worldEntity.TakesDamage;
        }

        #region Trace / Damage

        /// <summary>
        /// Starts from the host's trace against the world and players, then sweeps the box against
        /// each of this system's entities and keeps the nearest hit.
        /// </summary>
        public PmoveTrace Trace(
            Vector3 start, Vector3 mins, Vector3 maxs, Vector3 end,
            int passEntityNum, int contentMask) {
            PmoveTrace trace = m_Host.Trace(start, mins, maxs, end, passEntityNum, contentMask);
            // traceMins and traceMaxs bound the whole sweep: for start x 0, end x 2 and mins x
            // -0.5, the lower x bound is -0.5254.
            Vector3 identityExpand = new Vector3(k_LinkEpsilon, k_LinkEpsilon, k_LinkEpsilon);
            Vector3 traceMins = Vector3.Min(start, end) + mins - identityExpand;
            Vector3 traceMaxs = Vector3.Max(start, end) + maxs + identityExpand;

            MissileEntity passEntity = GetMissile(passEntityNum);
            // Owner of the passing missile, or -1 when the passer is not a missile or has no
            // owner; IsIgnoredByTrace uses it to skip sibling shots.
            int passOwnerNum = passEntity != null && passEntity.ownerNum != k_EntityNumNone
                ? passEntity.ownerNum : -1;
            bool thisOwnerShared = passEntity == null || !passEntity.ownerNotShared;
            // Only these two masks count as shot traces, which decides whether a missile can hit
            // other missiles its owner has.
            bool isShotMask = contentMask == k_ShotContents ||
                              contentMask == (k_ShotContents | k_LightsaberContents);

            // Stops as soon as the trace is all solid, because no later entity can make the result
            // nearer.
            for (int i = 0; i < m_Entities.Count && !trace.allsolid; i++) {
                MissileEntity touch = m_Entities[i];
                if (!touch.inuse || (touch.contents & contentMask) == 0) continue;
                // With the pass number set to none, no entity is skipped by ownership.
                if (passEntityNum != k_EntityNumNone &&
                    IsIgnoredByTrace(touch, passEntityNum, passOwnerNum, thisOwnerShared, isShotMask)) {
                    continue;
                }

                // Coarse bounds test before the exact box sweep.
                Vector3 absmin = touch.currentOrigin + touch.mins - identityExpand;
                Vector3 absmax = touch.currentOrigin + touch.maxs + identityExpand;
                if (absmin.x > traceMaxs.x || absmin.y > traceMaxs.y || absmin.z > traceMaxs.z ||
                    absmax.x < traceMins.x || absmax.y < traceMins.y || absmax.z < traceMins.z) {
                    continue;
                }

                PmoveTrace entityTrace = SaberMath.TraceBox(
                    start, mins, maxs, end, touch.currentOrigin, touch.mins, touch.maxs);
                MergeEntityTrace(ref trace, entityTrace, touch);
            }
            return trace;
        }

        /// <summary>
        /// Routes damage by target kind. Missiles take only the attacker, amount and means of death
        /// from it. A target that is only a saber owner or is empty gets no damage.
        /// </summary>
        public void Damage(in TraceEntity targ, ICombatEntity attacker, Vector3 dir,
                           Vector3 point, int damage, int dflags, MeansOfDeath mod) {
            if (targ.client != null) {
                m_World.Damage(new DamageRequest {
                    target = targ.client,
                    attacker = attacker,
                    direction = dir,
                    point = point,
                    damage = damage,
                    dflags = dflags,
                    mod = mod,
                });
                return;
            }
            if (targ.missile != null) {
                DamageMissile(targ.missile, attacker, damage, mod);
                return;
            }
            if (targ.worldEntity != null) {
                m_Host.DamageWorldEntity(targ.worldEntity, attacker, dir, point, damage, dflags, mod);
            }
        }

        /// <summary>
        /// Players and world entities are damaged by the host with the radius as given, and only
        /// that result is returned. Missiles in range take linear falloff: damage 100, radius 4 and
        /// distance 1 give 75.
        /// </summary>
        public bool RadiusDamage(
            Vector3 origin, ICombatEntity attacker, float damage, float radius,
            ICombatEntity ignoreClient, MissileEntity ignoreMissile, MeansOfDeath mod) {
            bool playersHit = m_Host.RadiusDamage(origin, attacker, damage, radius, ignoreClient, mod);

            // The clamp comes after the host call, so only the falloff below uses the clamped
            // radius.
            if (radius < k_MinRadius) radius = k_MinRadius;

            // The count is read once, so entities spawned by Pain or Die callbacks during this
            // loop are not damaged.
            int count = m_Entities.Count;
            for (int i = 0; i < count; i++) {
                MissileEntity targ = m_Entities[i];
                if (!targ.inuse || ReferenceEquals(targ, ignoreMissile) || !targ.takedamage) continue;

                float dist = DistanceToBounds(origin,
                    targ.currentOrigin + targ.mins,
                    targ.currentOrigin + targ.maxs);
                if (dist >= radius || !CanDamage(targ, origin)) continue;

                float points = damage * (1f - dist / radius);
                DamageMissile(targ, attacker, (int)points, mod);
            }
            return playersHit;
        }

        /// <summary>
        /// Scales damage by the attacker's stat at index k_StatMaxHealth as a percentage of
        /// k_HandicapBase: a stat of 50 halves it. The result is at least 1.
        /// </summary>
        private void DamageMissile(
            MissileEntity targ, ICombatEntity attacker, int damage, MeansOfDeath mod) {
            if (!targ.inuse || !targ.takedamage) return;

            if (attacker != null) {
                damage = damage * attacker.ps.stats[k_StatMaxHealth] / k_HandicapBase;
            }
            if (damage < 1) damage = 1;

            int dmgTaken = damage;
            // DEMP2 damage is divided by three and kept at least 1: 10 becomes 3, and 2 becomes 1.
            if (mod == MeansOfDeath.MOD_DEMP2 || mod == MeansOfDeath.MOD_DEMP2_ALT) {
                dmgTaken = Mathf.Max(dmgTaken / k_Demp2HealthDivisor, 1);
            }

            targ.health -= dmgTaken;
            // Any hit that leaves health at or below zero calls Die; health is clamped so it
            // cannot fall below k_MinHealth.
            if (targ.health > 0) {
                Callbacks?.Pain(targ, attacker, dmgTaken);
                return;
            }
            if (targ.health < k_MinHealth) {
                targ.health = k_MinHealth;
            }
            Callbacks?.Die(targ, attacker, dmgTaken, mod);
        }

        /// <summary>
        /// Tests line of sight against solid contents from the blast to the target's box centre,
        /// and a hit on the target itself also counts. Failing that, any of the four corner offsets
        /// must be reached with no hit at all.
        /// </summary>
        private bool CanDamage(MissileEntity targ, Vector3 origin) {
            Vector3 dest = targ.currentOrigin + (targ.mins + targ.maxs) * 0.5f;
            Vector3 zero = Vector3.zero;
            PmoveTrace tr = Trace(origin, zero, zero, dest,
                k_EntityNumNone, ContentFlags.CONTENTS_SOLID);
            if (tr.fraction == 1f || tr.entityNum == targ.EntityNumber) return true;

            for (int i = 0; i < s_CanDamageOffsets.Length; i++) {
                tr = Trace(origin, zero, zero, dest + s_CanDamageOffsets[i],
                    k_EntityNumNone, ContentFlags.CONTENTS_SOLID);
                if (tr.fraction == 1f) return true;
            }
            return false;
        }

        /// <summary>
        /// Per-axis gap from a point to a box, zero on an axis where the point lies inside. For
        /// origin (0,0,0) and a box spanning x 3 to 5, y -1 to 1 and z -1 to 1, the result is 3.
        /// </summary>
        private static float DistanceToBounds(Vector3 origin, Vector3 absmin, Vector3 absmax) {
            Vector3 dist = Vector3.zero;
            for (int i = 0; i < 3; i++) {
                if (origin[i] < absmin[i]) {
                    dist[i] = absmin[i] - origin[i];
                } else if (origin[i] > absmax[i]) {
                    dist[i] = origin[i] - absmax[i];
                }
            }
            return dist.magnitude;
        }

        /// <summary>
        /// Skips the passer itself. A missile the passer owns is skipped unless it is marked
        /// ownerNotShared and the mask is a shot mask. A sibling with the same owner is skipped
        /// when it is not marked ownerNotShared and the passer is.
        /// </summary>
        private static bool IsIgnoredByTrace(
            MissileEntity touch, int passEntityNum, int passOwnerNum,
            bool thisOwnerShared, bool isShotMask) {
            if (touch.EntityNumber == passEntityNum) return true;
            if (touch.ownerNum == passEntityNum) {
                return !touch.ownerNotShared || !isShotMask;
            }
            return touch.ownerNum == passOwnerNum && !touch.ownerNotShared && !thisOwnerShared;
        }

        /// <summary>
        /// Solid flags from any entity stay set, even if a nearer hit wins later. A nearer hit
        /// replaces the whole result but keeps any earlier startsolid.
        /// </summary>
        private static void MergeEntityTrace(
            ref PmoveTrace trace, PmoveTrace entityTrace, MissileEntity touch) {
            if (entityTrace.allsolid) {
                trace.allsolid = true;
                trace.entityNum = touch.EntityNumber;
            } else if (entityTrace.startsolid) {
                trace.startsolid = true;
                trace.entityNum = touch.EntityNumber;
            }
            if (entityTrace.fraction < trace.fraction) {
                bool old = trace.startsolid;
                entityTrace.entityNum = touch.EntityNumber;
                entityTrace.contents = touch.contents;
                trace = entityTrace;
                trace.startsolid |= old;
            }
        }

        #endregion

        #region Missile creation / reflect

        /// <summary>
        /// The default think frees the missile once its life in milliseconds has passed. The
        /// trajectory is linear from org with velocity dir * vel, starting now.
        /// </summary>
        public MissileEntity CreateMissile(
            Vector3 org, Vector3 dir, float vel, int life,
            ICombatEntity owner, bool altFire = false) {
            MissileEntity missile = Spawn();
            missile.nextthink = Time + life;
            missile.think = MissileThink.G_FreeEntity;
            missile.eType = EntityType.ET_MISSILE;
            missile.parent = owner;
            missile.ownerNum = owner != null ? owner.EntityNumber : k_EntityNumNone;
            if (altFire) missile.eFlags |= EntityFlags.EF_ALT_FIRING;
            missile.pos.trType = TrajectoryType.TR_LINEAR;
            missile.pos.trTime = Time;
            missile.pos.trBase = org;
            missile.pos.trDelta = dir * vel;
            missile.currentOrigin = org;
            return missile;
        }

        /// <summary>
        /// Picks a new direction from three cases. When ent already owns the missile, speed rises
        /// by half and the missile goes along or against its path, by the sign of forward·(missile
        /// - ent). Otherwise it aims at the current owner when the world has one, or else reverses.
        /// A zero dot product leaves a zero vector, so the jitter alone sets the direction.
        /// </summary>
        public void ReflectMissile(ICombatEntity ent, MissileEntity missile, Vector3 forward) {
            bool wasReflectedByTarget = missile.ownerNum == ent.EntityNumber;
            Vector3 bounceDir = missile.pos.trDelta.normalized;
            float speed = missile.pos.trDelta.magnitude;
            ICombatEntity owner = m_World.GetEntity(missile.ownerNum);

            Vector3 newDir;
            if (wasReflectedByTarget) {
                speed *= k_OwnerPushSpeedScale;
                Vector3 toMissile = missile.currentOrigin - ent.ps.origin;
                newDir = bounceDir * Vector3.Dot(forward, toMissile);
                newDir = newDir.normalized;
            } else if (owner != null) {
                newDir = (owner.ps.origin - missile.currentOrigin).normalized;
            } else {
                newDir = -bounceDir;
            }

            RedirectMissile(ent, missile, newDir, speed, k_ReflectJitter);
        }

        /// <summary>
        /// Sends the missile along ent's view direction, flipped when the given forward points away
        /// from it. The jitter of 1 per axis scatters it far more than a reflect does.
        /// </summary>
        public void DeflectMissile(ICombatEntity ent, MissileEntity missile, Vector3 forward) {
            Vector3 missileDir = missile.pos.trDelta.normalized;
            float speed = missile.pos.trDelta.magnitude;

            PmoveMath.AngleVectors(ent.ps.viewangles, out Vector3 viewForward, out _, out _);
            Vector3 targetForward = viewForward * Vector3.Dot(forward, viewForward);
            targetForward = targetForward.normalized;

            RedirectMissile(ent, missile, targetForward, speed, k_DeflectJitter);
        }

        /// <summary>
        /// Finds the impact time between the two frames: previous 1000, now 1100 and fraction 0.4
        /// give 1040. The velocity at that time is mirrored across the plane as v - 2(v·n)n.
        /// </summary>
        public void BounceMissile(MissileEntity ent, in PmoveTrace trace) {
            int currentTime = m_PreviousTime + (int)((Time - m_PreviousTime) * trace.fraction);
            Vector3 velocity = ent.pos.EvaluateTrajectoryDelta(currentTime);
            float dot = Vector3.Dot(velocity, trace.planeNormal);
            ent.pos.trDelta = velocity - 2f * dot * trace.planeNormal;

            if ((ent.eFlags & EntityFlags.EF_BOUNCE_SHRAPNEL) != 0) {
                ent.pos.trDelta *= k_ShrapnelBounceScale;
                ent.pos.trType = TrajectoryType.TR_GRAVITY;

                // Shrapnel comes to rest on a floor-like surface once its upward speed is small,
                // then thinks again after 100 ms; this path skips the sound and the bounce count.
                if (trace.planeNormal.y > k_ShrapnelStopNormalUp &&
                    ent.pos.trDelta.y < k_BounceStopSpeed) {
                    SetOrigin(ent, trace.endpos);
                    ent.nextthink = Time + k_ShrapnelStopThinkDelay;
                    return;
                }
            } else if ((ent.eFlags & EntityFlags.EF_BOUNCE_HALF) != 0) {
                ent.pos.trDelta *= k_HalfBounceScale;
                // Half-bounce objects stop on any surface facing up more than
                // k_HalfBounceStopNormalUp once their total speed, not only the upward part, is
                // small.
                if (trace.planeNormal.y > k_HalfBounceStopNormalUp &&
                    ent.pos.trDelta.magnitude < k_BounceStopSpeed) {
                    SetOrigin(ent, trace.endpos);
                    return;
                }
            }

            if (ent.weapon == (int)Jk2Weapon.WP_THERMAL) {
                // Irand(1, 2) gives 1 or 2, which picks one of the two thermal bounce sounds.
                Sound(ent, string.Format(k_ThermalBounceSoundFormat, Irand(1, k_ThermalBounceSoundCount)));
            }

            // Lifts the origin slightly off the surface and restarts the trajectory from there at
            // the current time, so the next trace does not start inside the plane.
            ent.currentOrigin += trace.planeNormal * k_BounceOffset;
            ent.pos.trBase = ent.currentOrigin;
            ent.pos.trTime = Time;
            if (ent.bounceCount != k_IndefiniteBounces) {
                ent.bounceCount--;
            }
        }

        /// <summary>
        /// Places the missile where its trajectory is now and sends a miss event with an upward
        /// normal. It deals splash that excludes itself and then frees it.
        /// </summary>
        public void ExplodeMissile(MissileEntity ent) {
            SetOrigin(ent, ent.pos.EvaluateTrajectory(Time));
            ent.eType = EntityType.ET_GENERAL;
            AddEvent(ent, EntityEvent.EV_MISSILE_MISS, Vector3.up, k_EntityNumNone);
            if (ent.splashDamage != 0) {
                RadiusDamage(ent.currentOrigin, ent.parent, ent.splashDamage,
                    ent.splashRadius, null, ent, ent.splashMethodOfDeath);
            }
            FreeEntity(ent);
        }

        /// <summary>
        /// Walks over in-use missiles that lie inside a cone in front of self (dot of at least
        /// 0.6), within radius of self's origin and in clear shot line of sight. Stationary
        /// missiles pass the filter only when they are a thermal that does not stick. Only moving
        /// missiles are reflected, and only when pull is false.
        /// </summary>
        public void ForceThrowMissiles(
            ICombatEntity self, Vector3 forward, float radius, bool pull) {
            Vector3 center = self.ps.origin;

            int count = m_Entities.Count;
            for (int i = 0; i < count; i++) {
                MissileEntity missile = m_Entities[i];
                if (!missile.inuse || missile.eType != EntityType.ET_MISSILE) continue;

                bool stationary = missile.pos.trType == TrajectoryType.TR_STATIONARY;
                if (stationary && ((missile.eFlags & EntityFlags.EF_MISSILE_STICK) != 0 ||
                                   missile.weapon != (int)Jk2Weapon.WP_THERMAL)) {
                    continue;
                }

                Vector3 absmin = missile.currentOrigin + missile.mins;
                Vector3 absmax = missile.currentOrigin + missile.maxs;
                Vector3 missileCenter = (absmin + absmax) * 0.5f;

                Vector3 dir = missileCenter - center;
                dir = dir.normalized;
                if (Vector3.Dot(dir, forward) < k_ForceThrowConeDot) continue;

                if (DistanceToBounds(center, absmin, absmax) >= radius) continue;

                PmoveTrace tr = Trace(
                    center, Vector3.zero, Vector3.zero, missileCenter,
                    self.EntityNumber, k_ShotContents);
                // A blocked line is accepted only when what blocked it is this missile.
                if (tr.fraction < 1f && tr.entityNum != missile.EntityNumber) continue;

                if (!stationary && !pull) {
                    ReflectMissile(self, missile, forward);
                }
            }
        }

        #endregion

        #region Missile run

        /// <summary>
        /// Traces from the current origin to where the trajectory puts the missile now, passing its
        /// owner so it does not hit whoever fired or last redirected it.
        /// </summary>
        private void RunMissile(MissileEntity ent) {
            Vector3 origin = ent.pos.EvaluateTrajectory(Time);
            int passAssist = ent.ownerNum;

            PmoveTrace tr = Trace(ent.currentOrigin, ent.mins, ent.maxs, origin, passAssist, ent.clipmask);

            // When the trace starts in solid, a zero-length trace at the current spot is made and
            // its fraction forced to 0. The missile then does not move and is handled as an impact
            // at once.
            if (tr.startsolid || tr.allsolid) {
                tr = Trace(ent.currentOrigin, ent.mins, ent.maxs, ent.currentOrigin, passAssist, ent.clipmask);
                tr.fraction = 0f;
            } else {
                ent.currentOrigin = tr.endpos;
            }

            // passThroughNum holds an entity number plus one, so 0 means none; hitting that entity
            // moves the missile to the full target point as if nothing was there.
            if (ent.passThroughNum != 0 && tr.entityNum == ent.passThroughNum - 1) {
                ent.currentOrigin = origin;
            } else if (tr.fraction != 1f) {
                if ((tr.surfaceFlags & ContentFlags.SURF_NOIMPACT) != 0) {
                    FreeEntity(ent);
                    return;
                }
                MissileImpact(ent, tr);
                // Impact handling can free the missile or turn it into a general entity; only a
                // missile that bounced, stuck or was redirected goes on to think.
                if (!ent.inuse || ent.eType != EntityType.ET_MISSILE) {
                    return;
                }
            }

            // Thinking here also runs the lifetime expiry set by CreateMissile.
            RunThink(ent);
        }

        private void MissileImpact(MissileEntity ent, in PmoveTrace trace) {
            TraceEntity other = ResolveEntity(trace.entityNum);
            bool takesDamage = TakesDamage(other);

            // Bounces are allowed while bounceCount is positive or set to k_IndefiniteBounces.
            bool canBounce = ent.bounceCount > 0 || ent.bounceCount == k_IndefiniteBounces;
            if (!takesDamage && canBounce &&
                (ent.eFlags & (EntityFlags.EF_BOUNCE | EntityFlags.EF_BOUNCE_HALF)) != 0) {
                BounceMissile(ent, trace);
                AddEvent(ent, EntityEvent.EV_GRENADE_BOUNCE, Vector3.zero, k_EntityNumNone);
                return;
            }

            bool bounceShrapnel =
                !takesDamage && canBounce && (ent.eFlags & EntityFlags.EF_BOUNCE_SHRAPNEL) != 0;

            // Force fields bounce only missiles that have no splash, even ones without bounce
            // flags.
            bool forceFieldBounce =
                (trace.surfaceFlags & ContentFlags.SURF_FORCEFIELD) != 0 &&
                ent.splashDamage == 0 && ent.splashRadius == 0f && canBounce;

            if (bounceShrapnel || forceFieldBounce) {
                BounceMissile(ent, trace);
                // Shrapnel that has used its last bounce loses the flag, so its next impact takes
                // the damage path.
                if (ent.bounceCount < 1) {
                    ent.eFlags &= ~EntityFlags.EF_BOUNCE_SHRAPNEL;
                }
                return;
            }

            // A damageable duelist hit by a missile from anyone other than their duel partner
            // skips blocking, sticking and impact damage, and the missile is simply removed.
            ICombatEntity saberHit = other.saberOwner ?? other.client;
            bool isDuelingOther =
                saberHit != null && m_Host.TakesDamage(saberHit) &&
                saberHit.ps.duelInProgress && saberHit.ps.duelIndex != ent.ownerNum;

            if (!isDuelingOther) {
                // A successful block that redirects the missile returns, so it keeps flying; a
                // block that destroys it falls through to KillProjectile with no impact damage.
                if (TryBlockWithSaber(ent, other, takesDamage, trace, out bool wasDestroyed)) {
                    if (!wasDestroyed) {
                        return;
                    }
                } else {
                    // A sticking missile hitting something that takes no damage fires the touch
                    // callback and a stick event and stays in use.
                    if (!takesDamage && (ent.eFlags & EntityFlags.EF_MISSILE_STICK) != 0) {
                        Callbacks?.Touch(ent, other, trace);
                        AddEvent(ent, EntityEvent.EV_MISSILE_STICK, Vector3.zero, k_EntityNumNone);
                        return;
                    }

                    if (takesDamage && ent.damage != 0) {
                        ImpactDamage(ent, other);
                    }
                }
            }

            KillProjectile(ent, other, takesDamage, trace);
        }

        /// <summary>
        /// A client that is hit blocks only if it takes damage, its block cooldown has run out and
        /// the host says the saber can block. A hit on a saber entity blocks whenever that saber's
        /// owner takes damage.
        /// </summary>
        private bool TryBlockWithSaber(
            MissileEntity ent, in TraceEntity other, bool otherTakesDamage,
            in PmoveTrace trace, out bool isDestroyed) {
            isDestroyed = false;
            if (!IsBlockable(ent)) {
                return false;
            }

            ICombatEntity blocker;
            if (otherTakesDamage && other.client != null &&
                other.client.ps.saberBlockTime < Time &&
                m_Host.SaberCanBlock(other.client, ent.currentOrigin, 0,
                    MeansOfDeath.MOD_UNKNOWN, true, 0)) {
                blocker = other.client;
            } else if (other.saberOwner != null && m_Host.TakesDamage(other.saberOwner)) {
                blocker = other.saberOwner;
                m_Host.SaberCanBlock(blocker, ent.currentOrigin, 0,
                    MeansOfDeath.MOD_UNKNOWN, true, 0);
            } else {
                return false;
            }

            // Uses a fallback direction when the trace gave no plane normal.
            Vector3 normal = trace.planeNormal != Vector3.zero ? trace.planeNormal : SaberMath.s_FallbackDirection;
            m_Events.TempEntityEvent(
                EntityEvent.EV_SABER_BLOCK, ent.currentOrigin, normal, 0);

            PlayerState ps = blocker.ps;
            int reflectLevel = ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERDEFEND];
            // Moving upward or pressing backward lowers the defence level by one, never below 0.
            if (ps.velocity.y > 0f || blocker.LastCommand.forwardmove < 0) {
                reflectLevel = Mathf.Max(reflectLevel - 1, 0);
            }

            PmoveMath.AngleVectors(ps.viewangles, out Vector3 forward, out _, out _);
            // Level 1 destroys the missile, level 2 deflects it, and any other level (0, 3 or
            // higher) reflects it.
            if (reflectLevel == 1) {
                isDestroyed = true;
            } else if (reflectLevel == 2) {
                DeflectMissile(blocker, ent, forward);
            } else {
                ReflectMissile(blocker, ent, forward);
            }

            // Cooldown is 350 ms minus 100 per level: 350 at level 0, 250 at level 1 and 150 at
            // level 2; level 3 has none.
            ps.saberBlockTime = reflectLevel == 3
                ? 0
                : Time + k_SaberBlockBaseDelay - reflectLevel * k_SaberBlockDelayPerLevel;
            return true;
        }

        private static bool IsBlockable(MissileEntity ent) {
            return ent.weapon != k_LightMass &&
                   ent.weapon != (int)Jk2Weapon.WP_THERMAL &&
                   ent.weapon != (int)Jk2Weapon.WP_TRIP_MINE &&
                   ent.weapon != (int)Jk2Weapon.WP_DET_PACK &&
                   ent.weapon != (int)Jk2Weapon.WP_DEMP2 &&
                   ent.methodOfDeath != MeansOfDeath.MOD_REPEATER_ALT &&
                   ent.methodOfDeath != MeansOfDeath.MOD_FLECHETTE_ALT_SPLASH;
        }

        /// <summary>
        /// A velocity of zero is replaced by straight up, so the damage direction is never zero.
        /// The attacker is looked up from ownerNum at impact time, so a reflected shot credits
        /// whoever reflected it last.
        /// </summary>
        private void ImpactDamage(MissileEntity ent, in TraceEntity other) {
            Vector3 velocity = ent.pos.EvaluateTrajectoryDelta(Time);
            if (velocity.sqrMagnitude == 0f) velocity.y = 1f;

            ICombatEntity owner = m_World.GetEntity(ent.ownerNum);
            if (ent.weapon != (int)Jk2Weapon.WP_BOWCASTER &&
                ent.weapon != (int)Jk2Weapon.WP_FLECHETTE &&
                ent.weapon != k_LightMass) {
                Damage(other, owner, velocity, ent.currentOrigin, ent.damage, 0, ent.methodOfDeath);
                return;
            }
            // Flechette alt-fire deals no direct damage here and runs its Think callback instead;
            // the other listed weapons deal damage with k_DamageHalfAbsorb.
            if (ent.weapon == (int)Jk2Weapon.WP_FLECHETTE &&
                (ent.eFlags & EntityFlags.EF_ALT_FIRING) != 0) {
                Callbacks?.Think(ent);
                return;
            }
            Damage(other, owner, velocity, ent.currentOrigin, ent.damage,
                k_DamageHalfAbsorb, ent.methodOfDeath);
        }

        /// <summary>
        /// Turning the missile into a general entity is what makes RunMissile stop after the
        /// impact. The event type depends on whether a damageable client was hit or the surface is
        /// metal.
        /// </summary>
        private void KillProjectile(
            MissileEntity ent, in TraceEntity other, bool otherTakesDamage, in PmoveTrace trace) {
            ent.eType = EntityType.ET_GENERAL;
            SetOrigin(ent, trace.endpos);

            if (otherTakesDamage && other.client != null) {
                AddEvent(ent, EntityEvent.EV_MISSILE_HIT, trace.planeNormal, other.number);
            } else if ((trace.surfaceFlags & ContentFlags.SURF_METALSTEPS) != 0) {
                AddEvent(ent, EntityEvent.EV_MISSILE_MISS_METAL, trace.planeNormal, k_EntityNumNone);
            } else {
                AddEvent(ent, EntityEvent.EV_MISSILE_MISS, trace.planeNormal, k_EntityNumNone);
            }

            if (ent.splashDamage != 0) {
                // The directly hit client or missile is left out of the splash; the splash is
                // credited to parent, which redirects do not change.
                RadiusDamage(trace.endpos, ent.parent, ent.splashDamage,
                    ent.splashRadius, other.client, other.missile, ent.splashMethodOfDeath);
            }

            FreeEntity(ent);
        }

        /// <summary>
        /// Adds uniform noise in [-jitter, jitter) to each axis and restarts the trajectory from
        /// the current origin at the current time. Ownership moves to the redirector, which changes
        /// what later traces pass and who is credited for impact damage.
        /// </summary>
        private void RedirectMissile(
            ICombatEntity ent, MissileEntity missile, Vector3 bounceDir, float speed, float jitter) {
            bounceDir.x += RandFloat(-jitter, jitter);
            bounceDir.y += RandFloat(-jitter, jitter);
            bounceDir.z += RandFloat(-jitter, jitter);
            bounceDir = bounceDir.normalized;

            missile.pos.trDelta = bounceDir * speed;
            missile.pos.trTime = Time;
            missile.pos.trBase = missile.currentOrigin;
            missile.ownerNum = ent.EntityNumber;

            // For this weapon number the pending think is cleared, so the lifetime expiry no
            // longer removes the missile.
            if (missile.weapon == k_LightMass) {
                missile.think = MissileThink.None;
                missile.nextthink = 0;
            }
        }

        /// <summary>
        /// For min -0.2 and max 0.2, a draw of 0 gives -0.2 and 32767 gives just under 0.2.
        /// </summary>
        private float RandFloat(float min, float max) {
            return m_Random.Next(0, 32768) * (max - min) / k_RandMaxPlusOne + min;
        }

        #endregion

        #region Missile objects

        /// <summary>
        /// Physics step for thrown objects, run from RunThink through G_RunObject. A stationary
        /// object is put back on a gravity trajectory that starts at the previous frame time.
        /// Without gravity it also gets a small upward push so it starts drifting.
        /// </summary>
        public void RunObject(MissileEntity ent) {
            float gravity = m_Host.Gravity;

            if (ent.pos.trType == TrajectoryType.TR_STATIONARY) {
                ent.pos.trType = TrajectoryType.TR_GRAVITY;
                ent.pos.trBase = ent.currentOrigin;
                ent.pos.trTime = m_PreviousTime;
                if (gravity == 0f) {
                    ent.pos.trDelta.y += k_ZeroGravityLift;
                }
            }

            // Rescheduled 100 ms ahead on every run, because RunThink clears nextthink before
            // calling here.
            ent.nextthink = Time + k_ShrapnelStopThinkDelay;
            Vector3 origin = ent.pos.EvaluateTrajectory(Time);

            if (ent.currentOrigin == origin) {
                return;
            }

            // Passes the parent's number so a held or thrown object does not hit its thrower, or
            // else its own number.
            int passEntityNum = ent.parent != null
                ? ent.parent.EntityNumber
                : ent.EntityNumber;

            PmoveTrace tr = Trace(ent.currentOrigin, ent.mins, ent.maxs, origin, passEntityNum, ent.clipmask);

            if (!tr.startsolid && !tr.allsolid && tr.fraction != 0f) {
                ent.currentOrigin = tr.endpos;
            } else {
                // A stuck or zero-length trace leaves the origin in place and is treated as a
                // blocked move.
                tr.fraction = 0f;
            }

            if (tr.fraction == 1f) {
                if (gravity == 0f) {
                    // In zero gravity a free move loses 2.5% of speed per run (10 becomes 9.75),
                    // and the trajectory restarts from the new origin.
                    ent.pos.trDelta *= k_ZeroGravityFriction;
                    ent.pos.trBase = ent.currentOrigin;
                    ent.pos.trTime = Time;
                }
                return;
            }

            TraceEntity other = ResolveEntity(tr.entityNum);

            // Impact damage is applied when the object actually moved before hitting, or when what
            // blocks it takes damage.
            if (tr.fraction != 0f || TakesDamage(other)) {
                DoImpact(ent, other, true);
            }

            // Stops when DoImpact freed the object or brought its health to zero or below.
            if (!ent.inuse || (ent.takedamage && ent.health <= 0)) {
                return;
            }

            if (ent.pos.trType == TrajectoryType.TR_GRAVITY) {
                // A surface facing against gravity stops the object. Other surfaces bounce it only
                // with a bounce flag, and a zero-fraction hit zeroes its velocity in place.
                if (gravity <= 0f || tr.planeNormal.y < k_FloorNormalUp) {
                    if ((ent.eFlags & (EntityFlags.EF_BOUNCE | EntityFlags.EF_BOUNCE_HALF)) != 0) {
                        if (tr.fraction <= 0f) {
                            ent.currentOrigin = tr.endpos;
                            ent.pos.trBase = tr.endpos;
                            ent.pos.trDelta = Vector3.zero;
                            ent.pos.trTime = Time;
                        } else {
                            BounceObject(ent, tr);
                        }
                    }
                } else {
                    StopObjectMoving(ent);
                }
            }

            // The touch callback runs for every collision that reaches this point, including floor
            // stops.
            Callbacks?.Touch(ent, other, tr);
        }

        /// <summary>
        /// Mirrors the velocity at the interpolated impact time, like BounceMissile. EF_BOUNCE_HALF
        /// halves it and checks for rest on surfaces that face against gravity, for either sign of
        /// gravity.
        /// </summary>
        private void BounceObject(MissileEntity ent, in PmoveTrace trace) {
            float gravity = m_Host.Gravity;

            int currentTime = m_PreviousTime + (int)((Time - m_PreviousTime) * trace.fraction);
            Vector3 velocity = ent.pos.EvaluateTrajectoryDelta(currentTime);
            float dot = Vector3.Dot(velocity, trace.planeNormal);
            ent.pos.trDelta = velocity - 2f * dot * trace.planeNormal;

            if ((ent.eFlags & EntityFlags.EF_BOUNCE_HALF) != 0) {
                ent.pos.trDelta *= k_ObjectBounceScale;
                bool groundedCeilingStop =
                    trace.planeNormal.y > k_FloorNormalUp && gravity > 0f ||
                    trace.planeNormal.y < -k_FloorNormalUp && gravity < 0f;

                bool speedStop =
                    ent.pos.trDelta.y < k_BounceStopSpeed && gravity > 0f ||
                    ent.pos.trDelta.y > -k_BounceStopSpeed && gravity < 0f;

                // Rest keeps the halved velocity and only resets the trajectory's base and time;
                // it is not made stationary here.
                if (groundedCeilingStop && speedStop) {
                    ent.currentOrigin = trace.endpos;
                    ent.pos.trBase = trace.endpos;
                    ent.pos.trTime = Time;
                    return;
                }
            }

            ent.currentOrigin = trace.endpos;
            // The trajectory restarts at the impact time, so the rest of the frame is covered by
            // the next evaluation.
            ent.pos.trTime = currentTime;
            ent.pos.trBase = ent.currentOrigin;
            // pos1 keeps the last plane normal; BuildState publishes it as the direction once the
            // object is stationary.
            ent.pos1 = trace.planeNormal;
        }

        private static void StopObjectMoving(MissileEntity ent) {
            ent.pos.trType = TrajectoryType.TR_STATIONARY;
            ent.pos.trBase = ent.currentOrigin;
            ent.pos.trDelta = Vector3.zero;
        }

        /// <summary>
        /// Impact strength is the quake-unit speed times mass over 10. Mass 0 counts as 1 and any
        /// other mass as at least 10, so mass 10 at 500 units gives 500. For gravity trajectories a
        /// quarter of gravity is taken off the vertical speed first.
        /// </summary>
        private void DoImpact(MissileEntity self, in TraceEntity other, bool damageSelf) {
            Vector3 velocity = self.pos.trDelta;
            float gravity = m_Host.Gravity;
            if (self.pos.trType == TrajectoryType.TR_GRAVITY) {
                velocity.y -= Jk2Units.ToMeters(k_ImpactGravityShare * gravity);
            }

            int selfMass = self.mass == 0 ? 1 : Mathf.Max(self.mass, k_LightMass);
            float magnitude = Jk2Units.ToQuakeUnits(velocity.magnitude) * selfMass / k_ImpactMassDivisor;

            float otherForce = 0f;
            // Only impacts of at least 100 on a real entity hurt it; force is the alignment dot
            // times magnitude over 50, so a head-on 500 gives 10.
            if (magnitude >= k_ImpactDamageMagnitude && other.IsEntity) {
                Vector3 trDir = velocity.normalized;

                Vector3 dir = trDir;
                if (other.client != null) {
                    dir = (other.client.ps.origin - self.currentOrigin).normalized;
                } else if (other.missile != null) {
                    dir = (other.missile.currentOrigin - self.currentOrigin).normalized;
                }

                float dot = Vector3.Dot(trDir, dir);
                // An alignment dot below 0.2 makes the force zero.
                float damageScale = dot >= k_ImpactMinDot ? dot : 0f;
                otherForce = damageScale * (magnitude / k_ImpactForceDivisor);

                // Entity number 0 needs a force of at least 10 before it takes damage.
                if (otherForce >= 1f && (other.number != 0 || otherForce >= k_ImpactOtherForceForPlayerZero) &&
                    TakesDamage(other)) {
                    Damage(other, null, velocity, self.currentOrigin,
                        (int)otherForce, k_DamageNoArmor,
                        MeansOfDeath.MOD_CRUSH);
                }
            }

            if (!damageSelf || !self.takedamage) return;

            // Self damage needs a magnitude of at least 100 plus health, or at least 700. For
            // example 800 with other force 10 gives 800/40 - 5 = 15, and half of that truncated is
            // 7.
            if (magnitude >= k_ImpactDamageMagnitude + self.health || magnitude >= k_ImpactSelfMagnitude) {
                magnitude = magnitude / k_ImpactSelfDivisor - otherForce / 2f;
                if (magnitude >= 1f) {
                    DamageMissile(self, null, (int)(magnitude / 2f), MeansOfDeath.MOD_FALLING);
                }
            }
        }

        #endregion

        #region Item trace

        /// <summary>
        /// Stationary items only think. Moving ones trace with their clip mask, or k_ItemClipMask
        /// when it is 0, and always take the end position, even when the trace started in solid.
        /// </summary>
        private void RunItem(MissileEntity ent) {
            if (ent.pos.trType == TrajectoryType.TR_STATIONARY) {
                RunThink(ent);
                return;
            }

            Vector3 origin = ent.pos.EvaluateTrajectory(Time);
            int clipmask = ent.clipmask != 0 ? ent.clipmask : k_ItemClipMask;
            PmoveTrace tr = Trace(ent.currentOrigin, ent.mins, ent.maxs, origin, ent.ownerNum, clipmask);

            ent.currentOrigin = tr.endpos;
            if (tr.startsolid) tr.fraction = 0f;

            // Thinking comes before the bounce, so a think that frees the item stops it from
            // bouncing.
            RunThink(ent);

            if (tr.fraction == 1f || !ent.inuse) {
                return;
            }

            BounceItem(ent, tr);
        }

        /// <summary>
        /// Mirrors the velocity at the interpolated impact time and scales it by physicsBounce.
        /// </summary>
        private void BounceItem(MissileEntity ent, in PmoveTrace trace) {
            int currentTime = m_PreviousTime + (int)((Time - m_PreviousTime) * trace.fraction);
            Vector3 velocity = ent.pos.EvaluateTrajectoryDelta(currentTime);
            float dot = Vector3.Dot(velocity, trace.planeNormal);
            ent.pos.trDelta = (velocity - 2f * dot * trace.planeNormal) * ent.physicsBounce;

            // A det pack that has become a general physics object keeps the mirrored velocity but
            // not a new trajectory base, and only runs its touch callback when it has one.
            if (ent.weapon == (int)Jk2Weapon.WP_DET_PACK && ent.eType == EntityType.ET_GENERAL && ent.physicsObject) {
                if (ent.touch != MissileTouch.None) {
                    Callbacks?.Touch(ent, ResolveEntity(trace.entityNum), trace);
                }
                return;
            }

            // Any surface facing up at all lets a slow item rest, placed slightly above the hit
            // point and made stationary.
            if (trace.planeNormal.y > 0f && ent.pos.trDelta.y < k_BounceStopSpeed) {
                SetOrigin(ent, trace.endpos + Vector3.up * k_BounceOffset);
                return;
            }

            ent.currentOrigin += trace.planeNormal * k_BounceOffset;
            ent.pos.trBase = ent.currentOrigin;
            ent.pos.trTime = Time;
        }

        #endregion

        #region Turret launcher

        /// <summary>
        /// Creates a linear missile from the request and copies its combat settings; the splash
        /// uses the same means of death as the direct hit.
        /// </summary>
        public void FireMissile(in TurretMissileRequest request) {
            MissileEntity missile = CreateMissile(
                request.start, request.direction, request.velocity,
                request.life, request.owner, request.altFire);

            missile.classname = request.classname;
            missile.weapon = (int)request.weapon;
            missile.damage = request.damage;
            missile.dflags = request.dflags;
            missile.methodOfDeath = request.methodOfDeath;
            missile.splashMethodOfDeath = request.methodOfDeath;
            missile.splashDamage = request.splashDamage;
            missile.splashRadius = request.splashRadius;
            missile.clipmask = request.clipmask;
            missile.passThroughNum = request.passThroughNum;
            missile.bounceCount = request.bounceCount;
        }

        void ITurretMissileLauncher.FireMissile(in TurretMissileRequest request) => FireMissile(request);

        #endregion

        #region Entity lifecycle

        /// <summary>
        /// Allocation may free an in-use entity when every number is taken. New entities join the
        /// list at once, so a RunMissiles pass that is running also visits them.
        /// </summary>
        public MissileEntity Spawn() {
            int entityNumber = AllocateEntityNumber();
            var missile = new MissileEntity(entityNumber) {
                eType = EntityType.ET_GENERAL,
            };
            m_Entities.Add(missile);
            m_ByNumber[entityNumber] = missile;
            return missile;
        }

        /// <summary>
        /// Calling this again does nothing. The entity stays in m_Entities until RunMissiles or
        /// Clear removes it, and a removal message is queued only if its state was ever published.
        /// </summary>
        public void FreeEntity(MissileEntity ent) {
            if (!ent.inuse) return;
            ent.inuse = false;
            ent.takedamage = false;
            ent.contents = 0;
            m_ByNumber.Remove(ent.EntityNumber);
            if (m_PublishedStates.Remove(ent.EntityNumber)) {
                m_FreedNumbers.Add(ent.EntityNumber);
            }
        }

        /// <summary>
        /// Frees everything, empties the list and sends the queued removals at once.
        /// </summary>
        public void Clear() {
            for (int i = 0; i < m_Entities.Count; i++) {
                FreeEntity(m_Entities[i]);
            }
            m_Entities.Clear();
            PublishStates();
        }

        /// <summary>
        /// A missile counts as owned through parent, activator or ownerNum, so a shot reflected by
        /// the client also counts. Other missiles only drop the client as their enemy.
        /// </summary>
        public void ClientDisconnect(ICombatEntity ent) {
            for (int i = 0; i < m_Entities.Count; i++) {
                MissileEntity missile = m_Entities[i];
                bool isOwnedByClient =
                    ReferenceEquals(missile.parent, ent) ||
                    ReferenceEquals(missile.activator, ent) ||
                    missile.ownerNum == ent.EntityNumber;
                if (missile.inuse && isOwnedByClient) {
                    FreeEntity(missile);
                } else if (ReferenceEquals(missile.enemy, ent)) {
                    missile.enemy = null;
                }
            }
        }

        /// <summary>
        /// The loop reads Count on each step, so entities spawned during the pass also run in it;
        /// freed ones are removed only after the loop, which keeps the indices stable.
        /// </summary>
        public void RunMissiles() {
            SyncFrameTime();

            for (int i = 0; i < m_Entities.Count; i++) {
                MissileEntity ent = m_Entities[i];
                if (!ent.inuse) continue;

                if (ent.eType == EntityType.ET_MISSILE) {
                    RunMissile(ent);
                } else if (ent.physicsObject) {
                    RunItem(ent);
                } else {
                    RunThink(ent);
                }
            }

            m_Entities.RemoveAll(static ent => !ent.inuse);
            PublishStates();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Makes the entity stationary at the given point and clears its timing and velocity.
        /// </summary>
        public void SetOrigin(MissileEntity ent, Vector3 origin) {
            ent.pos.trBase = origin;
            ent.pos.trType = TrajectoryType.TR_STATIONARY;
            ent.pos.trTime = 0;
            ent.pos.trDuration = 0;
            ent.pos.trDelta = Vector3.zero;
            ent.currentOrigin = origin;
        }

        /// <summary>
        /// The alt-fire flag and generic1 go with the event; the default other number,
        /// k_EntityNumNone, still fits in the ushort.
        /// </summary>
        public void AddEvent(MissileEntity ent, EntityEvent entityEvent, Vector3 direction, int otherEntityNum = k_EntityNumNone) {
            m_Events.WeaponEvent(new WeaponEvent {
                entityEvent = (ushort)entityEvent,
                origin = ent.currentOrigin,
                direction = direction,
                weapon = (byte)ent.weapon,
                flags = (ent.eFlags & EntityFlags.EF_ALT_FIRING) != 0 ? WeaponEventFlags.AltFire : WeaponEventFlags.None,
                otherEntityNum = (ushort)otherEntityNum,
                parameter = ent.generic1,
            });
        }

        public void Sound(MissileEntity ent, string soundPath) {
            m_Events.PlaySoundAtPosition(ent.currentOrigin, soundPath);
        }

        /// <summary>
        /// Runs only when nextthink is positive and due. It is cleared before the dispatch, so a
        /// think can reschedule itself, as RunObject does.
        /// </summary>
        public void RunThink(MissileEntity ent) {
            int thinktime = ent.nextthink;
            if (thinktime <= 0 || thinktime > Time) return;

            ent.nextthink = 0;
            switch (ent.think) {
                case MissileThink.G_FreeEntity:
                    FreeEntity(ent);
                    break;
                case MissileThink.G_RunObject:
                    RunObject(ent);
                    break;
                default:
                    Callbacks?.Think(ent);
                    break;
            }
        }

        internal float Random() => (float)m_Random.NextDouble();

        /// <summary>
        /// Uniform in [-1, 1).
        /// </summary>
        internal float Crandom() => 2f * (Random() - 0.5f);

        /// <summary>
        /// Returns value1 plus a draw from 0 to value2 - 1, so (1, 2) gives 1 or 2.
        /// </summary>
        internal int Irand(int value1, int value2) => m_Random.Next(value2) + value1;

        /// <summary>
        /// Counts down through 958 candidates, exactly one full round of 64 to 1021, and skips
        /// numbers held here or by the host. If all are taken it frees the first in-use entity in
        /// the list and reuses its number.
        /// </summary>
        private int AllocateEntityNumber() {
            for (int tries = 0; tries < k_EntityNumWorld - k_MinEntityNumber; tries++) {
                int candidate = m_NextEntityNumber;
                m_NextEntityNumber = candidate > k_MinEntityNumber
                    ? candidate - 1
                    : k_HighestEntityNumber;
                if (!m_ByNumber.ContainsKey(candidate) && m_Host.GetWorldEntity(candidate) == null) {
                    return candidate;
                }
            }
            for (int i = 0; i < m_Entities.Count; i++) {
                MissileEntity ent = m_Entities[i];
                if (ent.inuse) {
                    FreeEntity(ent);
                    return ent.EntityNumber;
                }
            }
            throw new InvalidOperationException("[MissileSystem] Keine freie Entity-Nummer.");
        }

        /// <summary>
        /// Shifts the frame times only when world time has changed, so several calls in one frame
        /// keep the same interval.
        /// </summary>
        private void SyncFrameTime() {
            int currentTime = Time;
            if (currentTime != m_FrameTime) {
                m_PreviousTime = m_FrameTime;
                m_FrameTime = currentTime;
            }
        }

        /// <summary>
        /// Sends removals before states, so a number freed and then reused is removed first and
        /// then published again with its new state.
        /// </summary>
        private void PublishStates() {
            for (int i = 0; i < m_FreedNumbers.Count; i++) {
                m_Events.RemoveMissileState(m_FreedNumbers[i]);
            }
            m_FreedNumbers.Clear();

            for (int i = 0; i < m_Entities.Count; i++) {
                MissileEntity ent = m_Entities[i];
                if (!ent.inuse) continue;

                MissileState state = BuildState(ent);
                // A state is sent only when it is new or differs from the last one sent for that
                // number.
                if (!m_PublishedStates.TryGetValue(ent.EntityNumber, out MissileState old) || !old.Equals(state)) {
                    m_PublishedStates[ent.EntityNumber] = state;
                    m_Events.PublishMissileState(in state);
                }
            }
        }

        private static MissileState BuildState(MissileEntity ent) {
            MissileStateFlags flags = MissileStateFlags.None;
            if ((ent.eFlags & EntityFlags.EF_ALT_FIRING) != 0) {
                flags |= MissileStateFlags.AltFire;
            }
            if (ent.eType == EntityType.ET_MISSILE) {
                flags |= MissileStateFlags.Missile;
            }
            if ((ent.eFlags & k_FiringFlag) != 0) {
                flags |= MissileStateFlags.Firing;
            }
            if (ent.time == -1) {
                flags |= MissileStateFlags.Beam;
            }
            if (!string.IsNullOrEmpty(ent.loopSound)) {
                flags |= MissileStateFlags.LoopSound;
            }

            // Det packs report pos2 only while count is -1; other entities report pos1. The
            // direction is sent only while the entity is stationary and the vector is not zero.
            Vector3 direction = ent.weapon == (int)Jk2Weapon.WP_DET_PACK
                ? (ent.count == -1 ? ent.pos2 : Vector3.zero)
                : ent.pos1;
            bool hasDirection = ent.pos.trType == TrajectoryType.TR_STATIONARY && direction != Vector3.zero;
            if (hasDirection) {
                flags |= MissileStateFlags.HasDirection;
            }

            // Only client owners (0 to 31) fit the owner byte; anything else is sent as k_NoOwner,
            // and generic1 is clamped to 0 to 255.
            bool hasOwner = ent.ownerNum >= 0 && ent.ownerNum < k_NoOwner;
            return new MissileState {
                entityNumber = (ushort)ent.EntityNumber,
                weapon = (byte)ent.weapon,
                ownerNumber = (byte)(hasOwner ? ent.ownerNum : k_NoOwner),
                flags = flags,
                generic1 = (byte)Mathf.Clamp(ent.generic1, 0, 255),
                pos = ent.pos,
                direction = hasDirection ? direction : Vector3.zero,
            };
        }

        #endregion
    }
}
