/*
 * Runs the lightsaber rules for one player per movement frame, reading and writing the PlayerState
 * held by a PmoveContext and, during a saber lock, the opponent's PlayerState as well.
 * WeaponLightsaber is the entry point. It first runs or ends a saber lock, then updates a
 * holstered or drawn saber (throw, blocks, weapon timer) and any weapon change. Last,
 * StartNextSaberMove picks a move and SetSaberMove plays it. Moves are integer indices into
 * pm.saberMoves, grouped in fixed ranges, and weaponTime gates nearly every step, so a move cannot
 * start until the previous one's timer has run out. ForcePowerDrain is a separate helper that
 * charges force costs.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// Saber combo state-machine rules: lock, move selection, movement moves, lines,
    /// saber weapon fire state and force-cost signaling.
    /// </summary>
    public static class SaberMoveLogic
    {
        /// <summary>
        /// Lock distances are in the game's units and are converted with Jk2Units.ToMeters before
        /// use; SaberLocked breaks the lock when the players are closer than 8 units or farther
        /// apart than 80 units.
        /// </summary>
        const float k_LockMinDistance = 8f;
        const float k_LockMaxDistance = 80f;
        /// <summary>
        /// The horizontal push is this value times a strength. LockBreakVelocity is passed 8 for a
        /// knocked-down loser (320 units) and 4 for each player on a draw (160 units).
        /// </summary>
        const float k_LockBreakPushPerStrength = 40f;
        const int k_LockBreakWinStrength = 8;
        const int k_LockBreakDrawStrength = 4;
        const float k_LockBreakLoserUpSpeed = 100f;
        const float k_LockBreakDrawUpSpeed = 150f;
        /// <summary>
        /// Times in milliseconds, added to pm.cmd.serverTime in KnockDownLockLoser: knockdown for
        /// 1100 ms, kill credit to the winner for 5000 ms, and a debounce ending 100 ms after the
        /// break.
        /// </summary>
        const int k_LockLoserKnockdownTime = 1100;
        const int k_LockLoserKillCreditTime = 5000;
        const int k_LockLoserKillCreditDebounce = 100;
        const int k_LockLoserJumpEventMaxParm = 75;
        const int k_LockPainEventHealth = 80;
        /// <summary>
        /// Upper bound for the Q_irand rolls that decide whether lock jump and pain events are
        /// sent.
        /// </summary>
        const int k_LockSoundRoll = 2;
        /// <summary>
        /// Ceiling for saberAttackChainCount, which SaberKataDone compares against random
        /// thresholds.
        /// </summary>
        const int k_MaxAttackChainCount = 16;
        /// <summary>
        /// Probe lengths along the flat view direction. A negative length, as used by CanBackstab,
        /// probes behind the player.
        /// </summary>
        const float k_BackStabDistance = 128f;
        const float k_FlipHackDistance = 200f;
        const float k_GroundTraceLength = 4096f;
        const float k_SpecialJumpMaxGroundDistance = 32f;
        const float k_FlipMinRiseSpeed = 100f;
        const float k_FlipForwardSpeed = 50f;
        const float k_FlipUpSpeed = 400f;
        const float k_FlipUpSpeedMinSameLevel = 200f;
        const float k_FlipUpSpeedMin = 100f;
        const float k_FlipHeightGain = 1.5f;
        const float k_LungeForwardSpeed = 150f;
        const float k_JumpAttackForwardSpeed = 300f;
        const float k_JumpAttackUpSpeed = 280f;
        const int k_SaberFireTime = 100;
        const int k_DirectAnimBlendTime = 100;
        /// <summary>
        /// Sentinel that SaberAttackForMovement returns when no attack applies. It is -1, so it is
        /// distinct from k_MoveNone (0), which the other selectors use for "nothing chosen".
        /// </summary>
        public const int k_NoAttackMove = -1;
        /// <summary>
        /// Move index layout: 0 is none, 1 is ready, 4-10 are basic attacks, 18-24 are starts,
        /// 25-31 are returns and 32-73 are transitions. Attacks, starts and returns each hold seven
        /// entries in the same order, so adding a fixed offset turns attack i into its start or its
        /// return.
        /// </summary>
        const int k_MoveNone = 0;
        const int k_MoveReady = 1;
        const int k_FirstAttack = 4;
        const int k_LastAttack = 10;
        const int k_FirstStart = 18;
        const int k_LastStart = 24;
        const int k_FirstReturn = 25;
        const int k_LastReturn = 31;
        const int k_FirstTransition = 32;
        const int k_LastTransition = 73;
        /// <summary>
        /// Inclusive random ranges for SaberKataDone: the strong stance ends a chain after 0-1
        /// attacks, the medium stance after 2-5.
        /// </summary>
        const int k_StrongChainMin = 0;
        const int k_StrongChainMax = 1;
        const int k_MediumChainMin = 2;
        const int k_MediumChainMax = 5;
        /// <summary>
        /// Number of animations per saber stance. StanceAnimOffset multiplies it by the stance
        /// index to reach the same animation in another stance's group.
        /// </summary>
        const int k_SaberAnimGroupSize = 77;
        /// <summary>
        /// groundEntityNum value meaning the player is standing on nothing; StartSelectedMove uses
        /// it to detect airborne players.
        /// </summary>
        const int k_EntityNumNone = 1023;
        /// <summary>
        /// Entity numbers below this count as clients when ProbeForClient decides whether a trace
        /// hit a player.
        /// </summary>
        const int k_MaxClients = 32;

        #region SaberPmove.cc

        /// <summary>
        /// Start the next saber move: pick follow-up move, then animate.
        /// </summary>
        static bool StartNextSaberMove(PmoveContext pm)
        {
            // Any out-of-range move, including 0, is treated as ready, so the table lookups below
            // always get a valid index.
            PlayerState ps = pm.ps;
            int curmove = ps.saberMove > k_MoveNone && ps.saberMove < (int)SaberMove.LS_MOVE_MAX
                ? ps.saberMove
                : k_MoveReady;
            int newmove = k_MoveNone;

            // With the attack button released, a move may only continue on its own (start into
            // attack, attack into return, and so on). If no continuation exists, the saber goes
            // back to ready and no move starts.
            if ((pm.cmd.buttons & CommandButtons.BUTTON_ATTACK) == 0)
            {
                UpdateWeaponStateWithoutAttack(ps);
                if (!TryGetFollowUpMove(pm, curmove, out newmove))
                {
                    SetSaberMove(pm, k_MoveReady);
                    return false;
                }
            }

            // A running weaponTime means the current move is still playing. Any follow-up found
            // above waits for a later frame, and the weapon stays in the firing state.
            if (ps.weaponTime > 0)
            {
                ps.weaponstate = (int)WeaponState.WEAPON_FIRING;
                return false;
            }

            // After a parry or reflect, the counterattack chosen from the quadrant where it ended
            // overrides any follow-up picked above.
            int parryAttackMove = IsParryOrReflect(curmove)
                ? AttackAfterParry(pm.saberMoves[curmove].endQuad)
                : k_MoveNone;
            if (parryAttackMove != k_MoveNone)
            {
                newmove = parryAttackMove;
            }

            // Only when neither a follow-up nor a counter was found does input-driven selection
            // run. That selection may also return k_MoveNone.
            if (newmove == k_MoveNone)
            {
                newmove = SelectAttackMove(pm, curmove);
            }

            // Returning true makes WeaponLightsaber call EnterFiringState for the move just set.
            StartSelectedMove(pm, curmove, newmove);
            return true;
        }

        /// <summary>
        /// A newmove of k_MoveNone means nothing was selected. The current move's chain_attack is
        /// then played, and that case is treated as a chained attack.
        /// </summary>
        static void StartSelectedMove(PmoveContext pm, int curmove, int newmove)
        {
            PlayerState ps = pm.ps;
            bool chainedAttack = newmove == k_MoveNone;
            if (newmove == k_MoveNone)
            {
                newmove = (int)pm.saberMoves[curmove].chain_attack;
            }

            // A chained attack started with no forward, side or downward input while on the ground
            // also drives the legs. Example: standing still on the floor, the legs get the move's
            // animation with override and hold; if the player is strafing, only the torso
            // animates.
            bool directAnim = chainedAttack
                && pm.cmd.forwardmove == 0
                && pm.cmd.rightmove == 0
                && pm.cmd.upmove >= 0
                && ps.groundEntityNum != k_EntityNumNone;

            ps.saberActive = true;

            // SetSaberMove runs before the legs animation, so the torso (or full body) is set
            // first and the legs call then overrides the legs part with a fixed 100 ms blend.
            SetSaberMove(pm, newmove);
            if (directAnim)
            {
                PlayerAnimation.SetAnim(
                    pm, (int)SetAnim.SETANIM_LEGS, (int)pm.saberMoves[newmove].animToUse,
                    (int)SetAnim.SETANIM_FLAG_OVERRIDE | (int)SetAnim.SETANIM_FLAG_HOLD, k_DirectAnimBlendTime);
            }

            // weaponTime takes the torsoTimer value as it stands after the animation calls.
            // StartNextSaberMove refuses new moves until it counts down to zero.
            ps.weaponTime = ps.torsoTimer;
        }

        /// <summary>
        /// A move still timing out keeps the firing state. Otherwise the weapon drops to idle,
        /// unless it is already ready.
        /// </summary>
        static void UpdateWeaponStateWithoutAttack(PlayerState ps)
        {
            if (ps.weaponTime != 0)
            {
                ps.weaponstate = (int)WeaponState.WEAPON_FIRING;
            }
            else if (ps.weaponstate != (int)WeaponState.WEAPON_READY)
            {
                ps.weaponstate = (int)WeaponState.WEAPON_IDLE;
            }
        }

        /// <summary>
        /// Follow-up without attack input: a start leads into its attack, an attack into its return
        /// (attack 4 gives 4 - 4 + 25 = 25), a transition into its chain_attack, and a bounce into
        /// its chain_idle. Any other move has no continuation.
        /// </summary>
        static bool TryGetFollowUpMove(PmoveContext pm, int curmove, out int newmove)
        {
            if (IsStart(curmove))
            {
                newmove = AttackForStart(curmove);
                return true;
            }

            if (IsBasicAttack(curmove))
            {
                newmove = k_FirstReturn + (curmove - k_FirstAttack);
                return true;
            }

            if (SaberInTransition(curmove))
            {
                newmove = (int)pm.saberMoves[curmove].chain_attack;
                return true;
            }

            if (SaberInBounce(curmove))
            {
                newmove = (int)pm.saberMoves[curmove].chain_idle;
                return true;
            }

            newmove = k_MoveNone;
            return false;
        }

        /// <summary>
        /// Counterattack after a parry, chosen by the parry's ending quadrant: top leads to
        /// k_LastAttack (10), and each corner swings diagonally away from where the parry ended.
        /// Side and bottom quadrants give no counter.
        /// </summary>
        static int AttackAfterParry(SaberQuadrant endQuad)
        {
            switch (endQuad)
            {
                case SaberQuadrant.Q_T: return k_LastAttack;
                case SaberQuadrant.Q_TR: return (int)SaberMove.LS_A_TL2BR;
                case SaberQuadrant.Q_TL: return (int)SaberMove.LS_A_TR2BL;
                case SaberQuadrant.Q_BR: return (int)SaberMove.LS_A_BR2TL;
                case SaberQuadrant.Q_BL: return (int)SaberMove.LS_A_BL2TR;
                default: return k_MoveNone;
            }
        }

        /// <summary>
        /// Priority order: a transition finishes into its chained attack, a start into its attack,
        /// a finished kata into the idle chain, and otherwise the movement keys decide. Any choice
        /// then goes through SaberAnimTransitionAnim, which may replace it with a start or
        /// transition move. A k_NoAttackMove from movement leaves the result at k_MoveNone.
        /// </summary>
        static int SelectAttackMove(PmoveContext pm, int curmove)
        {
            int newmove = k_MoveNone;
            if (SaberInTransition(curmove))
            {
                newmove = (int)pm.saberMoves[curmove].chain_attack;
            }
            else if (IsStart(curmove))
            {
                newmove = AttackForStart(curmove);
            }
            else if (SaberKataDone(pm))
            {
                newmove = (int)pm.saberMoves[curmove].chain_idle;
            }
            else
            {
                int movementMove = SaberAttackForMovement(pm, curmove);
                if (movementMove != k_NoAttackMove)
                {
                    newmove = movementMove;
                }
            }

            return newmove != k_MoveNone ? SaberAnimTransitionAnim(pm, curmove, newmove) : k_MoveNone;
        }

        /// <summary>
        /// Parry/reflect reactions to a saber block, chosen from the block type.
        /// </summary>
        static void ReactToSaberBlock(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // Recorded before any change, because the parry moves below and the 150 ms hold can
            // set weaponTime.
            bool firstParry = ps.weaponTime == 0;

            switch ((SaberBlockedType)ps.saberBlocked)
            {
                case SaberBlockedType.BLOCKED_PARRY_BROKEN: ApplyBrokenParry(pm); break;
                case SaberBlockedType.BLOCKED_ATK_BOUNCE: ApplyAttackBounce(pm); break;
                case SaberBlockedType.BLOCKED_UPPER_RIGHT: SetSaberMove(pm, (int)SaberMove.LS_PARRY_UR); break;
                case SaberBlockedType.BLOCKED_UPPER_RIGHT_PROJ: SetSaberMove(pm, (int)SaberMove.LS_REFLECT_UR); break;
                case SaberBlockedType.BLOCKED_UPPER_LEFT: SetSaberMove(pm, (int)SaberMove.LS_PARRY_UL); break;
                case SaberBlockedType.BLOCKED_UPPER_LEFT_PROJ: SetSaberMove(pm, (int)SaberMove.LS_REFLECT_UL); break;
                case SaberBlockedType.BLOCKED_LOWER_RIGHT: SetSaberMove(pm, (int)SaberMove.LS_PARRY_LR); break;
                case SaberBlockedType.BLOCKED_LOWER_RIGHT_PROJ: SetSaberMove(pm, (int)SaberMove.LS_REFLECT_LR); break;
                case SaberBlockedType.BLOCKED_LOWER_LEFT: SetSaberMove(pm, (int)SaberMove.LS_PARRY_LL); break;
                case SaberBlockedType.BLOCKED_LOWER_LEFT_PROJ: SetSaberMove(pm, (int)SaberMove.LS_REFLECT_LL); break;
                case SaberBlockedType.BLOCKED_TOP: SetSaberMove(pm, (int)SaberMove.LS_PARRY_UP); break;
                case SaberBlockedType.BLOCKED_TOP_PROJ: SetSaberMove(pm, (int)SaberMove.LS_REFLECT_UP); break;
                // Block codes not listed here are cleared, so an unrecognised block does not stall
                // UpdateDrawnSaber on later frames.
                default: ps.saberBlocked = (int)SaberBlockedType.BLOCKED_NONE; break;
            }

            // Parries and reflects that set no timer of their own still hold for a fixed 150 ms.
            // Broken parries and bounces keep the timer from their move's animation.
            if (ps.saberBlocked != (int)SaberBlockedType.BLOCKED_PARRY_BROKEN
                && ps.saberBlocked != (int)SaberBlockedType.BLOCKED_ATK_BOUNCE
                && ps.weaponTime < 1)
            {
                ps.torsoTimer = 150;
                ps.weaponTime = ps.torsoTimer;
            }

            // weaponstate is set to ready only when a timer was already running at entry; a first
            // parry leaves the weapon state unchanged.
            if (!firstParry)
            {
                ps.weaponstate = (int)WeaponState.WEAPON_READY;
            }
        }

        /// <summary>
        /// A broken parry that is already playing is set again. Otherwise the current parry is
        /// mapped to its broken version. A move with no mapping is left alone and saberBlocked
        /// stays set.
        /// </summary>
        static void ApplyBrokenParry(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            int brokenParryMove = SaberInBrokenParry(ps.saberMove)
                ? ps.saberMove
                : BrokenParryForParry(ps.saberMove);
            if (brokenParryMove == k_MoveNone)
            {
                return;
            }

            SetSaberMove(pm, brokenParryMove);
            ps.weaponTime = ps.torsoTimer;
        }

        static void ApplyAttackBounce(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // Moves from index 32 upward (transitions and later) cannot bounce; the block is
            // simply cleared.
            if (ps.saberMove >= k_FirstTransition)
            {
                ps.saberBlocked = (int)SaberBlockedType.BLOCKED_NONE;
                return;
            }

            // The bounce depends on where the interrupted swing started: holding attack turns it
            // into a transition toward a new quadrant, otherwise the saber returns from that start
            // quadrant.
            SaberQuadrant startQuad = pm.saberMoves[ps.saberMove].startQuad;
            int bounceMove = (pm.cmd.buttons & CommandButtons.BUTTON_ATTACK) != 0
                ? BounceIntoNewAttack(pm, startQuad)
                : ReturnMoveForStartQuad(startQuad);
            SetSaberMove(pm, bounceMove);
            ps.weaponTime = ps.torsoTimer;
        }

        static int BounceIntoNewAttack(PmoveContext pm, SaberQuadrant startQuad)
        {
            // The quadrant chosen by the movement keys is kept unless it equals the start
            // quadrant. In that case random quadrants between Q_BR and Q_BL are drawn until one
            // differs, so the transition never starts and ends in the same quadrant.
            int movementQuad = SaberMoveQuadrantForMovement(in pm.cmd);
            while (movementQuad == (int)startQuad)
            {
                movementQuad = TimeSyncRandom.irand_timesync(pm, (int)SaberQuadrant.Q_BR, (int)SaberQuadrant.Q_BL);
            }

            return (int)pm.saberMoves.GetTransition(startQuad, (SaberQuadrant)movementQuad);
        }

        /// <summary>
        /// Quadrant values below Q_T map straight onto the return range, and Q_T has its own
        /// return. Values above Q_T use 25 + 3 + (quad - 4); for example a quadrant value of 5
        /// gives 29.
        /// </summary>
        static int ReturnMoveForStartQuad(SaberQuadrant startQuad)
        {
            if (startQuad == SaberQuadrant.Q_T)
            {
                return (int)SaberMove.LS_R_BL2TR;
            }

            if (startQuad < SaberQuadrant.Q_T)
            {
                return k_FirstReturn + (int)startQuad;
            }

            return k_FirstReturn + 3 + ((int)startQuad - 4);
        }

        #endregion

        #region SaberLock.cc

        /// <summary>
        /// Only saberLockFrame is written; TryAdvanceSaberLock reads it on the next advance. The
        /// torso and legs flags have no effect here.
        /// </summary>
        public static void SetAnimFrame(PlayerState gent, int frame, bool torso, bool legs)
        {
            gent.saberLockFrame = frame;
        }

        public static void SaberLockBreak(PmoveContext pm, PlayerState genemy, bool victory)
        {
            PlayerState ps = pm.ps;
            // Checked before the SetAnim call below, which can replace torsoAnim with the break
            // animation.
            bool winningAtEnd = victory && IsSaberLockAnim(ps.torsoAnim);
            // Assigns the break moves for the lock animation being played and returns the
            // animation both players' bodies should play.
            int referenceAnim = ApplyLockBreakMoves(ps, genemy, victory);

            PlayerAnimation.SetAnim(pm, (int)SetAnim.SETANIM_BOTH, referenceAnim,
                (int)SetAnim.SETANIM_FLAG_OVERRIDE | (int)SetAnim.SETANIM_FLAG_HOLD, -1);

            // A victory ending in a lock animation knocks the loser down and gives the winner kill
            // credit. Any other outcome, including a draw, pushes both players apart.
            if (winningAtEnd)
            {
                KnockDownLockLoser(pm, genemy);
            }
            else
            {
                PushLockedPlayersApart(ps, genemy);
            }

            // Clearing the lock timers, frames and enemy on both players stops WeaponLightsaber
            // from entering SaberLocked, and EndExpiredSaberLock from breaking the lock again, on
            // later frames.
            ps.weaponTime = 0;
            genemy.weaponTime = 0;
            ps.saberLockTime = 0;
            genemy.saberLockTime = 0;
            ps.saberLockFrame = 0;
            genemy.saberLockFrame = 0;
            ps.saberLockEnemy = 0;
            genemy.saberLockEnemy = 0;

            ps.forceHandExtend = (int)HandExtend.HANDEXTEND_WEAPONREADY;
            // The player always gets a jump event. On a draw the opponent gets one too. On a
            // victory the opponent gets one only when a random roll passes, with a random
            // parameter from 0 to 75.
            pm.AddEvent(EntityEvent.EV_JUMP, 0);
            if (!victory)
            {
                SaberBgHelpers.AddPredictableEventToPlayerstate(EntityEvent.EV_JUMP, 0, genemy);
            }
            else if (SaberBgHelpers.Q_irand(0, k_LockSoundRoll - 1) != 0)
            {
                SaberBgHelpers.AddPredictableEventToPlayerstate(
                    EntityEvent.EV_JUMP,
                    TimeSyncRandom.irand_timesync(pm, 0, k_LockLoserJumpEventMaxParm),
                    genemy);
            }
        }

        /// <summary>
        /// Runs every frame while saberLockTime lies in the future. If the recorded enemy is not a
        /// valid client slot, this frame does nothing.
        /// </summary>
        public static void SaberLocked(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            PlayerState genemy = FindClient(pm, ps.saberLockEnemy);
            if (genemy == null)
            {
                return;
            }

            // The lock only holds while both torsos play a lock animation; if either has left it,
            // the lock breaks as a draw.
            if (!IsSaberLockAnim(ps.torsoAnim) || !IsSaberLockAnim(genemy.torsoAnim))
            {
                SaberLockBreak(pm, genemy, false);
                return;
            }

            // Zeroing both torso and weapon timers every frame keeps either player from starting
            // moves during the lock.
            ps.torsoTimer = 0;
            ps.weaponTime = 0;
            genemy.torsoTimer = 0;
            genemy.weaponTime = 0;

            // The squared distance is compared with the squared limits, so no square root is
            // needed.
            float distanceSquared = (ps.origin - genemy.origin).sqrMagnitude;
            float minDistance = Jk2Units.ToMeters(k_LockMinDistance);
            float maxDistance = Jk2Units.ToMeters(k_LockMaxDistance);
            if (distanceSquared < minDistance * minDistance || distanceSquared > maxDistance * maxDistance)
            {
                SaberLockBreak(pm, genemy, false);
                return;
            }

            // saberLockAdvance is a one-shot request. It is consumed here, so each request moves
            // the lock by exactly one step.
            if (!ps.saberLockAdvance)
            {
                return;
            }
            ps.saberLockAdvance = false;

            // A false result means the advance won the lock and SaberLockBreak has already run, so
            // the enemy's frame must not be touched.
            if (!TryAdvanceSaberLock(pm, genemy, out int remainingFrames))
            {
                return;
            }

            if (SaberBgHelpers.Q_irand(0, k_LockSoundRoll) == 0)
            {
                pm.AddEvent(EntityEvent.EV_JUMP, 0);
            }

            MirrorLockProgressToEnemy(pm, genemy, remainingFrames);
        }

        /// <summary>
        /// Clears the Flag_Link bit so the value can be compared with plain animation ids.
        /// </summary>
        static int SaberLockAnimBase(int anim) => anim & ~(int)Jk2Anim.Flag_Link;

        static bool IsSaberLockAnim(int anim)
        {
            switch ((Jk2Anim)SaberLockAnimBase(anim))
            {
                case Jk2Anim.BOTH_BF2LOCK:
                case Jk2Anim.BOTH_BF1LOCK:
                case Jk2Anim.BOTH_CWCIRCLELOCK:
                case Jk2Anim.BOTH_CCWCIRCLELOCK:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Chooses the break moves for the player's current lock animation. In the two face-off
        /// locks the player swings, and on a draw the enemy swings the same move. In the two
        /// circling locks only a victory changes the enemy, forcing a broken parry. Any other
        /// animation falls back to BOTH_STAND1.
        /// </summary>
        static int ApplyLockBreakMoves(PlayerState ps, PlayerState genemy, bool victory)
        {
            switch ((Jk2Anim)TorsoAnim(ps))
            {
                case Jk2Anim.BOTH_BF2LOCK:
                    ps.saberMove = k_LastAttack;
                    if (!victory)
                    {
                        genemy.saberMove = k_LastAttack;
                    }
                    return (int)Jk2Anim.BOTH_K1_S1_T_;
                case Jk2Anim.BOTH_BF1LOCK:
                    ps.saberMove = (int)SaberMove.LS_K1_T_;
                    if (!victory)
                    {
                        genemy.saberMove = (int)SaberMove.LS_K1_T_;
                    }
                    return (int)Jk2Anim.BOTH_K1_TL_S1_TR;
                case Jk2Anim.BOTH_CWCIRCLELOCK:
                    if (victory)
                    {
                        BreakLoserParry(genemy, SaberMove.LS_H1_BL);
                    }
                    return (int)Jk2Anim.BOTH_BF1BREAK;
                case Jk2Anim.BOTH_CCWCIRCLELOCK:
                    if (victory)
                    {
                        BreakLoserParry(genemy, SaberMove.LS_H1_BR);
                    }
                    return (int)Jk2Anim.BOTH_BF2BREAK;
                default:
                    return (int)Jk2Anim.BOTH_STAND1;
            }
        }

        /// <summary>
        /// Marking the block as broken makes the loser's next drawn-saber update run
        /// ReactToSaberBlock, which plays the broken parry.
        /// </summary>
        static void BreakLoserParry(PlayerState genemy, SaberMove brokenParryMove)
        {
            genemy.saberMove = (int)brokenParryMove;
            genemy.saberBlocked = (int)SaberBlockedType.BLOCKED_PARRY_BROKEN;
        }

        static void KnockDownLockLoser(PmoveContext pm, PlayerState genemy)
        {
            genemy.forceHandExtend = (int)HandExtend.HANDEXTEND_KNOCKDOWN;
            genemy.forceHandExtendTime = pm.cmd.serverTime + k_LockLoserKnockdownTime;
            genemy.forceDodgeAnim = 0;
            genemy.otherKiller = pm.ps.clientNum;
            genemy.otherKillerTime = pm.cmd.serverTime + k_LockLoserKillCreditTime;
            genemy.otherKillerDebounceTime = pm.cmd.serverTime + k_LockLoserKillCreditDebounce;
            // The loser is thrown away from the winner with strength 8 (320 units horizontally)
            // and 100 units upward.
            genemy.velocity = LockBreakVelocity(pm.ps.origin, genemy.origin, 8, k_LockBreakLoserUpSpeed);
        }

        static void PushLockedPlayersApart(PlayerState ps, PlayerState genemy)
        {
            // On a draw each player is pushed away from the other with strength 4 (160 units) and
            // 150 units upward.
            genemy.velocity = LockBreakVelocity(ps.origin, genemy.origin, 4, k_LockBreakDrawUpSpeed);
            ps.velocity = LockBreakVelocity(genemy.origin, ps.origin, 4, k_LockBreakDrawUpSpeed);
            genemy.forceHandExtend = (int)HandExtend.HANDEXTEND_WEAPONREADY;
        }

        static Vector3 LockBreakVelocity(Vector3 from, Vector3 to, int strength, float upSpeed)
        {
            // The direction is normalised in 3D but only its x and z parts are used, so a height
            // difference between the players shortens the horizontal push. Identical positions
            // normalise to a zero vector in Unity, which leaves only the upward speed.
            Vector3 dir = (to - from).normalized;
            float push = Jk2Units.ToMeters(k_LockBreakPushPerStrength * strength);
            return new Vector3(dir.x * push, Jk2Units.ToMeters(upSpeed), dir.z * push);
        }

        static bool TryAdvanceSaberLock(PmoveContext pm, PlayerState genemy, out int remaining)
        {
            PlayerState ps = pm.ps;
            AnimationData anim = pm.animations[TorsoAnim(ps)];
            // Each advance moves the lock by the FP_SABERATTACK level plus one frame. For example,
            // level 2 moves 3 frames per advance.
            int forcePowerLevel = ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERATTACK] + 1;
            int lastFrame = anim.firstFrame + anim.numFrames;
            int frame;
            bool wonLock;

            // Some lock animations are won by reaching the first frame and the rest by reaching
            // the end. Example for the counting-up case: firstFrame 100, numFrames 20, frame 110
            // and a step of 3 give frame 113 and 120 - 113 = 7 frames remaining.
            if (WinsLockAtFirstFrame(ps.torsoAnim))
            {
                frame = ps.saberLockFrame - forcePowerLevel;
                wonLock = frame <= anim.firstFrame;
                remaining = frame - anim.firstFrame;
            }
            else
            {
                frame = ps.saberLockFrame + forcePowerLevel;
                wonLock = frame >= lastFrame;
                remaining = lastFrame - frame;
            }

            // Reaching or passing the goal frame ends the lock as a victory instead of storing the
            // frame.
            if (wonLock)
            {
                SaberLockBreak(pm, genemy, true);
                return false;
            }

            SetAnimFrame(ps, frame, true, true);
            return true;
        }

        /// <summary>
        /// Places the enemy's frame from the player's remaining distance. With remaining 7 and an
        /// enemy animation starting at frame 200 with 20 frames, a first-frame animation gets 200 +
        /// 20 - 7 = 213, and any other gets 207.
        /// </summary>
        static void MirrorLockProgressToEnemy(PmoveContext pm, PlayerState genemy, int remaining)
        {
            AnimationData enemyAnim = pm.animations[TorsoAnim(genemy)];
            if (WinsLockAtFirstFrame(genemy.torsoAnim))
            {
                SetAnimFrame(genemy, enemyAnim.firstFrame + enemyAnim.numFrames - remaining, true, true);
                return;
            }

            // Only enemies whose lock animation counts upward can receive the random pain event.
            if (SaberBgHelpers.Q_irand(0, k_LockSoundRoll) == 0)
            {
                SaberBgHelpers.AddPredictableEventToPlayerstate(EntityEvent.EV_PAIN, k_LockPainEventHealth, genemy);
            }

            SetAnimFrame(genemy, enemyAnim.firstFrame + remaining, true, true);
        }

        /// <summary>
        /// The two lock animations that count down toward their first frame; all other lock
        /// animations count up.
        /// </summary>
        static bool WinsLockAtFirstFrame(int anim)
        {
            int baseAnim = anim & ~(int)Jk2Anim.Flag_Link;
            return baseAnim == (int)Jk2Anim.BOTH_BF1LOCK || baseAnim == (int)Jk2Anim.BOTH_CWCIRCLELOCK;
        }

        #endregion

        #region PlayerMovement.cc

        /// <summary>
        /// Central move setter. The attack chain is counted first, then the animation is chosen and
        /// played. The move, blocking and torso animation are recorded only if the torso actually
        /// ended up on that animation.
        /// </summary>
        public static void SetSaberMove(PmoveContext pm, int newMove)
        {
            PlayerState ps = pm.ps;
            SaberMoveData move = pm.saberMoves[newMove];
            int setAnimFlags = move.animSetFlags;

            UpdateAttackChainCount(ps, newMove);

            int newAnim = (int)move.animToUse + StanceAnimOffset(ps, newMove);
            // Replaying the same animation as the current move restarts it. Moves 0 to 3 (none,
            // ready and the next two indices) never restart.
            if ((int)pm.saberMoves[ps.saberMove].animToUse == newAnim && newMove > 3)
            {
                setAnimFlags |= (int)SetAnim.SETANIM_FLAG_RESTART;
            }

            setAnimFlags |= (int)SetAnim.SETANIM_FLAG_OVERRIDE;

            // Saber stand animations and BOTH_STAND1 are not played as such; the torso is given an
            // idle that matches the legs instead.
            if (PlayerAnimation.InSaberStandAnim(newAnim) || newAnim == (int)Jk2Anim.BOTH_STAND1)
            {
                newAnim = IdleTorsoAnimForLegs(pm);
            }

            int parts = IsFullBodyMove(newMove) || PlayerAnimation.SpinningSaberAnim(newAnim)
                ? (int)SetAnim.SETANIM_BOTH
                : (int)SetAnim.SETANIM_TORSO;
            PlayerAnimation.SetAnim(pm, parts, newAnim, setAnimFlags | (int)SetAnim.SETANIM_FLAG_HOLD, move.blendTime);

            // If the animation did not take on the torso, the state below is not updated and the
            // old saberMove stays in effect, though the chain count above has already changed.
            if (TorsoAnim(ps) != newAnim)
            {
                return;
            }

            // The attack event is sent only on a change into an attack, not when the same attack
            // is set again.
            if ((PlayerAnimation.SaberInAttack(newMove) || PlayerAnimation.SaberInSpecialAttack(newAnim))
                && ps.saberMove != newMove)
            {
                pm.AddEvent(EntityEvent.EV_SABER_ATTACK, 0);
            }

            ps.saberMove = newMove;
            ps.saberBlocking = (int)move.blocking;
            ps.torsoAnim = newAnim;

            // A block stays pending while a timer is still running, so ReactToSaberBlock can
            // handle it once the timer expires.
            if (ps.weaponTime <= 0)
            {
                ps.saberBlocked = (int)SaberBlockedType.BLOCKED_NONE;
            }
        }

        /// <summary>
        /// Returning to ready resets the chain to 0, and each attack move adds one, up to 16.
        /// </summary>
        static void UpdateAttackChainCount(PlayerState ps, int newMove)
        {
            if (newMove == k_MoveReady)
            {
                ps.saberAttackChainCount = k_MoveNone;
            }
            else if (PlayerAnimation.SaberInAttack(newMove))
            {
                ps.saberAttackChainCount++;
            }

            if (ps.saberAttackChainCount > k_MaxAttackChainCount)
            {
                ps.saberAttackChainCount = k_MaxAttackChainCount;
            }
        }

        /// <summary>
        /// Stance 1 and moves with fixed animations (idle, parry, reflect, special, transition) use
        /// the base group. Otherwise the offset is (saberAnimLevel - 1) groups; a level of 3 gives
        /// 2 × 77 = 154.
        /// </summary>
        static int StanceAnimOffset(PlayerState ps, int newMove)
        {
            bool firstSaberLevel = ps.fd.saberAnimLevel <= Jk2Constants.FORCE_LEVEL_1;
            bool hasPreciseSaberMove =
                PlayerAnimation.SaberInIdle(newMove)
                || PlayerAnimation.SaberInParry(newMove)
                || PlayerAnimation.SaberInReflect(newMove)
                || PlayerAnimation.SaberInSpecial(newMove)
                || SaberInTransition(newMove);
            int saberAnimStance = firstSaberLevel || hasPreciseSaberMove ? 0 : ps.fd.saberAnimLevel - 1;
            return saberAnimStance * k_SaberAnimGroupSize;
        }

        /// <summary>
        /// When the legs stand, crouch or walk backward, the torso uses the saber stance. During
        /// any other legs animation, such as running, the torso copies the legs.
        /// </summary>
        static int IdleTorsoAnimForLegs(PmoveContext pm)
        {
            int legsAnim = LegsAnim(pm.ps);
            bool standingAnim = (legsAnim >= (int)Jk2Anim.BOTH_STAND1 && legsAnim <= (int)Jk2Anim.BOTH_STAND4TOATTACK2)
                || (legsAnim >= (int)Jk2Anim.TORSO_DROPWEAP1 && legsAnim <= (int)Jk2Anim.TORSO_WEAPONIDLE12);
            bool ducked = (pm.ps.pm_flags & PmFlags.PMF_DUCKED) != 0;
            bool walkingBack = legsAnim == (int)Jk2Anim.BOTH_WALKBACK1 || legsAnim == (int)Jk2Anim.BOTH_WALKBACK2;
            if (!(standingAnim || ducked || walkingBack))
            {
                return legsAnim;
            }

            return PlayerMovement.GetSaberStance(pm);
        }

        /// <summary>
        /// These attacks animate the whole body, so SetSaberMove plays them on both torso and legs.
        /// </summary>
        static bool IsFullBodyMove(int move)
        {
            SaberMove saberMove = (SaberMove)move;
            return saberMove == SaberMove.LS_A_BACKSTAB || saberMove == SaberMove.LS_A_BACK
                || saberMove == SaberMove.LS_A_BACK_CR || saberMove == SaberMove.LS_A_LUNGE
                || saberMove == SaberMove.LS_A_JUMP_T__B_ || saberMove == SaberMove.LS_A_FLIP_STAB
                || saberMove == SaberMove.LS_A_FLIP_SLASH;
        }

        #endregion

        #region AttackMove.cpp

        /// <summary>
        /// Whether an opponent stands close enough behind the player for a backstab.
        /// </summary>
        public static bool CanBackstab(PmoveContext pm)
        {
            // The negative distance makes the probe run behind the player.
            return ProbeForClient(pm, -k_BackStabDistance, out _);
        }

        /// <summary>
        /// Flip-over attack against an opponent in front; scales up with opponent height.
        /// </summary>
        public static int SaberFlipOverAttackMove(PmoveContext pm, PmoveTrace tr)
        {
            PlayerState ps = pm.ps;
            PlayerState client = FindClient(pm, tr.entityNum);
            // The height gap is 0 when the hit entity is not a valid client slot.
            float heightGap = client != null ? client.origin.y - ps.origin.y : 0f;
            // The base upward speed is 400 units plus 1.5 times the height gap. A target at or
            // below the player's level gets at least 200 units; any gap above zero pushes the sum
            // past 400, which is clamped to 400. The result therefore ends between 200 and 400
            // units.
            float upSpeed = Jk2Units.ToMeters(k_FlipUpSpeed) + (heightGap * k_FlipHeightGain);
            if (heightGap <= 0f && upSpeed < Jk2Units.ToMeters(k_FlipUpSpeedMinSameLevel))
            {
                upSpeed = Jk2Units.ToMeters(k_FlipUpSpeedMinSameLevel);
            }
            else if (upSpeed < Jk2Units.ToMeters(k_FlipUpSpeedMin))
            {
                upSpeed = Jk2Units.ToMeters(k_FlipUpSpeedMin);
            }
            else if (upSpeed > Jk2Units.ToMeters(k_FlipUpSpeed))
            {
                upSpeed = Jk2Units.ToMeters(k_FlipUpSpeed);
            }

            StartJumpAttack(pm, k_FlipForwardSpeed, upSpeed);
            // Slash or stab is chosen at random.
            return SaberBgHelpers.Q_irand(0, 1) == 0
                ? (int)SaberMove.LS_A_FLIP_SLASH
                : (int)SaberMove.LS_A_FLIP_STAB;
        }

        /// <summary>
        /// Whether an opponent is in front at flip-hack distance; outputs the trace.
        /// </summary>
        public static bool SomeoneInFront(PmoveContext pm, out PmoveTrace tr)
        {
            return ProbeForClient(pm, k_FlipHackDistance, out tr);
        }

        /// <summary>
        /// Lunge attack: push forward and return the lunge move.
        /// </summary>
        public static int SaberLungeAttackMove(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // The whole velocity is replaced with a flat forward push of 150 units, so any
            // vertical speed is dropped.
            ps.velocity = FlatViewForward(ps) * Jk2Units.ToMeters(k_LungeForwardSpeed);
            pm.AddEvent(EntityEvent.EV_JUMP, 0);
            return (int)SaberMove.LS_A_LUNGE;
        }

        /// <summary>
        /// Jump attack: short high jump forward.
        /// </summary>
        public static int SaberJumpAttackMove(PmoveContext pm)
        {
            // The forward speed is given in units and converted inside StartJumpAttack, while the
            // upward speed is already in meters.
            StartJumpAttack(pm, k_JumpAttackForwardSpeed, Jk2Units.ToMeters(k_JumpAttackUpSpeed));
            return (int)SaberMove.LS_A_JUMP_T__B_;
        }

        /// <summary>
        /// Distance to the ground beneath the player.
        /// </summary>
        public static float GroundDistance(PmoveContext pm)
        {
            Vector3 start = pm.ps.origin;
            // Traces 4096 units straight down with the player's bounding box, ignoring the
            // player's own entity, and returns the distance from the origin to where the trace
            // stopped.
            Vector3 end = start + (Vector3.down * Jk2Units.ToMeters(k_GroundTraceLength));
            PmoveTrace tr = pm.world.Trace(start, pm.mins, pm.maxs, end, pm.ps.clientNum, ContentFlags.CONTENTS_SOLID);
            return (start - tr.endpos).magnitude;
        }

        /// <summary>
        /// Attack move chosen by the movement keys for the current attack.
        /// Returns <see cref="k_NoAttackMove"/> when no attack is appropriate.
        /// </summary>
        public static int SaberAttackForMovement(PmoveContext pm, int curmove)
        {
            // Sideways input takes priority. For example, right plus forward gives Q_TL and
            // therefore LS_A_TL2BR.
            if (pm.cmd.rightmove != 0)
            {
                return AttackMoveForQuad(SaberMoveQuadrantForMovement(in pm.cmd));
            }

            if (pm.cmd.forwardmove > 0)
            {
                return ForwardAttackMove(pm);
            }

            if (pm.cmd.forwardmove < 0)
            {
                return BackwardAttackMove(pm);
            }

            // With no direction held, a bounce continues into its attack chain, or into idle once
            // the kata is done.
            if (SaberInBounce(curmove))
            {
                SaberMoveData move = pm.saberMoves[curmove];
                return SaberKataDone(pm)
                    ? (int)move.chain_idle
                    : (int)move.chain_attack;
            }

            // From ready with no direction held, a random basic attack between 4 and 10 is picked.
            if (curmove == k_MoveReady)
            {
                return TimeSyncRandom.irand_timesync(pm, k_FirstAttack, k_LastAttack);
            }

            return k_NoAttackMove;
        }

        static int ForwardAttackMove(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // The flip needs the medium stance, rising faster than 100 units per second, being
            // within 32 units of the ground and not already being in a special jump. If no one is
            // in front, no attack is made at all rather than falling back to the top swing.
            if (ps.fd.saberAnimLevel == Jk2Constants.FORCE_LEVEL_2
                && ps.velocity.y > Jk2Units.ToMeters(k_FlipMinRiseSpeed)
                && GroundDistance(pm) < Jk2Units.ToMeters(k_SpecialJumpMaxGroundDistance)
                && !PlayerAnimation.InSpecialJump(ps.legsAnim))
            {
                if (!SomeoneInFront(pm, out PmoveTrace tr))
                {
                    return k_NoAttackMove;
                }

                return SaberFlipOverAttackMove(pm, tr);
            }

            // The lunge needs the fast stance, crouching and no running move timer.
            if (ps.fd.saberAnimLevel == Jk2Constants.FORCE_LEVEL_1
                && (ps.pm_flags & PmFlags.PMF_DUCKED) != 0
                && ps.weaponTime <= 0)
            {
                return SaberLungeAttackMove(pm);
            }

            // Any other forward attack is the top swing, k_LastAttack.
            return k_LastAttack;
        }

        static int BackwardAttackMove(PmoveContext pm)
        {
            // With no one behind, backward input gives the top swing, k_LastAttack.
            if (!CanBackstab(pm))
            {
                return k_LastAttack;
            }

            if (pm.ps.fd.saberAnimLevel < Jk2Constants.FORCE_LEVEL_2)
            {
                return (int)SaberMove.LS_A_BACKSTAB;
            }

            // In stances from medium up, crouching or holding down gives the crouched back attack.
            return (pm.ps.pm_flags & PmFlags.PMF_DUCKED) != 0 || pm.cmd.upmove < 0
                ? (int)SaberMove.LS_A_BACK_CR
                : (int)SaberMove.LS_A_BACK;
        }

        static bool ProbeForClient(PmoveContext pm, float distance, out PmoveTrace tr)
        {
            PlayerState ps = pm.ps;
            Vector3 end = ps.origin + (FlatViewForward(ps) * Jk2Units.ToMeters(distance));
            // Box trace with s_ProbeMaxs along the flat view direction. It counts as a hit only
            // when something blocked the trace (fraction below 1) and that something is a client
            // number from 0 to 31.
            tr = pm.world.Trace(ps.origin, -s_ProbeMaxs, s_ProbeMaxs, end, ps.clientNum,
                ContentFlags.CONTENTS_SOLID | ContentFlags.CONTENTS_PLAYERCLIP | ContentFlags.CONTENTS_BODY);
            return tr.fraction != 1f && tr.entityNum >= 0 && tr.entityNum < k_MaxClients;
        }

        static void StartJumpAttack(PmoveContext pm, float forwardSpeed, float upSpeedMeters)
        {
            PlayerState ps = pm.ps;
            ps.velocity = FlatViewForward(ps) * Jk2Units.ToMeters(forwardSpeed);
            // The vertical speed is written after the flat forward vector, which has no vertical
            // part.
            ps.velocity.y = upSpeedMeters;
            ps.fd.forceJumpZStart = ps.origin.y;
            pm.AddEvent(EntityEvent.EV_JUMP, 0);
            ps.fd.forceJumpSound = Jk2Constants.FORCE_LEVEL_1;
            // Zeroes upmove in this frame's command, so later code reading pm.cmd sees no jump
            // input.
            pm.cmd.upmove = 0;
        }

        static Vector3 FlatViewForward(PlayerState ps)
        {
            // Yaw only: 0 degrees faces +z and 90 degrees faces +x, and pitch is ignored.
            float yaw = ps.viewangles.y * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        }

        #endregion

        #region Weapons.cpp

        /// <summary>
        /// Saber attack/weapon handling for the current frame.
        /// </summary>
        public static void WeaponLightsaber(PmoveContext pm)
        {
            PlayerState ps = pm.ps;

            // While the lock timer runs, saberMove is 0 and lock handling replaces all other saber
            // logic.
            if (ps.saberLockTime > pm.cmd.serverTime)
            {
                ps.saberMove = k_MoveNone;
                SaberLocked(pm);
                return;
            }

            // Lock leftovers after the timer has expired are cleaned up here. If an enemy is
            // found, the break ends this frame's processing.
            if (EndExpiredSaberLock(pm))
            {
                return;
            }

            // Captured before the update, so a saber unholstered this frame still cannot attack
            // until the next frame.
            bool holsteredStart = ps.saberHolstered;
            if (holsteredStart)
            {
                UpdateHolsteredSaber(pm);
            }
            else
            {
                if (!UpdateDrawnSaber(pm))
                {
                    return;
                }
            }

            // UpdateWeaponChange runs even for a holstered saber because it is evaluated before
            // holsteredStart.
            if (!UpdateWeaponChange(pm) || holsteredStart)
            {
                return;
            }

            if (StartNextSaberMove(pm))
            {
                EnterFiringState(ps);
            }
        }

        /// <summary>
        /// Handles a lock animation or a stored lock frame that outlived the lock timer. With a
        /// valid enemy, the lock is broken as a draw and true ends the frame. Without one, the
        /// torso is reset to standing and processing continues.
        /// </summary>
        static bool EndExpiredSaberLock(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            if (!IsSaberLockAnim(ps.torsoAnim) && ps.saberLockFrame == 0)
            {
                return false;
            }

            PlayerState enemy = FindClient(pm, ps.saberLockEnemy);
            if (enemy != null)
            {
                SaberLockBreak(pm, enemy, false);
                return true;
            }

            ps.torsoTimer = 0;
            SetTorsoAnim(pm, (int)Jk2Anim.BOTH_STAND1, (int)SetAnim.SETANIM_FLAG_OVERRIDE);
            ps.saberLockFrame = 0;
            return false;
        }

        /// <summary>
        /// While holstered the move is kept at ready and the torso follows the legs. The weapon
        /// timer is counted down here, because CountDownWeaponTime only runs for a drawn saber.
        /// </summary>
        static void UpdateHolsteredSaber(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            const int unholsterButtons = CommandButtons.BUTTON_ATTACK | CommandButtons.BUTTON_ALT_ATTACK;

            if (ps.saberMove != (int)SaberMove.LS_READY)
            {
                SetSaberMove(pm, k_MoveReady);
            }

            if (LegsAnim(ps) != TorsoAnim(ps))
            {
                SetTorsoAnim(pm, LegsAnim(ps), (int)SetAnim.SETANIM_FLAG_OVERRIDE);
            }

            if (PlayerAnimation.InSaberStandAnim(ps.torsoAnim))
            {
                SetTorsoAnim(pm, (int)Jk2Anim.BOTH_STAND1, (int)SetAnim.SETANIM_FLAG_OVERRIDE);
            }

            bool wantsToUnholster = (pm.cmd.buttons & unholsterButtons) != 0;
            // Unholstering needs attack or alt attack, no running timer and duelTime already in
            // the past.
            if (ps.weaponTime < 1 && wantsToUnholster && ps.duelTime < pm.cmd.serverTime)
            {
                ps.saberHolstered = false;
                pm.AddEvent(EntityEvent.EV_SABER_UNHOLSTER, 0);
            }

            if (ps.weaponTime > 0)
            {
                ps.weaponTime -= pm.msec;
            }
        }

        static bool UpdateDrawnSaber(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // The throw check runs first, so a throw started this frame takes effect at once
            // below.
            CheckSaberThrow(pm);

            if (ps.saberInFlight)
            {
                // While the saber is in flight the torso holds BOTH_FORCEGRIP3, and no move or
                // block is processed.
                SetTorsoAnim(pm, (int)Jk2Anim.BOTH_FORCEGRIP3, (int)SetAnim.SETANIM_FLAG_OVERRIDE | (int)SetAnim.SETANIM_FLAG_HOLD);
                ps.torsoTimer = 1;
                return false;
            }

            // Rolling or dead players get no saber processing after this point.
            if ((ps.pm_flags & PmFlags.PMF_ROLLING) != 0 || ps.stats[(int)StatIndex.STAT_HEALTH] <= 0)
            {
                return false;
            }

            ReturnToReadyWhenIdle(pm);

            if (!CountDownWeaponTime(pm))
            {
                return false;
            }

            // A pending block is handled in place of starting a new move this frame.
            if (ps.saberBlocked != (int)SaberBlockedType.BLOCKED_NONE)
            {
                ReactToSaberBlock(pm);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Throw the saber when the throw button is held and enough force is available.
        /// </summary>
        static void CheckSaberThrow(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // The force is charged only when the throw starts. A saber already in flight is not
            // charged again while alt attack stays held.
            int needed = ForcePowerCosts.GetNeeded(ps, ForcePower.FP_SABERTHROW);
            bool canThrow =
                (pm.cmd.buttons & CommandButtons.BUTTON_ALT_ATTACK) != 0
                && ps.weaponTime < 1
                && ps.saberCanThrow
                && ps.fd.forcePower >= needed
                && !PlayerMovement.HasYsalamiri(pm.gametype, ps)
                && PlayerMovement.CanUseFPNow(pm.gametype, ps, pm.cmd.serverTime, ForcePower.FP_SABERTHROW);
            if (!canThrow)
            {
                return;
            }

            if (!ps.saberInFlight)
            {
                ps.fd.forcePower -= needed;
            }

            ps.saberInFlight = true;
        }

        static void ReturnToReadyWhenIdle(PmoveContext pm)
        {
            PlayerState ps = pm.ps;

            // An idle or ready weapon with an expired timer and no pending block returns the saber
            // move to ready.
            if ((ps.weaponstate == (int)WeaponState.WEAPON_READY || ps.weaponstate == (int)WeaponState.WEAPON_IDLE)
                && ps.saberMove != (int)SaberMove.LS_READY
                && ps.weaponTime <= 0
                && ps.saberBlocked == (int)SaberBlockedType.BLOCKED_NONE)
            {
                SetSaberMove(pm, k_MoveReady);
            }

            int newTorsoAnim = TorsoAnim(ps);
            // Run start and stop torso animations are replaced by the legs animation, so the torso
            // does not replay them on its own.
            if ((newTorsoAnim == (int)Jk2Anim.BOTH_R_S1_START || newTorsoAnim == (int)Jk2Anim.BOTH_R_S1_STOP)
                && newTorsoAnim != LegsAnim(ps))
            {
                SetTorsoAnim(pm, LegsAnim(ps), (int)SetAnim.SETANIM_FLAG_OVERRIDE);
            }
        }

        /// <summary>
        /// Tick the weapon timer; keeps the move animation playing while blocked.
        /// </summary>
        static bool CountDownWeaponTime(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // With an expired timer the weapon is ready and processing continues.
            if (ps.weaponTime <= 0)
            {
                ps.weaponstate = (int)WeaponState.WEAPON_READY;
                return true;
            }

            ps.weaponTime -= pm.msec;
            SaberMoveData move = pm.saberMoves[ps.saberMove];
            // If no block is pending, or the torso already plays the move's animation, processing
            // continues. Otherwise the move's animation is reissued and false ends this frame. The
            // check uses the raw torsoAnim, including its link bit.
            if (ps.saberBlocked == (int)SaberBlockedType.BLOCKED_NONE || ps.torsoAnim == (int)move.animToUse)
            {
                return true;
            }

            PlayerAnimation.SetAnim(pm, (int)SetAnim.SETANIM_TORSO, (int)move.animToUse,
                move.animSetFlags | (int)SetAnim.SETANIM_FLAG_HOLD, move.blendTime);
            return false;
        }

        /// <summary>
        /// Process the desired weapon and advance the dropping/raising weapon-state sequence.
        /// Returns whether processing should continue to attack-move selection.
        /// </summary>
        static bool UpdateWeaponChange(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // A weapon switch begins only when no move is firing on a running timer.
            if ((ps.weaponTime <= 0 || ps.weaponstate != (int)WeaponState.WEAPON_FIRING)
                && ps.weapon != pm.cmd.weapon)
            {
                PlayerMovement.BeginWeaponChange(pm, pm.cmd.weapon);
            }

            // A running timer means a drop or raise is still in progress.
            if (ps.weaponTime > 0)
            {
                return false;
            }

            if (ps.weaponstate == (int)WeaponState.WEAPON_DROPPING)
            {
                PlayerMovement.FinishWeaponChange(pm);
                return false;
            }

            // When the raise is done the weapon becomes idle and the torso takes a stance or
            // running animation.
            if (ps.weaponstate == (int)WeaponState.WEAPON_RAISING)
            {
                ps.weaponstate = (int)WeaponState.WEAPON_IDLE;
                SetTorsoAnim(pm, MovingTorsoAnimForLegs(pm), 0);
            }

            return true;
        }

        /// <summary>
        /// Enter the saber firing state for the started attack move.
        /// </summary>
        static void EnterFiringState(PlayerState ps)
        {
            ps.weaponstate = (int)WeaponState.WEAPON_FIRING;
            // Records the animation that started this attack.
            ps.saberAttackSequence = ps.torsoAnim;
            // If the move's animation set no time, the weapon still fires for 100 ms.
            if (ps.weaponTime == 0)
            {
                ps.weaponTime = k_SaberFireTime;
            }
        }

        static int MovingTorsoAnimForLegs(PmoveContext pm)
        {
            // Running animations are mirrored on the torso; everything else gets the saber stance.
            switch ((Jk2Anim)LegsAnim(pm.ps))
            {
                case Jk2Anim.BOTH_RUN2RIGHT:
                case Jk2Anim.BOTH_RUN2LEFT:
                case Jk2Anim.BOTH_RUN2:
                    return LegsAnim(pm.ps);
                default:
                    return PlayerMovement.GetSaberStance(pm);
            }
        }

        static void SetTorsoAnim(PmoveContext pm, int anim, int setAnimFlags)
        {
            PlayerAnimation.SetAnim(pm, (int)SetAnim.SETANIM_TORSO, anim, setAnimFlags, k_DirectAnimBlendTime);
        }

        #endregion

        #region WeaponsExtras.cpp

        /// <summary>
        /// Common cost drain for powers that consume force.
        /// </summary>
        public static void ForcePowerDrain(PlayerState ps, ForcePower forcePower, int overrideAmt)
        {
            // A nonzero override is used as given. Zero falls back to the power's normal cost, and
            // a zero cost drains nothing.
            int drain = overrideAmt;
            if (drain == 0)
            {
                drain = ForcePowerCosts.GetNeeded(ps, forcePower);
            }

            if (drain == 0)
            {
                return;
            }

            // Levitation replaces whatever amount was found with a drain based on the current rise
            // speed, but only after the zero check above has passed.
            if (forcePower == ForcePower.FP_LEVITATION)
            {
                drain = JumpDrain(ps);
            }

            // Force never drops below zero.
            ps.fd.forcePower -= drain;
            if (ps.fd.forcePower < 0)
            {
                ps.fd.forcePower = 0;
            }
        }

        #endregion

        #region SaberLine.cpp

        /// <summary>
        /// Swing move for the quadrant the player is pushing.
        /// </summary>
        public static int AttackMoveForQuad(int quad)
        {
            // Q_B shares the bottom-right swing. Q_T gives k_LastAttack (10). Unknown quadrants
            // give k_MoveNone.
            switch ((SaberQuadrant)quad)
            {
                case SaberQuadrant.Q_BR:
                case SaberQuadrant.Q_B: return (int)SaberMove.LS_A_BR2TL;
                case SaberQuadrant.Q_R: return (int)SaberMove.LS_A_R2L;
                case SaberQuadrant.Q_TR: return (int)SaberMove.LS_A_TR2BL;
                case SaberQuadrant.Q_T: return k_LastAttack;
                case SaberQuadrant.Q_TL: return (int)SaberMove.LS_A_TL2BR;
                case SaberQuadrant.Q_L: return (int)SaberMove.LS_A_L2R;
                case SaberQuadrant.Q_BL: return (int)SaberMove.LS_A_BL2TR;
                default: return k_MoveNone;
            }
        }

        /// <summary>
        /// Adds the connecting move between two moves. Leaving ready for a basic attack uses its
        /// start (attack 6 gives 18 + 2 = 20), returning to ready uses the attack's return, and
        /// attack to attack goes through TransitionToAttack. If the result would be k_MoveNone, the
        /// requested move is kept.
        /// </summary>
        public static int SaberAnimTransitionAnim(PmoveContext pm, int curmove, int newmove)
        {
            int resolvedMove = newmove;

            if (curmove == k_MoveReady)
            {
                if (IsBasicAttack(newmove))
                {
                    resolvedMove = k_FirstStart + (newmove - k_FirstAttack);
                }
            }
            else if (newmove == k_MoveReady)
            {
                if (IsBasicAttack(curmove))
                {
                    resolvedMove = k_FirstReturn + (curmove - k_FirstAttack);
                }
            }
            else if (IsBasicAttack(newmove))
            {
                resolvedMove = TransitionToAttack(pm, curmove, newmove);
            }

            return resolvedMove != k_MoveNone ? resolvedMove : newmove;
        }

        public static int SaberMoveQuadrantForMovement(in PlayerCommand ucmd)
        {
            // Right input selects the left-side quadrants and left input the right-side ones, each
            // split into top, middle and bottom by forward input.
            if (ucmd.rightmove > 0)
            {
                if (ucmd.forwardmove > 0)
                {
                    return (int)SaberQuadrant.Q_TL;
                }

                return ucmd.forwardmove >= 0 ? (int)SaberQuadrant.Q_L : (int)SaberQuadrant.Q_BL;
            }

            if (ucmd.rightmove < 0)
            {
                if (ucmd.forwardmove > 0)
                {
                    return (int)SaberQuadrant.Q_TR;
                }

                return ucmd.forwardmove >= 0 ? (int)SaberQuadrant.Q_R : (int)SaberQuadrant.Q_BR;
            }

            // With no sideways input, standing still gives Q_R and any forward or backward input
            // gives Q_T.
            return ucmd.forwardmove == 0 ? (int)SaberQuadrant.Q_R : (int)SaberQuadrant.Q_T;
        }

        public static bool SaberInBounce(int move)
        {
            // Two ranges of bounce moves count as bounces.
            return (move >= (int)SaberMove.LS_B1_BR && move <= (int)SaberMove.LS_B1_BL)
                || (move >= (int)SaberMove.LS_D1_BR && move <= (int)SaberMove.LS_D1_BL);
        }

        public static bool SaberInTransition(int move)
        {
            return move >= k_FirstTransition && move <= k_LastTransition;
        }

        /// <summary>
        /// Decides at random whether an attack chain is finished. The strong stance ends once the
        /// count exceeds 0 or 1, the medium stance once it exceeds a value from 2 to 5, and the
        /// fast stance never. For example, a medium chain of 3 ends only when the roll is 2.
        /// </summary>
        public static bool SaberKataDone(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            return (ps.fd.saberAnimLevel >= Jk2Constants.FORCE_LEVEL_3
                    && ps.saberAttackChainCount > TimeSyncRandom.irand_timesync(
                        pm, k_StrongChainMin, k_StrongChainMax))
                || (ps.fd.saberAnimLevel == Jk2Constants.FORCE_LEVEL_2
                    && ps.saberAttackChainCount > TimeSyncRandom.irand_timesync(
                        pm, k_MediumChainMin, k_MediumChainMax));
        }

        public static bool SaberInBrokenParry(int move)
        {
            return move >= (int)SaberMove.LS_H1_T_ && move <= (int)SaberMove.LS_H1_BL;
        }

        /// <summary>
        /// Maps each parry to its broken-parry move, and ready to LS_H1_B_. Other moves give
        /// k_MoveNone, which makes ApplyBrokenParry leave the move alone.
        /// </summary>
        public static int BrokenParryForParry(int move)
        {
            switch ((SaberMove)move)
            {
                case SaberMove.LS_PARRY_UP: return (int)SaberMove.LS_H1_T_;
                case SaberMove.LS_PARRY_UR: return (int)SaberMove.LS_H1_TR;
                case SaberMove.LS_PARRY_UL: return (int)SaberMove.LS_H1_TL;
                case SaberMove.LS_PARRY_LR: return (int)SaberMove.LS_H1_BL;
                case SaberMove.LS_PARRY_LL: return (int)SaberMove.LS_H1_BR;
                case SaberMove.LS_READY: return (int)SaberMove.LS_H1_B_;
                default: return k_MoveNone;
            }
        }

        static int JumpDrain(PlayerState ps)
        {
            // The first band whose speed the upward velocity exceeds wins, which needs the
            // descending order. For example, 180 units per second at levitation level 2 matches
            // the 150 band and drains 12 / 2 = 6. Without any upward speed there is no drain.
            for (int i = 0; i < s_JumpDrainSpeeds.Length; i++)
            {
                if (ps.velocity.y > Jk2Units.ToMeters(s_JumpDrainSpeeds[i]))
                {
                    return s_JumpDrainAmounts[i] / ps.fd.forcePowerLevel[(int)ForcePower.FP_LEVITATION];
                }
            }

            return 0;
        }

        static int TransitionToAttack(PmoveContext pm, int curmove, int newmove)
        {
            // If the current move ends where the new attack starts, the attack plays directly.
            // After an attack, return, parry or reflect, the table's transition between the two
            // quadrants is used. Any other move goes straight into the attack.
            SaberQuadrant endQuad = pm.saberMoves[curmove].endQuad;
            SaberQuadrant startQuad = pm.saberMoves[newmove].startQuad;
            if (endQuad == startQuad)
            {
                return newmove;
            }

            if (IsBasicAttack(curmove) || IsReturn(curmove) || IsParryOrReflect(curmove))
            {
                return (int)pm.saberMoves.GetTransition(endQuad, startQuad);
            }

            return newmove;
        }

        /// <summary>
        /// Range tests over the fixed index layout; parry and reflect rely on those enum values
        /// being contiguous.
        /// </summary>
        static bool IsBasicAttack(int move) => move >= k_FirstAttack && move <= k_LastAttack;

        static bool IsStart(int move) => move >= k_FirstStart && move <= k_LastStart;

        static bool IsReturn(int move) => move >= k_FirstReturn && move <= k_LastReturn;

        static bool IsParryOrReflect(int move) =>
            move >= (int)SaberMove.LS_PARRY_UP && move <= (int)SaberMove.LS_REFLECT_LL;

        /// <summary>
        /// Start 18 maps to attack 4, and so on up to 24 and 10.
        /// </summary>
        static int AttackForStart(int startMove)
        {
            return k_FirstAttack + (startMove - k_FirstStart);
        }

        /// <summary>
        /// Both helpers clear the Flag_Link bit before animations are compared.
        /// </summary>
        static int TorsoAnim(PlayerState ps) => ps.torsoAnim & ~(int)Jk2Anim.Flag_Link;

        static int LegsAnim(PlayerState ps) => ps.legsAnim & ~(int)Jk2Anim.Flag_Link;

        static PlayerState FindClient(PmoveContext pm, int clientNum)
        {
            // Numbers outside the bgClients array give null. A number inside it returns whatever
            // the array holds in that slot.
            if (clientNum < 0 || clientNum >= pm.bgClients.Length)
            {
                return null;
            }

            return pm.bgClients[clientNum];
        }

        /// <summary>
        /// Box hull half-extents for the backstab/flip-hack probe trace.
        /// </summary>
        static readonly Vector3 s_ProbeMaxs = new Vector3(Jk2Units.ToMeters(15f), Jk2Units.ToMeters(8f), Jk2Units.ToMeters(15f));

        /// <summary>
        /// Speed thresholds for the jump force power (descending), paired with <see cref="s_JumpDrainAmounts"/>.
        /// </summary>
        static readonly int[] s_JumpDrainSpeeds = { 250, 200, 150, 100, 50, 0 };

        /// <summary>
        /// Force drain for each matching <see cref="s_JumpDrainSpeeds"/> band.
        /// </summary>
        static readonly int[] s_JumpDrainAmounts = { 20, 16, 12, 8, 6, 4 };
        #endregion

    }
}
