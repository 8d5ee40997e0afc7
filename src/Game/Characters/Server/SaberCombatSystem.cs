using System;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Server lightsaber combat: traces each blade's swing between frames against the other
    /// players' blades and bodies, decides blocks, parries and saber locks, toggles the blade and
    /// cycles the stance, and flies each client's thrown saber. Pmove reacts to the saberBlocked
    /// and saberLock fields set here.
    /// </summary>
    public sealed class SaberCombatSystem
    {
        /// <summary>
        /// The full blade, as long as the client draws it.
        /// </summary>
        private const float k_BladeLengthUnits = 40f;
        /// <summary>
        /// With interpolation on, one blade position is traced per 8 units of tip travel, at most
        /// eight per frame. Example: a tip that moved 20 units is traced at 1/3, 2/3 and 1.
        /// </summary>
        private const float k_SwingStepUnits = 8f;
        private const int k_MaxSwingSteps = 8;
        /// <summary>
        /// Two blades closer than this touch.
        /// </summary>
        private const float k_BladeContactUnits = 4f;
        private const int k_IdleDamage = 5;
        private const int k_IdleWoundDebounceMs = 500;
        private const int k_WorldWoundDebounceMs = 300;
        private const string k_SaberOnSound = "sound/weapons/saber/saberon.wav";
        private const string k_SaberOffSound = "sound/weapons/saber/saberoffquick.wav";
        /// <summary>
        /// Holstering keeps the weapon busy as long as a duel start does.
        /// </summary>
        private const int k_SaberOffWeaponTimeMs = 400;
        /// <summary>
        /// Cosines of the widest angle from the view, on the horizontal plane, that each block
        /// type covers: a wide block reaches a little behind the shoulders, a tight one 66° to
        /// either side.
        /// </summary>
        private const float k_WideBlockDot = -0.2f;
        private const float k_TightBlockDot = 0.4f;
        private const float k_TopBlockSideDot = 0.3f;
        /// <summary>
        /// Points down to this far below the eyes are parried high, lower ones low.
        /// </summary>
        private const float k_UpperBlockDepthUnits = 16f;
        private const int k_ProjectileBlockOffset = (int)SaberBlockedType.BLOCKED_UPPER_RIGHT_PROJ - (int)SaberBlockedType.BLOCKED_UPPER_RIGHT;
        private const int k_SaberLockTimeMs = 10000;
        /// <summary>
        /// The distances within which Pmove keeps a lock running.
        /// </summary>
        private const float k_LockMinDistanceUnits = 8f;
        private const float k_LockMaxDistanceUnits = 80f;
        private const float k_LockFacingDot = 0.5f;
        /// <summary>
        /// One clash of two attacks in this many ends in a lock, if the fighters can lock.
        /// </summary>
        private const int k_LockChanceOutOf = 2;
        private const float k_ThrowSpeedUnits = 600f;
        private const float k_ThrowSpinDegreesPerSecond = 1080f;
        private const float k_ThrownHalfWidthUnits = 16f;
        private const float k_ThrownHalfHeightUnits = 4f;
        private const float k_CatchDistanceUnits = 32f;
        private const int k_RethrowDelayMs = 500;
        /// <summary>
        /// A dead saber bounces off the world this often, each time at half its speed, then lies
        /// still.
        /// </summary>
        private const int k_DeadSaberBounces = 3;
        private const float k_DeadSaberBounceScale = 0.5f;
        private const float k_DeadSaberLiftUnits = 1f;
        private const int k_DebugLineColor = 0;
        private const int k_DebugLineTimeMs = 100;
        private const int k_MaxClients = Jk2Constants.MAX_CLIENTS;

        /// <summary>
        /// Attack damage per stance level: a 100-health target falls to four fast, three medium or
        /// two strong hits.
        /// </summary>
        private static readonly int[] s_AttackDamage = { 0, 25, 35, 50 };
        /// <summary>
        /// Outward flight distance per saber throw level.
        /// </summary>
        private static readonly float[] s_ThrowRangeUnits = { 0f, 256f, 384f, 512f };

        private readonly ICombatWorld m_World;
        private readonly SaberMoveTable m_Moves;
        private readonly AnimationTable m_Animations;
        private readonly SaberRules m_Rules;
        private readonly ISaberCombatHost m_Host;
        private readonly ISaberBladeSource m_Blades;
        private readonly System.Random m_Random;

        private readonly SaberClientState[] m_States = new SaberClientState[k_MaxClients];
        private readonly ThrownSaber[] m_Sabers = new ThrownSaber[k_MaxClients];
        /// <summary>
        /// Per attacker: the torso animation of the current swing, and one bit per client that
        /// swing has already reached, so each swing lands on each target once.
        /// </summary>
        private readonly int[] m_SwingAnims = new int[k_MaxClients];
        private readonly int[] m_SwingTargets = new int[k_MaxClients];
        /// <summary>
        /// The buttons SaberLockThink saw last, for the press edge that advances a lock.
        /// </summary>
        private readonly int[] m_LockButtons = new int[k_MaxClients];
        /// <summary>
        /// Per client: the thrown saber its owner's death left behind, which falls and lies until
        /// the owner spawns again or leaves.
        /// </summary>
        private readonly DeadSaber[] m_DeadSabers = new DeadSaber[k_MaxClients];

        public SaberCombatSystem(ICombatWorld world, SaberMoveTable moves, AnimationTable animations, SaberRules rules, ISaberCombatHost host, ISaberBladeSource blades, System.Random random)
        {
            m_World = world ?? throw new ArgumentNullException(nameof(world));
            m_Moves = moves ?? throw new ArgumentNullException(nameof(moves));
            m_Animations = animations ?? throw new ArgumentNullException(nameof(animations));
            m_Rules = rules ?? throw new ArgumentNullException(nameof(rules));
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
            m_Blades = blades ?? throw new ArgumentNullException(nameof(blades));
            m_Random = random ?? throw new ArgumentNullException(nameof(random));
        }

        private int Time => m_World.Time;

        public SaberClientState GetClientState(int clientNum)
        {
            return m_States[clientNum] ?? (m_States[clientNum] = new SaberClientState());
        }

        /// <summary>
        /// Client sabers take entity numbers 32 to 63; any other number, or a free slot, gives
        /// null.
        /// </summary>
        public ThrownSaber GetSaberEntity(int entityNumber)
        {
            int clientNum = entityNumber - ThrownSaber.k_FirstEntityNumber;
            return clientNum >= 0 && clientNum < k_MaxClients ? m_Sabers[clientNum] : null;
        }

        public void SaberInitBladeData(IServerPlayer ent)
        {
            int clientNum = ent.EntityNumber;
            ExpireDeadSaber(clientNum);
            ThrownSaber saber = m_Sabers[clientNum];
            if (saber == null)
            {
                Vector3 half = new(Jk2Units.ToMeters(k_ThrownHalfWidthUnits), Jk2Units.ToMeters(k_ThrownHalfHeightUnits), Jk2Units.ToMeters(k_ThrownHalfWidthUnits));
                saber = new ThrownSaber(clientNum) { inuse = false, mins = -half, maxs = half, clipmask = ContentFlags.MASK_SHOT };
                m_Sabers[clientNum] = saber;
            }
            else if (saber.inuse)
            {
                ReleaseSaber(saber);
            }

            ResetClient(clientNum);
            ent.ps.saberEntityNum = saber.EntityNumber;
        }

        /// <summary>
        /// Runs after the spawn has wiped the player state, so the saber fields are set again here.
        /// </summary>
        public void ClientSpawn(IServerPlayer ent)
        {
            SaberInitBladeData(ent);
            PlayerState ps = ent.ps;
            ps.saberCanThrow = true;
            // The stance stays within the levels saber offense allows, and at least the first.
            int maxLevel = Mathf.Max(ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERATTACK], Jk2Constants.FORCE_LEVEL_1);
            ps.fd.saberAnimLevel = Mathf.Clamp(ps.fd.saberAnimLevel, Jk2Constants.FORCE_LEVEL_1, maxLevel);
            ps.fd.saberDrawAnimLevel = ps.fd.saberAnimLevel;
        }

        public void ClientDisconnect(IServerPlayer ent)
        {
            int clientNum = ent.EntityNumber;
            ThrownSaber saber = m_Sabers[clientNum];
            if (saber != null && saber.inuse)
            {
                ReleaseSaber(saber);
            }

            m_Sabers[clientNum] = null;
            ExpireDeadSaber(clientNum);
            ResetClient(clientNum);
        }

        public void ToggleSaber(IServerPlayer ent)
        {
            PlayerState ps = ent.ps;
            // A busy, thrown or locked saber, or a dead player, keeps the blade as it is.
            if (ps.weapon != (int)Jk2Weapon.WP_SABER || ps.saberInFlight || ps.weaponTime > 0 || ps.saberLockTime > Time || ent.Health <= 0)
            {
                return;
            }

            if (!ps.saberHolstered)
            {
                ps.saberHolstered = true;
                ps.weaponTime = k_SaberOffWeaponTimeMs;
                m_World.PlaySound(ent, k_SaberOffSound);
                return;
            }

            // As with lighting it by attacking, the blade stays off until duelTime has passed.
            if (ps.duelTime >= Time)
            {
                return;
            }

            ps.saberHolstered = false;
            m_World.PlaySound(ent, k_SaberOnSound);
        }

        /// <summary>
        /// Steps the shown stance up through the levels saber offense allows, wrapping to the
        /// first. The stance itself changes at once when the saber is not swinging, else once the
        /// swing is over.
        /// </summary>
        public void SaberAttackCycle(IServerPlayer ent)
        {
            PlayerState ps = ent.ps;
            int maxLevel = ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERATTACK];
            if (maxLevel < Jk2Constants.FORCE_LEVEL_1)
            {
                return;
            }

            SaberClientState state = GetClientState(ent.EntityNumber);
            int level = (state.saberCycleQueue != 0 ? state.saberCycleQueue : ps.fd.saberAnimLevel) + 1;
            if (level > maxLevel)
            {
                level = Jk2Constants.FORCE_LEVEL_1;
            }

            ps.fd.saberDrawAnimLevel = level;
            state.saberCycleQueue = level;
            ApplyQueuedStance(ps, state);
        }

        /// <summary>
        /// Runs before each command's Pmove: a fresh press of attack during a lock sets
        /// saberLockAdvance, which Pmove turns into lock progress. A lock whose enemy is gone is
        /// ended here, and Pmove breaks it.
        /// </summary>
        public void SaberLockThink(IServerPlayer ent, int buttons)
        {
            PlayerState ps = ent.ps;
            int clientNum = ent.EntityNumber;
            int lastButtons = m_LockButtons[clientNum];
            m_LockButtons[clientNum] = buttons;
            if (ps.saberLockTime <= Time)
            {
                return;
            }

            ICombatEntity enemy = m_World.GetEntity(ps.saberLockEnemy);
            if (ent.Health <= 0 || enemy == null || enemy.Health <= 0 || enemy.ps.saberLockEnemy != clientNum || enemy.ps.saberLockTime <= Time)
            {
                ps.saberLockTime = 0;
                return;
            }

            if ((buttons & CommandButtons.BUTTON_ATTACK) != 0 && (lastButtons & CommandButtons.BUTTON_ATTACK) == 0)
            {
                ps.saberLockAdvance = true;
                ps.saberLockHits++;
            }
        }

        /// <summary>
        /// Once per frame per playing client: launches a thrown saber, or traces the held blade
        /// from where it was last frame to where the blade source puts it now.
        /// </summary>
        public void SaberPositionUpdate(IServerPlayer ent, PlayerCommand ucmd)
        {
            PlayerState ps = ent.ps;
            SaberClientState state = GetClientState(ent.EntityNumber);
            ThrownSaber saber = m_Sabers[ent.EntityNumber];
            ApplyQueuedStance(ps, state);
            if (!ps.saberInFlight && !ps.saberCanThrow && ps.saberThrowDelay <= Time)
            {
                ps.saberCanThrow = true;
            }

            bool canThrow = ent.Health > 0 && ps.weapon == (int)Jk2Weapon.WP_SABER;
            if (canThrow && ps.saberInFlight && saber != null && !saber.inuse)
            {
                ThrowSaber(ent, saber);
            }

            // A swing only counts between two frames that both had a blade out.
            if (!IsBladeOut(ent) || ps.saberLockTime > Time || !m_Blades.TryGetBlade(ent, out Vector3 basePoint, out Vector3 direction))
            {
                state.hasCurrentPosition = false;
                return;
            }

            Vector3 tip = basePoint + direction * Jk2Units.ToMeters(k_BladeLengthUnits);
            if (saber != null)
            {
                saber.currentOrigin = basePoint;
                saber.currentAngles = SaberMath.VecToAngles(direction);
            }

            if (state.hasCurrentPosition)
            {
                SaberSwing(ent, state, basePoint, tip);
            }

            state.lastSaberBase = basePoint;
            state.lastSaberTip = tip;
            state.hasCurrentPosition = true;
        }

        public void RunSaberEntities()
        {
            foreach (ThrownSaber saber in m_Sabers)
            {
                if (saber != null && saber.inuse)
                {
                    RunThrownSaber(saber);
                }
            }

            foreach (DeadSaber dead in m_DeadSabers)
            {
                if (dead != null && dead.inuse)
                {
                    RunDeadSaber(dead);
                }
            }
        }

        /// <summary>
        /// Saber-only when every pickup weapon from the pistol to the detpack is disabled; Jedi
        /// Master ignores the disable mask and is never saber-only.
        /// </summary>
        public bool HasSetSaberOnly()
        {
            Jk2Gametype gametype = m_World.Gametype;
            if (gametype == Jk2Gametype.GT_JEDIMASTER)
            {
                return false;
            }

            int weaponDisable = gametype == Jk2Gametype.GT_TOURNAMENT ? m_Rules.DuelWeaponDisable : m_Rules.WeaponDisable;
            for (int weapon = (int)Jk2Weapon.WP_BRYAR_PISTOL; weapon <= (int)Jk2Weapon.WP_DET_PACK; weapon++)
            {
                if ((weaponDisable & (1 << weapon)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether self can block an attack arriving at point. Needs a lit saber in hand, saber
        /// defense, a move that blocks (saberBlocking), and the point inside the block's arc in
        /// front. A saber attack must also be no stronger than the defense level, one level more
        /// for a wide block. On true, saberBlocked is set to the parry (or, for projectiles, the
        /// reflection) of the point's quadrant, which Pmove plays.
        /// </summary>
        public bool SaberCanBlock(ICombatEntity self, Vector3 point, int dflags, MeansOfDeath mod, bool projectile, int attackStr)
        {
            PlayerState ps = self.ps;
            if (!IsBladeOut(self) || ps.saberLockTime > Time || ps.forceHandExtend == (int)HandExtend.HANDEXTEND_KNOCKDOWN)
            {
                return false;
            }

            int defense = ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERDEFEND];
            SaberBlockType blocking = (SaberBlockType)ps.saberBlocking;
            if (defense < Jk2Constants.FORCE_LEVEL_1 || blocking == SaberBlockType.BLK_NO)
            {
                return false;
            }

            bool isWide = blocking == SaberBlockType.BLK_WIDE;
            if (!SaberMath.InFront(point, ps.origin, ps.viewangles, isWide ? k_WideBlockDot : k_TightBlockDot))
            {
                return false;
            }

            if (!projectile && attackStr > defense + (isWide ? 1 : 0))
            {
                return false;
            }

            ps.saberBlocked = (int)BlockedTypeFor(ps, point) + (projectile ? k_ProjectileBlockOffset : 0);
            return true;
        }

        /// <summary>
        /// The world trace, with flying sabers added as boxes for masks that hold lightsaber
        /// contents. A saber is never hit by its owner's traces.
        /// </summary>
        public PmoveTrace Trace(Vector3 start, Vector3 mins, Vector3 maxs, Vector3 end, int passEntityNum, int contentMask)
        {
            PmoveTrace trace = m_World.Trace(start, mins, maxs, end, passEntityNum, contentMask);
            if ((contentMask & ContentFlags.CONTENTS_LIGHTSABER) == 0)
            {
                return trace;
            }

            Vector3 areaMins = Vector3.Min(start, end) + mins;
            Vector3 areaMaxs = Vector3.Max(start, end) + maxs;
            foreach (ThrownSaber saber in m_Sabers)
            {
                if (saber == null || !saber.inuse || saber.EntityNumber == passEntityNum || saber.ownerNum == passEntityNum || !saber.TouchesArea(areaMins, areaMaxs))
                {
                    continue;
                }

                PmoveTrace saberTrace = SaberMath.TraceBox(start, mins, maxs, end, saber.currentOrigin, saber.mins, saber.maxs);
                if (saberTrace.fraction < trace.fraction)
                {
                    saberTrace.entityNum = saber.EntityNumber;
                    trace = saberTrace;
                }
            }

            return trace;
        }

        private void ResetClient(int clientNum)
        {
            GetClientState(clientNum).Reset();
            m_SwingAnims[clientNum] = -1;
            m_SwingTargets[clientNum] = 0;
            m_LockButtons[clientNum] = 0;
        }

        private void ApplyQueuedStance(PlayerState ps, SaberClientState state)
        {
            if (state.saberCycleQueue == 0 || ps.weaponTime > 0 || IsAttacking(ps) || ps.saberLockTime > Time)
            {
                return;
            }

            ps.fd.saberAnimLevel = state.saberCycleQueue;
            state.saberCycleQueue = 0;
        }

        private static bool IsBladeOut(ICombatEntity ent)
        {
            PlayerState ps = ent.ps;
            return ent.Health > 0 && ps.weapon == (int)Jk2Weapon.WP_SABER && !ps.saberHolstered && !ps.saberInFlight;
        }

        private static bool IsAttacking(PlayerState ps)
        {
            return PlayerAnimation.SaberInAttack(ps.saberMove) || PlayerAnimation.SaberInSpecialAttack(ps.torsoAnim);
        }

        /// <summary>
        /// The stance level, clamped to 1..3; the special attacks strike as the strong stance.
        /// </summary>
        private static int AttackStrength(PlayerState ps)
        {
            if (PlayerAnimation.SaberInSpecial(ps.saberMove))
            {
                return Jk2Constants.FORCE_LEVEL_3;
            }

            return Mathf.Clamp(ps.fd.saberAnimLevel, Jk2Constants.FORCE_LEVEL_1, Jk2Constants.FORCE_LEVEL_3);
        }

        private static SaberBlockedType BlockedTypeFor(PlayerState ps, Vector3 point)
        {
            float height = point.y - (ps.origin.y + Jk2Units.ToMeters(ps.viewheight));
            Vector3 flat = point - ps.origin;
            flat.y = 0f;
            float rightDot = Vector3.Dot(SaberMath.YawRight(ps.viewangles.y), flat.normalized);
            if (height > 0f && Mathf.Abs(rightDot) < k_TopBlockSideDot)
            {
                return SaberBlockedType.BLOCKED_TOP;
            }

            if (height > -Jk2Units.ToMeters(k_UpperBlockDepthUnits))
            {
                return rightDot > 0f ? SaberBlockedType.BLOCKED_UPPER_RIGHT : SaberBlockedType.BLOCKED_UPPER_LEFT;
            }

            return rightDot > 0f ? SaberBlockedType.BLOCKED_LOWER_RIGHT : SaberBlockedType.BLOCKED_LOWER_LEFT;
        }

        /// <summary>
        /// Teammates are passed through unless friendly sabers are on, and a duel shuts out
        /// everyone but the two duellists.
        /// </summary>
        private bool CanHit(ICombatEntity attacker, ICombatEntity target)
        {
            PlayerState ps = attacker.ps;
            PlayerState targetPs = target.ps;
            if (ReferenceEquals(attacker, target) || target.Health <= 0
                || (ps.duelInProgress && ps.duelIndex != target.EntityNumber)
                || (targetPs.duelInProgress && targetPs.duelIndex != attacker.EntityNumber))
            {
                return false;
            }

            return m_Rules.FriendlySaber || m_World.Gametype < Jk2Gametype.GT_TEAM || attacker.Team != target.Team;
        }

        private void SaberSwing(IServerPlayer ent, SaberClientState state, Vector3 basePoint, Vector3 tip)
        {
            PlayerState ps = ent.ps;
            int clientNum = ent.EntityNumber;
            bool isAttacking = IsAttacking(ps);
            // Each swing starts a new animation (Flag_Link toggles when one is replayed), and may
            // then reach every target again; so may the first swing after a pause.
            if (!isAttacking || m_SwingAnims[clientNum] != ps.torsoAnim)
            {
                m_SwingAnims[clientNum] = isAttacking ? ps.torsoAnim : -1;
                m_SwingTargets[clientNum] = 0;
            }

            int steps = 1;
            if (m_Rules.SaberInterpolate)
            {
                float tipTravel = (tip - state.lastSaberTip).magnitude;
                steps = Mathf.Clamp(Mathf.CeilToInt(tipTravel / Jk2Units.ToMeters(k_SwingStepUnits)), 1, k_MaxSwingSteps);
            }

            Vector3 previousTip = state.lastSaberTip;
            for (int step = 1; step <= steps; step++)
            {
                float t = (float)step / steps;
                Vector3 stepBase = Vector3.Lerp(state.lastSaberBase, basePoint, t);
                Vector3 stepTip = Vector3.Lerp(state.lastSaberTip, tip, t);
                // Blades come first, so an attack stopped by a blade never reaches the body behind
                // it. The blade line and the tip's path since the last step are both traced.
                if ((isAttacking && BladeClash(ent, stepBase, stepTip))
                    || SwingTrace(ent, stepBase, stepTip, isAttacking)
                    || SwingTrace(ent, previousTip, stepTip, isAttacking))
                {
                    return;
                }

                previousTip = stepTip;
            }
        }

        /// <summary>
        /// Returns true when the swing was stopped by a blade.
        /// </summary>
        private bool BladeClash(IServerPlayer ent, Vector3 basePoint, Vector3 tip)
        {
            int clientNum = ent.EntityNumber;
            foreach (ICombatEntity other in m_World.Entities)
            {
                int bit = 1 << other.EntityNumber;
                SaberClientState otherState = GetClientState(other.EntityNumber);
                if ((m_SwingTargets[clientNum] & bit) != 0 || !otherState.hasCurrentPosition || !IsBladeOut(other) || !CanHit(ent, other))
                {
                    continue;
                }

                float distance = SegmentDistance(basePoint, tip, otherState.lastSaberBase, otherState.lastSaberTip, out Vector3 contact);
                if (distance > Jk2Units.ToMeters(k_BladeContactUnits))
                {
                    continue;
                }

                // A blade not itself attacking stops the swing only as a block; otherwise the swing
                // goes on to the body.
                bool isOtherAttacking = IsAttacking(other.ps);
                int strength = AttackStrength(ent.ps);
                if (!isOtherAttacking && !SaberCanBlock(other, contact, 0, MeansOfDeath.MOD_SABER, false, strength))
                {
                    continue;
                }

                m_SwingTargets[clientNum] |= bit;
                otherState.dangerTime = Time;
                if (!isOtherAttacking)
                {
                    Parry(ent, other, contact, strength);
                    return true;
                }

                // Two attacks meeting lock or bounce off each other.
                if (!TryStartSaberLock(ent, other))
                {
                    ent.ps.saberBlocked = (int)SaberBlockedType.BLOCKED_ATK_BOUNCE;
                    other.ps.saberBlocked = (int)SaberBlockedType.BLOCKED_ATK_BOUNCE;
                }

                m_Host.TempEntityEvent(EntityEvent.EV_SABER_BLOCK, contact, (basePoint - contact).normalized, 1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Traces one blade segment against bodies and the world. Returns true when the swing was
        /// parried.
        /// </summary>
        private bool SwingTrace(IServerPlayer ent, Vector3 start, Vector3 end, bool isAttacking)
        {
            if (m_Rules.DebugLines)
            {
                m_Host.TestLine(start, end, k_DebugLineColor, k_DebugLineTimeMs);
            }

            PmoveTrace tr = m_World.Trace(start, Vector3.zero, Vector3.zero, end, ent.EntityNumber, ContentFlags.MASK_SHOT);
            if (tr.fraction >= 1f || tr.entityNum >= Jk2Constants.ENTITYNUM_WORLD)
            {
                return false;
            }

            PlayerState ps = ent.ps;
            Vector3 direction = (end - start).normalized;
            if (tr.entityNum >= k_MaxClients)
            {
                // World entities take attack damage, at most once per debounce.
                if (isAttacking && ps.saberDamageDebounceTime <= Time
                    && m_Host.DamageWorldEntity(tr.entityNum, ent, direction, tr.endpos, s_AttackDamage[AttackStrength(ps)], MeansOfDeath.MOD_SABER))
                {
                    ps.saberDamageDebounceTime = Time + k_WorldWoundDebounceMs;
                    m_Host.TempEntityEvent(EntityEvent.EV_SABER_HIT, tr.endpos, -direction, 0);
                }

                return false;
            }

            ICombatEntity target = m_World.GetEntity(tr.entityNum);
            if (target == null || !CanHit(ent, target))
            {
                return false;
            }

            if (!isAttacking)
            {
                // An idle blade only grazes, without knockback, once per debounce.
                if (ps.saberIdleWound <= Time)
                {
                    ps.saberIdleWound = Time + k_IdleWoundDebounceMs;
                    Wound(ent, target, tr.endpos, direction, k_IdleDamage, DamageFlags.DAMAGE_NO_KNOCKBACK);
                }

                return false;
            }

            int bit = 1 << target.EntityNumber;
            if ((m_SwingTargets[ent.EntityNumber] & bit) != 0)
            {
                return false;
            }

            m_SwingTargets[ent.EntityNumber] |= bit;
            GetClientState(target.EntityNumber).dangerTime = Time;
            int strength = AttackStrength(ps);
            if (SaberCanBlock(target, tr.endpos, 0, MeansOfDeath.MOD_SABER, false, strength))
            {
                Parry(ent, target, tr.endpos, strength);
                return true;
            }

            Wound(ent, target, tr.endpos, direction, s_AttackDamage[strength], DamageFlags.DAMAGE_NORMAL);
            return false;
        }

        /// <summary>
        /// An attack stronger than the defense level breaks the defender's parry; any other
        /// parried attack bounces off.
        /// </summary>
        private void Parry(ICombatEntity attacker, ICombatEntity defender, Vector3 point, int strength)
        {
            if (strength > defender.ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERDEFEND])
            {
                defender.ps.saberBlocked = (int)SaberBlockedType.BLOCKED_PARRY_BROKEN;
            }
            else
            {
                attacker.ps.saberBlocked = (int)SaberBlockedType.BLOCKED_ATK_BOUNCE;
            }

            m_Host.TempEntityEvent(EntityEvent.EV_SABER_BLOCK, point, (attacker.ps.origin - point).normalized, 1);
        }

        private void Wound(ICombatEntity attacker, ICombatEntity target, Vector3 point, Vector3 direction, int damage, int dflags)
        {
            DamageRequest request = default;
            request.target = target;
            request.attacker = attacker;
            request.direction = direction;
            request.point = point;
            request.damage = damage;
            request.dflags = dflags;
            request.mod = MeansOfDeath.MOD_SABER;
            m_World.Damage(in request);
            m_Host.TempEntityEvent(EntityEvent.EV_SABER_HIT, point, -direction, 1);
        }

        /// <summary>
        /// Two attackers lock when locking is on, neither is locked, both stand on the ground
        /// facing each other within the distances Pmove holds a lock at, and the roll allows. The
        /// attacker's move quadrant picks the lock: the top gives the body lock, the right and
        /// left sides the two circle locks, the bottom a random one.
        /// </summary>
        private bool TryStartSaberLock(ICombatEntity attacker, ICombatEntity defender)
        {
            PlayerState ps = attacker.ps;
            PlayerState enemyPs = defender.ps;
            float distance = (ps.origin - enemyPs.origin).magnitude;
            if (!m_Rules.SaberLocking || ps.saberLockTime > Time || enemyPs.saberLockTime > Time
                || ps.groundEntityNum == Jk2Constants.ENTITYNUM_NONE || enemyPs.groundEntityNum == Jk2Constants.ENTITYNUM_NONE
                || distance < Jk2Units.ToMeters(k_LockMinDistanceUnits) || distance > Jk2Units.ToMeters(k_LockMaxDistanceUnits)
                || !SaberMath.InFront(enemyPs.origin, ps.origin, ps.viewangles, k_LockFacingDot)
                || !SaberMath.InFront(ps.origin, enemyPs.origin, enemyPs.viewangles, k_LockFacingDot)
                || m_Random.Next(0, k_LockChanceOutOf) != 0)
            {
                return false;
            }

            SabersLockMode mode = LockModeFor(m_Moves[ps.saberMove].startQuad);
            if (mode == SabersLockMode.LOCK_RANDOM)
            {
                mode = (SabersLockMode)m_Random.Next(0, (int)SabersLockMode.LOCK_RANDOM);
            }

            // Each pair holds one pose won at its last frame and one won at its first.
            bool isRightSide = mode == SabersLockMode.LOCK_DIAG_TR || mode == SabersLockMode.LOCK_R || mode == SabersLockMode.LOCK_DIAG_BR;
            if (mode == SabersLockMode.LOCK_TOP)
            {
                StartSaberLock(ps, Jk2Anim.BOTH_BF2LOCK, defender.EntityNumber);
                StartSaberLock(enemyPs, Jk2Anim.BOTH_BF1LOCK, attacker.EntityNumber);
            }
            else
            {
                StartSaberLock(ps, isRightSide ? Jk2Anim.BOTH_CCWCIRCLELOCK : Jk2Anim.BOTH_CWCIRCLELOCK, defender.EntityNumber);
                StartSaberLock(enemyPs, isRightSide ? Jk2Anim.BOTH_CWCIRCLELOCK : Jk2Anim.BOTH_CCWCIRCLELOCK, attacker.EntityNumber);
            }

            return true;
        }

        private static SabersLockMode LockModeFor(SaberQuadrant quadrant)
        {
            switch (quadrant)
            {
                case SaberQuadrant.Q_T: return SabersLockMode.LOCK_TOP;
                case SaberQuadrant.Q_TR: return SabersLockMode.LOCK_DIAG_TR;
                case SaberQuadrant.Q_TL: return SabersLockMode.LOCK_DIAG_TL;
                case SaberQuadrant.Q_BR: return SabersLockMode.LOCK_DIAG_BR;
                case SaberQuadrant.Q_BL: return SabersLockMode.LOCK_DIAG_BL;
                case SaberQuadrant.Q_R: return SabersLockMode.LOCK_R;
                case SaberQuadrant.Q_L: return SabersLockMode.LOCK_L;
                default: return SabersLockMode.LOCK_RANDOM;
            }
        }

        /// <summary>
        /// Both body parts take the lock pose, restarted, with the lock frame in its middle, so
        /// either side needs the same progress to win.
        /// </summary>
        private void StartSaberLock(PlayerState ps, Jk2Anim lockAnim, int enemy)
        {
            AnimationData anim = m_Animations[lockAnim];
            int link = (int)Jk2Anim.Flag_Link;
            ps.torsoAnim = ((ps.torsoAnim & link) ^ link) | (int)lockAnim;
            ps.legsAnim = ((ps.legsAnim & link) ^ link) | (int)lockAnim;
            ps.torsoTimer = k_SaberLockTimeMs;
            ps.legsTimer = k_SaberLockTimeMs;
            ps.saberLockTime = Time + k_SaberLockTimeMs;
            ps.saberLockEnemy = enemy;
            ps.saberLockFrame = anim.firstFrame + anim.numFrames / 2;
            ps.saberLockHits = 0;
            ps.saberLockAdvance = false;
            ps.saberMove = (int)SaberMove.LS_NONE;
            ps.saberBlocked = (int)SaberBlockedType.BLOCKED_NONE;
            ps.weaponTime = 0;
            ps.velocity = Vector3.zero;
        }

        /// <summary>
        /// Sends the saber out from the blade (or the eyes) along the view, spinning about its
        /// yaw. Throwing again waits until it is back and the rethrow delay has passed.
        /// </summary>
        private void ThrowSaber(IServerPlayer ent, ThrownSaber saber)
        {
            PlayerState ps = ent.ps;
            Vector3 start = m_Blades.TryGetBlade(ent, out Vector3 basePoint, out _) ? basePoint : ent.EyePosition;
            PmoveMath.AngleVectors(ps.viewangles, out Vector3 forward, out _, out _);
            int level = Mathf.Clamp(ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERTHROW], Jk2Constants.FORCE_LEVEL_1, Jk2Constants.FORCE_LEVEL_3);
            saber.speed = (int)k_ThrowSpeedUnits;
            saber.damage = s_AttackDamage[level];
            saber.pos.trType = SaberTrajectoryType.TR_LINEAR;
            saber.pos.trTime = Time;
            saber.pos.trBase = start;
            saber.pos.trDelta = forward * Jk2Units.ToMeters(saber.speed);
            saber.apos.trType = SaberTrajectoryType.TR_LINEAR;
            saber.apos.trTime = Time;
            saber.apos.trBase = new Vector3(0f, ps.viewangles.y, 0f);
            saber.apos.trDelta = new Vector3(0f, k_ThrowSpinDegreesPerSecond, 0f);
            saber.currentOrigin = start;
            saber.currentAngles = saber.apos.trBase;
            saber.pos1 = start;
            saber.think = SaberThink.SaberFirstThrown;
            saber.touch = SaberTouch.ThrownSaberTouch;
            saber.contents = ContentFlags.CONTENTS_LIGHTSABER;
            saber.inuse = true;
            saber.noClient = false;
            saber.saberInFlight = true;
            saber.Link();
            ps.saberCanThrow = false;
            ps.saberDidThrowTime = Time;
            m_Host.UpdateSaberEntity(saber);
        }

        private void RunThrownSaber(ThrownSaber saber)
        {
            ICombatEntity owner = m_World.GetEntity(saber.ownerNum);
            // An owner that died, dropped the saber or left frees it; a dead owner's saber falls on
            // as the dead saber.
            if (owner == null || owner.Health <= 0 || !owner.ps.saberInFlight || owner.ps.weapon != (int)Jk2Weapon.WP_SABER)
            {
                if (owner != null && owner.Health <= 0)
                {
                    DropDeadSaber(saber);
                }

                saber.think = SaberThink.FreeEntity;
            }

            switch (saber.think)
            {
                case SaberThink.SaberFirstThrown:
                    SaberFirstThrown(saber, owner);
                    break;
                case SaberThink.SaberBackToOwner:
                    SaberBackToOwner(saber, owner);
                    break;
                default:
                    ReleaseSaber(saber);
                    return;
            }

            if (saber.inuse)
            {
                saber.currentAngles = saber.apos.EvaluateAngles(Time);
                saber.Link();
                m_Host.UpdateSaberEntity(saber);
            }
        }

        /// <summary>
        /// Outward flight: the first thing hit is touched and the saber turns back, as it does at
        /// the end of its range or out of the owner's sight.
        /// </summary>
        private void SaberFirstThrown(ThrownSaber saber, ICombatEntity owner)
        {
            Vector3 end = saber.pos.Evaluate(Time);
            PmoveTrace tr = m_World.Trace(saber.currentOrigin, saber.mins, saber.maxs, end, saber.ownerNum, saber.clipmask);
            if (!tr.allsolid)
            {
                saber.currentOrigin = tr.endpos;
            }

            int level = Mathf.Clamp(owner.ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERTHROW], Jk2Constants.FORCE_LEVEL_1, Jk2Constants.FORCE_LEVEL_3);
            if (tr.fraction < 1f || tr.startsolid)
            {
                if (saber.touch == SaberTouch.ThrownSaberTouch)
                {
                    ThrownSaberTouch(saber, owner, tr, level);
                }
            }
            else if ((saber.currentOrigin - saber.pos1).magnitude < Jk2Units.ToMeters(s_ThrowRangeUnits[level])
                && m_Host.InPVS(owner.EyePosition, saber.currentOrigin))
            {
                return;
            }

            ReturnToOwner(saber, owner);
        }

        private void ThrownSaberTouch(ThrownSaber saber, ICombatEntity owner, in PmoveTrace tr, int level)
        {
            Vector3 direction = saber.pos.trDelta.normalized;
            ICombatEntity other = tr.entityNum < k_MaxClients ? m_World.GetEntity(tr.entityNum) : null;
            if (other != null)
            {
                if (!CanHit(owner, other))
                {
                    return;
                }

                if (SaberCanBlock(other, saber.currentOrigin, 0, MeansOfDeath.MOD_SABER, true, level))
                {
                    m_Host.TempEntityEvent(EntityEvent.EV_SABER_BLOCK, saber.currentOrigin, -direction, 1);
                    return;
                }

                Wound(owner, other, tr.endpos, direction, saber.damage, DamageFlags.DAMAGE_NORMAL);
                return;
            }

            if (tr.entityNum < Jk2Constants.ENTITYNUM_WORLD && m_Host.DamageWorldEntity(tr.entityNum, owner, direction, tr.endpos, saber.damage, MeansOfDeath.MOD_SABER))
            {
                m_Host.TempEntityEvent(EntityEvent.EV_SABER_HIT, tr.endpos, -direction, 0);
            }
        }

        private void ReturnToOwner(ThrownSaber saber, ICombatEntity owner)
        {
            saber.think = SaberThink.SaberBackToOwner;
            saber.touch = SaberTouch.SaberGotHit;
            HomeOnOwner(saber, owner, saber.currentOrigin);
        }

        /// <summary>
        /// The way back passes through the world and touches nobody. The saber is caught near the
        /// owner's eyes, or once it has flown past them.
        /// </summary>
        private void SaberBackToOwner(ThrownSaber saber, ICombatEntity owner)
        {
            Vector3 origin = saber.pos.Evaluate(Time);
            Vector3 toOwner = owner.EyePosition - origin;
            if (toOwner.magnitude <= Jk2Units.ToMeters(k_CatchDistanceUnits) || Vector3.Dot(toOwner, saber.pos.trDelta) <= 0f)
            {
                ReleaseSaber(saber);
                owner.ps.saberInFlight = false;
                owner.ps.saberThrowDelay = Time + k_RethrowDelayMs;
                return;
            }

            HomeOnOwner(saber, owner, origin);
        }

        private void HomeOnOwner(ThrownSaber saber, ICombatEntity owner, Vector3 origin)
        {
            saber.currentOrigin = origin;
            saber.pos.trTime = Time;
            saber.pos.trBase = origin;
            saber.pos.trDelta = (owner.EyePosition - origin).normalized * Jk2Units.ToMeters(saber.speed);
        }

        /// <summary>
        /// The dead saber takes over the thrown saber's place, flight and spin, and falls from
        /// there.
        /// </summary>
        private void DropDeadSaber(ThrownSaber saber)
        {
            DeadSaber dead = new DeadSaber(saber.EntityNumber)
            {
                currentOrigin = saber.currentOrigin,
                currentAngles = saber.currentAngles,
                mins = saber.mins,
                maxs = saber.maxs,
                clipmask = ContentFlags.MASK_SOLID,
                bounceCount = k_DeadSaberBounces
            };
            dead.pos.trType = SaberTrajectoryType.TR_GRAVITY;
            dead.pos.trTime = Time;
            dead.pos.trBase = saber.currentOrigin;
            dead.pos.trDelta = saber.pos.EvaluateDelta(Time);
            dead.apos.trType = SaberTrajectoryType.TR_GRAVITY;
            dead.apos.trTime = Time;
            dead.apos.trBase = saber.currentAngles;
            dead.apos.trDelta = saber.apos.trDelta;
            m_DeadSabers[saber.ownerNum] = dead;
            dead.Link();
            m_Host.UpdateSaberEntity(dead);
        }

        /// <summary>
        /// Falls and bounces until its bounces are spent, then lies still; once expired it goes.
        /// </summary>
        private void RunDeadSaber(DeadSaber dead)
        {
            if (dead.isExpired)
            {
                m_Host.RemoveSaberEntity(dead);
                dead.Unlink();
                dead.inuse = false;
                return;
            }

            if (dead.pos.trType != SaberTrajectoryType.TR_STATIONARY)
            {
                PmoveTrace tr = m_World.Trace(dead.currentOrigin, dead.mins, dead.maxs, dead.pos.Evaluate(Time), Jk2Constants.ENTITYNUM_NONE, dead.clipmask);
                if (!tr.allsolid)
                {
                    dead.currentOrigin = tr.endpos;
                }

                if (tr.fraction < 1f || tr.startsolid)
                {
                    BounceDeadSaber(dead, tr);
                }

                dead.currentAngles = dead.apos.EvaluateAngles(Time);
                dead.Link();
            }

            m_Host.UpdateSaberEntity(dead);
        }

        private void BounceDeadSaber(DeadSaber dead, in PmoveTrace tr)
        {
            if (dead.bounceCount <= 0)
            {
                dead.pos.trType = SaberTrajectoryType.TR_STATIONARY;
                dead.pos.trBase = dead.currentOrigin;
                dead.apos.trBase = dead.apos.EvaluateAngles(Time);
                dead.apos.trType = SaberTrajectoryType.TR_STATIONARY;
                return;
            }

            dead.bounceCount--;
            Vector3 velocity = dead.pos.EvaluateDelta(Time);
            dead.pos.trDelta = (velocity - 2f * Vector3.Dot(velocity, tr.planeNormal) * tr.planeNormal) * k_DeadSaberBounceScale;
            // Lifted off the surface, so the next trace does not start in it.
            dead.currentOrigin += tr.planeNormal * Jk2Units.ToMeters(k_DeadSaberLiftUnits);
            dead.pos.trBase = dead.currentOrigin;
            dead.pos.trTime = Time;
        }

        private void ExpireDeadSaber(int clientNum)
        {
            if (m_DeadSabers[clientNum] != null)
            {
                m_DeadSabers[clientNum].isExpired = true;
            }
        }

        /// <summary>
        /// Takes the saber out of the world and back into its owner's hand state.
        /// </summary>
        private void ReleaseSaber(ThrownSaber saber)
        {
            m_Host.RemoveSaberEntity(saber);
            saber.Unlink();
            saber.inuse = false;
            saber.noClient = true;
            saber.saberInFlight = false;
            saber.contents = 0;
            saber.think = SaberThink.SaberUpdateSelf;
            saber.touch = SaberTouch.SaberGotHit;
        }

        /// <summary>
        /// Distance between the closest points of segments p1-q1 and p2-q2; contact is the point
        /// halfway between them.
        /// </summary>
        private static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 contact)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float b = Vector3.Dot(d1, d2);
            float c = Vector3.Dot(d1, r);
            float f = Vector3.Dot(d2, r);
            float denominator = a * e - b * b;
            // Parallel blades measure from the first one's base.
            float s = denominator > 0f ? Mathf.Clamp01((b * f - c * e) / denominator) : 0f;
            float t = (b * s + f) / e;
            if (t < 0f)
            {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
            }
            else if (t > 1f)
            {
                t = 1f;
                s = Mathf.Clamp01((b - c) / a);
            }

            Vector3 closest1 = p1 + d1 * s;
            Vector3 closest2 = p2 + d2 * t;
            contact = (closest1 + closest2) * 0.5f;
            return (closest1 - closest2).magnitude;
        }
    }
}
