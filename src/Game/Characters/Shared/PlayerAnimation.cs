/*
 * Sorts packed animation numbers into groups such as flips, rolls, deaths, knockdowns and saber
 * moves, and starts legs and torso animations on a player state with their hold timers. Each
 * animation value carries a toggle bit (bit 11), which the predicates strip before they compare
 * and which the start methods invert on every start. SetAnim is the main entry: it may clear a
 * part's timer for an override, then SetAnimFinal routes to the torso and legs paths. Those paths
 * check CanReplaceAnim, call the Start methods and, with the hold flag, set the timer from the
 * animation table in PmoveContext. A timer of -1 is kept as a sentinel that blocks replacement
 * without an override.
 */
using UnityEngine;
using Anim = Synotia.JediArena.Runtime.Game.Characters.Shared.SetAnim;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class PlayerAnimation
    {
        /// <summary>
        /// These divisors shorten hold timers while the rage or speed force powers are active, and
        /// rage outranks speed on the legs; the two speed multipliers below scale stance
        /// transitions for saber levels 1 and 3.
        /// </summary>
        private const double k_RageTorsoTimerDivisor = 1.7;
        private const double k_RageLegsTimerDivisor = 1.3;
        private const double k_SpeedLegsTimerDivisor = 1.7;
        private const float k_FastStanceTransitionSpeed = 1.5f;
        private const float k_StrongStanceTransitionSpeed = 0.75f;
        /// <summary>
        /// pm_type values at or above this stop both Start methods from changing animations.
        /// </summary>
        private const int k_PmDead = 4;
        /// <summary>
        /// Inclusive bounds of the block InSaberAnim treats as saber animations, compared after the
        /// toggle bit is removed.
        /// </summary>
        private const int k_FirstSaberAnim = 126;
        private const int k_LastSaberAnim = 535;

        /// <summary>
        /// Clears bit 11 (value 2048), the toggle flag, leaving the plain animation index; e.g.
        /// 2048 + 5 becomes 5.
        /// </summary>
        private static Jk2Anim StripToggleBit(int anim)
        {
            return (Jk2Anim)(anim & ~(1 << 11));
        }

        /// <summary>
        /// True for the listed flip, butterfly, wall-run and wall-flip moves; SetAnim forces these
        /// to restart, and ForceLegsAnim keeps them from being replaced while the legs timer runs.
        /// </summary>
        public static bool InSpecialJump(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            switch (stripped)
            {
                case Jk2Anim.BOTH_FLIP_BACK1:
                case Jk2Anim.BOTH_FLIP_BACK2:
                case Jk2Anim.BOTH_FLIP_BACK3:
                case Jk2Anim.BOTH_BUTTERFLY_LEFT:
                case Jk2Anim.BOTH_BUTTERFLY_RIGHT:
                case Jk2Anim.BOTH_WALL_RUN_RIGHT:
                case Jk2Anim.BOTH_WALL_RUN_RIGHT_FLIP:
                case Jk2Anim.BOTH_WALL_RUN_LEFT:
                case Jk2Anim.BOTH_WALL_RUN_LEFT_FLIP:
                case Jk2Anim.BOTH_WALL_FLIP_RIGHT:
                case Jk2Anim.BOTH_WALL_FLIP_LEFT:
                case Jk2Anim.BOTH_WALL_FLIP_BACK1:
                    return true;
            }

            return false;
        }

        public static bool InSaberStandAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            // The unsigned subtraction tests two consecutive enum values starting at
            // BOTH_SABERFAST_STANCE with one compare, because anything below the start wraps to a
            // huge number; this pattern throughout the class relies on the enum's ordering.
            return stripped == Jk2Anim.BOTH_STAND2 || (uint)(stripped - Jk2Anim.BOTH_SABERFAST_STANCE) <= 1;
        }

        public static bool DirectFlippingAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            // Matches four consecutive values starting at BOTH_GETUP_CROUCH_F1.
            return (uint)(stripped - Jk2Anim.BOTH_GETUP_CROUCH_F1) <= 3;
        }

        /// <summary>
        /// Takes a saber move number, not an animation, so no toggle bit is stripped; true for the
        /// inclusive attack range or any special move.
        /// </summary>
        public static bool SaberInAttack(int move)
        {
            if (move >= (int)SaberMove.LS_A_TL2BR && move <= (int)SaberMove.LS_A_T2B)
            {
                return true;
            }

            return SaberInSpecial(move);
        }

        public static bool SaberInSpecial(int move)
        {
            SaberMove stripped = (SaberMove)move;
            // Seven consecutive moves starting at LS_A_BACK_CR (offsets 0 to 6).
            return (uint)(stripped - SaberMove.LS_A_BACK_CR) <= 6;
        }

        public static bool SaberInIdle(int move)
        {
            SaberMove stripped = (SaberMove)move;
            // Four consecutive moves starting at LS_NONE.
            return (uint)(stripped - SaberMove.LS_NONE) <= 3;
        }

        /// <summary>
        /// A wider set than InSpecialJump: it also has the basic flips, aerials, cartwheels,
        /// wall-run stops and jump-flip attacks.
        /// </summary>
        public static bool FlippingAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            switch (stripped)
            {
                case Jk2Anim.BOTH_FLIP_F:
                case Jk2Anim.BOTH_FLIP_B:
                case Jk2Anim.BOTH_FLIP_L:
                case Jk2Anim.BOTH_FLIP_R:
                case Jk2Anim.BOTH_JUMPFLIPSLASHDOWN1:
                case Jk2Anim.BOTH_JUMPFLIPSTABDOWN:
                case Jk2Anim.BOTH_ARIAL_LEFT:
                case Jk2Anim.BOTH_ARIAL_RIGHT:
                case Jk2Anim.BOTH_CARTWHEEL_LEFT:
                case Jk2Anim.BOTH_CARTWHEEL_RIGHT:
                case Jk2Anim.BOTH_FLIP_BACK1:
                case Jk2Anim.BOTH_FLIP_BACK2:
                case Jk2Anim.BOTH_FLIP_BACK3:
                case Jk2Anim.BOTH_BUTTERFLY_LEFT:
                case Jk2Anim.BOTH_BUTTERFLY_RIGHT:
                case Jk2Anim.BOTH_WALL_RUN_RIGHT:
                case Jk2Anim.BOTH_WALL_RUN_RIGHT_FLIP:
                case Jk2Anim.BOTH_WALL_RUN_RIGHT_STOP:
                case Jk2Anim.BOTH_WALL_RUN_LEFT:
                case Jk2Anim.BOTH_WALL_RUN_LEFT_FLIP:
                case Jk2Anim.BOTH_WALL_RUN_LEFT_STOP:
                case Jk2Anim.BOTH_WALL_FLIP_RIGHT:
                case Jk2Anim.BOTH_WALL_FLIP_LEFT:
                case Jk2Anim.BOTH_WALL_FLIP_BACK1:
                case Jk2Anim.BOTH_ARIAL_F1:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each listed saber transition or attack animation counts as spinning; SpinningAnim
        /// returns the same answer.
        /// </summary>
        public static bool SpinningSaberAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            switch (stripped)
            {
                case Jk2Anim.BOTH_T1_BR_TL:
                case Jk2Anim.BOTH_T1_BR__L:
                case Jk2Anim.BOTH_T1_BR_BL:
                case Jk2Anim.BOTH_T1__R__L:
                case Jk2Anim.BOTH_T1__R_BL:
                case Jk2Anim.BOTH_T1_TR_BL:
                case Jk2Anim.BOTH_T1_TL_BR:
                case Jk2Anim.BOTH_T1__L_BR:
                case Jk2Anim.BOTH_T1__L__R:
                case Jk2Anim.BOTH_T1_BL_BR:
                case Jk2Anim.BOTH_T1_BL__R:
                case Jk2Anim.BOTH_T1_BL_TR:
                case Jk2Anim.BOTH_T2_BR__L:
                case Jk2Anim.BOTH_T2_BR_BL:
                case Jk2Anim.BOTH_T2__R_BL:
                case Jk2Anim.BOTH_T2__L_BR:
                case Jk2Anim.BOTH_T2_BL_BR:
                case Jk2Anim.BOTH_T2_BL__R:
                case Jk2Anim.BOTH_T3_BR__L:
                case Jk2Anim.BOTH_T3_BR_BL:
                case Jk2Anim.BOTH_T3__R_BL:
                case Jk2Anim.BOTH_T3__L_BR:
                case Jk2Anim.BOTH_T3_BL_BR:
                case Jk2Anim.BOTH_T3_BL__R:
                case Jk2Anim.BOTH_T4_BR__L:
                case Jk2Anim.BOTH_T4_BR_BL:
                case Jk2Anim.BOTH_T4__R_BL:
                case Jk2Anim.BOTH_T4__L_BR:
                case Jk2Anim.BOTH_T4_BL_BR:
                case Jk2Anim.BOTH_T4_BL__R:
                case Jk2Anim.BOTH_T5_BR_TL:
                case Jk2Anim.BOTH_T5_BR__L:
                case Jk2Anim.BOTH_T5_BR_BL:
                case Jk2Anim.BOTH_T5__R__L:
                case Jk2Anim.BOTH_T5__R_BL:
                case Jk2Anim.BOTH_T5_TR_BL:
                case Jk2Anim.BOTH_T5_TL_BR:
                case Jk2Anim.BOTH_T5__L_BR:
                case Jk2Anim.BOTH_T5__L__R:
                case Jk2Anim.BOTH_T5_BL_BR:
                case Jk2Anim.BOTH_T5_BL__R:
                case Jk2Anim.BOTH_T5_BL_TR:
                case Jk2Anim.BOTH_ATTACK_BACK:
                case Jk2Anim.BOTH_JUMPFLIPSLASHDOWN1:
                case Jk2Anim.BOTH_JUMPFLIPSTABDOWN:
                case Jk2Anim.BOTH_CROUCHATTACKBACK1:
                case Jk2Anim.BOTH_BUTTERFLY_LEFT:
                case Jk2Anim.BOTH_BUTTERFLY_RIGHT:
                case Jk2Anim.BOTH_FJSS_TR_BL:
                case Jk2Anim.BOTH_FJSS_TL_BR:
                    return true;
            }

            return false;
        }

        public static bool SaberInSpecialAttack(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            // Three runs: seven values from BOTH_T1_BR_TL, and two each from BOTH_A7_T__B_ and
            // BOTH_FJSS_TR_BL.
            return (uint)(stripped - Jk2Anim.BOTH_T1_BR_TL) <= 6 ||
                   (uint)(stripped - Jk2Anim.BOTH_A7_T__B_) <= 1 ||
                   (uint)(stripped - Jk2Anim.BOTH_FJSS_TR_BL) <= 1;
        }

        /// <summary>
        /// Checks the anim argument against the roll group but reads the timer from the legs, so a
        /// roll counts only while the legs timer is positive.
        /// </summary>
        public static bool InRoll(PlayerState ps, int anim)
        {
            return IsRollAnim(anim) && ps.legsTimer > 0;
        }

        /// <summary>
        /// Covers the death, fall-death and dive animations; the still dead poses are matched by
        /// InOnGroundAnim instead.
        /// </summary>
        public static bool InDeathAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            switch (stripped)
            {
                case Jk2Anim.BOTH_DEATH1:
                case Jk2Anim.BOTH_DEATH2:
                case Jk2Anim.BOTH_DEATH3:
                case Jk2Anim.BOTH_DEATH4:
                case Jk2Anim.BOTH_DEATH5:
                case Jk2Anim.BOTH_DEATH6:
                case Jk2Anim.BOTH_DEATH7:
                case Jk2Anim.BOTH_DEATHFORWARD1:
                case Jk2Anim.BOTH_DEATHFORWARD2:
                case Jk2Anim.BOTH_DEATHBACKWARD1:
                case Jk2Anim.BOTH_DEATHBACKWARD2:
                case Jk2Anim.BOTH_DEATH1IDLE:
                case Jk2Anim.BOTH_LYINGDEATH1:
                case Jk2Anim.BOTH_STUMBLEDEATH1:
                case Jk2Anim.BOTH_FALLDEATH1:
                case Jk2Anim.BOTH_FALLDEATH1INAIR:
                case Jk2Anim.BOTH_FALLDEATH1LAND:
                case Jk2Anim.BOTH_DIVE1:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Inclusive range of parry moves in SaberMove order; SaberInReflect and SaberInStart use
        /// the same pattern on their own ranges.
        /// </summary>
        public static bool SaberInParry(int move)
        {
            return move >= (int)SaberMove.LS_PARRY_UP && move <= (int)SaberMove.LS_PARRY_LL;
        }

        public static bool SaberInReflect(int move)
        {
            return move >= (int)SaberMove.LS_REFLECT_UP && move <= (int)SaberMove.LS_REFLECT_LL;
        }

        public static bool SaberInStart(int move)
        {
            return move >= (int)SaberMove.LS_S_TL2BR && move <= (int)SaberMove.LS_S_R2L;
        }

        public static bool InSaberAnim(int anim)
        {
            int stripped = anim & ~(1 << 11);
            // The stripped value must fall in 126..535 inclusive; e.g. 2048 + 200 strips to 200
            // and matches.
            return stripped >= k_FirstSaberAnim && stripped <= k_LastSaberAnim;
        }

        /// <summary>
        /// Reads the legs animation itself. Knockdown poses always count, while get-up animations
        /// count only while the legs timer is non-zero, and -1 counts as non-zero.
        /// </summary>
        public static bool InKnockDown(PlayerState ps)
        {
            Jk2Anim stripped = StripToggleBit(ps.legsAnim);
            switch (stripped)
            {
                case Jk2Anim.BOTH_KNOCKDOWN1:
                case Jk2Anim.BOTH_KNOCKDOWN2:
                case Jk2Anim.BOTH_KNOCKDOWN3:
                case Jk2Anim.BOTH_KNOCKDOWN4:
                case Jk2Anim.BOTH_KNOCKDOWN5:
                    return true;
                case Jk2Anim.BOTH_GETUP1:
                case Jk2Anim.BOTH_GETUP2:
                case Jk2Anim.BOTH_GETUP3:
                case Jk2Anim.BOTH_GETUP4:
                case Jk2Anim.BOTH_GETUP5:
                case Jk2Anim.BOTH_FORCE_GETUP_F1:
                case Jk2Anim.BOTH_FORCE_GETUP_F2:
                case Jk2Anim.BOTH_FORCE_GETUP_B1:
                case Jk2Anim.BOTH_FORCE_GETUP_B2:
                case Jk2Anim.BOTH_FORCE_GETUP_B3:
                case Jk2Anim.BOTH_FORCE_GETUP_B4:
                case Jk2Anim.BOTH_FORCE_GETUP_B5:
                    return ps.legsTimer != 0;
            }

            return false;
        }

        public static bool PainAnim(int anim)
        {
            int stripped = anim & ~(1 << 11);
            // An inclusive range, so it relies on BOTH_PAIN1 through BOTH_PAIN20 being contiguous
            // in the enum.
            return stripped >= (int)Jk2Anim.BOTH_PAIN1 && stripped <= (int)Jk2Anim.BOTH_PAIN20;
        }

        public static bool JumpingAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            // Twenty-five consecutive values starting at BOTH_JUMP1.
            return (uint)(stripped - Jk2Anim.BOTH_JUMP1) <= 24;
        }

        public static bool LandingAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            switch (stripped)
            {
                case Jk2Anim.BOTH_LAND1:
                case Jk2Anim.BOTH_LAND2:
                case Jk2Anim.BOTH_LANDBACK1:
                case Jk2Anim.BOTH_LANDLEFT1:
                case Jk2Anim.BOTH_LANDRIGHT1:
                case Jk2Anim.BOTH_FORCELAND1:
                case Jk2Anim.BOTH_FORCELANDBACK1:
                case Jk2Anim.BOTH_FORCELANDLEFT1:
                case Jk2Anim.BOTH_FORCELANDRIGHT1:
                    return true;
            }

            return false;
        }

        public static bool SpinningAnim(int anim)
        {
            // Delegates so that both names give identical results.
            return SpinningSaberAnim(anim);
        }

        /// <summary>
        /// Matches dead, lying, knocked-down, writhing, injured and crawling poses held on the
        /// ground.
        /// </summary>
        public static bool InOnGroundAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            switch (stripped)
            {
                case Jk2Anim.BOTH_LYINGDEATH1:
                case Jk2Anim.BOTH_DEAD1:
                case Jk2Anim.BOTH_DEAD2:
                case Jk2Anim.BOTH_DEAD3:
                case Jk2Anim.BOTH_DEAD4:
                case Jk2Anim.BOTH_DEAD5:
                case Jk2Anim.BOTH_DEADFORWARD1:
                case Jk2Anim.BOTH_DEADFORWARD2:
                case Jk2Anim.BOTH_DEADBACKWARD1:
                case Jk2Anim.BOTH_DEADBACKWARD2:
                case Jk2Anim.BOTH_LYINGDEAD1:
                case Jk2Anim.BOTH_KNOCKDOWN1:
                case Jk2Anim.BOTH_KNOCKDOWN2:
                case Jk2Anim.BOTH_PAIN2WRITHE1:
                case Jk2Anim.BOTH_WRITHING1:
                case Jk2Anim.BOTH_WRITHING1RLEG:
                case Jk2Anim.BOTH_WRITHING1LLEG:
                case Jk2Anim.BOTH_WRITHING2:
                case Jk2Anim.BOTH_INJURED1:
                case Jk2Anim.BOTH_INJURED2:
                case Jk2Anim.BOTH_INJURED3:
                case Jk2Anim.BOTH_INJURED6:
                case Jk2Anim.BOTH_INJURED6ATTACKSTART:
                case Jk2Anim.BOTH_INJURED6ATTACKSTOP:
                case Jk2Anim.BOTH_INJURED6COMBADGE:
                case Jk2Anim.BOTH_INJURED6POINT:
                case Jk2Anim.BOTH_CRAWLBACK1:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The opposite timer test to InRoll: a roll animation whose legs timer is zero or below,
        /// which includes -1.
        /// </summary>
        public static bool InRollComplete(PlayerState ps, int anim)
        {
            return IsRollAnim(anim) && ps.legsTimer < 1;
        }

        /// <summary>
        /// Frame count times the absolute frame interval, so a negative frameLerp still gives a
        /// positive length; 20 frames at 50 gives 1000. Indexes at or above MAX_ANIMATIONS return
        /// -1 without reading the table.
        /// </summary>
        public static int AnimLength(PmoveContext pm, int index, int anim)
        {
            if (anim >= (int)Jk2Anim.MAX_ANIMATIONS)
            {
                return -1;
            }

            AnimationData data = pm.animations[anim];
            return data.numFrames * Mathf.Abs(data.frameLerp);
        }

        public static void DebugLegsAnim(PmoveContext pm, int anim)
        {
            int oldAnim = pm.ps.legsAnim & ~(1 << 11);
            int newAnim = anim & ~(1 << 11);
            // Both stripped values must be within 0..MAX_ANIMATIONS before the two lines are
            // logged.
            if (oldAnim <= (int)Jk2Anim.MAX_ANIMATIONS && oldAnim >= 0 && newAnim <= (int)Jk2Anim.MAX_ANIMATIONS && newAnim >= 0)
            {
                Debug.Log($"[PlayerAnimation] OLD: {(Jk2Anim)oldAnim}");
                Debug.Log($"[PlayerAnimation] NEW: {(Jk2Anim)newAnim}");
            }
        }

        /// <summary>
        /// Four consecutive roll animations starting at BOTH_ROLL_F.
        /// </summary>
        private static bool IsRollAnim(int anim)
        {
            Jk2Anim stripped = StripToggleBit(anim);
            return (uint)(stripped - Jk2Anim.BOTH_ROLL_F) <= 3;
        }

        /// <summary>
        /// Leaves the legs unchanged when pm_type is at or above k_PmDead, while a positive legs
        /// timer runs, or when usingATST is set; a timer of -1 does not block here.
        /// </summary>
        public static void StartLegsAnim(PmoveContext pm, int anim)
        {
            PlayerState ps = pm.ps;
            if (ps.pm_type >= k_PmDead)
            {
                return;
            }

            if (ps.legsTimer > 0)
            {
                return;
            }

            if (ps.usingATST)
            {
                return;
            }

            // C# binds & before ^ before |, so the old toggle bit is inverted and the new index
            // ORed in, and starting the same animation again still changes the stored value.
            // Before that, a saber stand may be swapped for the dual-blade hold.
            ps.legsAnim = (ps.legsAnim & (1 << 11)) ^ (1 << 11) | ReplaceSaberStandForDualBlade(ps, anim);
        }

        /// <summary>
        /// Does nothing if the legs already play this animation (toggle bit ignored) or the timer
        /// is still running; otherwise it starts the animation normally.
        /// </summary>
        public static void ContinueLegsAnim(PmoveContext pm, int anim)
        {
            if ((pm.ps.legsAnim & ~(1 << 11)) == anim)
            {
                return;
            }

            if (pm.ps.legsTimer > 0)
            {
                return;
            }

            StartLegsAnim(pm, anim);
        }

        /// <summary>
        /// A running special jump or roll is replaced only by another special jump or roll.
        /// </summary>
        public static void ForceLegsAnim(PmoveContext pm, int anim)
        {
            PlayerState ps = pm.ps;
            if (InSpecialJump(ps.legsAnim) && ps.legsTimer > 0 && !InSpecialJump(anim))
            {
                return;
            }

            // InRoll on the new anim checks the same legs timer, so in effect the new anim must
            // itself be a roll.
            if (InRoll(ps, ps.legsAnim) && ps.legsTimer > 0 && !InRoll(ps, anim))
            {
                return;
            }

            // Clearing the timer lets StartLegsAnim pass its timer guard; the dead and usingATST
            // guards still apply.
            ps.legsTimer = 0;
            StartLegsAnim(pm, anim);
        }

        /// <summary>
        /// Same as StartLegsAnim but with no timer guard, so the torso can be restarted while its
        /// timer runs.
        /// </summary>
        public static void StartTorsoAnim(PmoveContext pm, int anim)
        {
            PlayerState ps = pm.ps;
            if (ps.pm_type >= k_PmDead)
            {
                return;
            }

            if (ps.usingATST)
            {
                return;
            }

            ps.torsoAnim = (ps.torsoAnim & (1 << 11)) ^ (1 << 11) | ReplaceSaberStandForDualBlade(ps, anim);
        }

        /// <summary>
        /// Negative values are clamped to 0, except -1, which is stored as given; e.g. -5 becomes
        /// 0.
        /// </summary>
        public static void SetLegsAnimTimer(PmoveContext pm, int time)
        {
            pm.ps.legsTimer = time;
            if (pm.ps.legsTimer < 0 && time != -1)
            {
                pm.ps.legsTimer = 0;
            }
        }

        public static void SetTorsoAnimTimer(PmoveContext pm, int time)
        {
            pm.ps.torsoTimer = time;
            if (pm.ps.torsoTimer < 0 && time != -1)
            {
                pm.ps.torsoTimer = 0;
            }
        }

        /// <summary>
        /// Changes animSpeed only for animations in the three A-to-S ranges, one per saber level:
        /// level 1 multiplies it by 1.5, level 3 by 0.75, and any other level leaves it unchanged.
        /// </summary>
        public static void SaberStartTransAnim(int saberAnimLevel, int anim, ref float animSpeed)
        {
            int stripped = anim & ~(1 << 11);
            if (!((stripped >= (int)Jk2Anim.BOTH_A1__L__R && stripped <= (int)Jk2Anim.BOTH_S1_S1_TL) ||
                  (stripped >= (int)Jk2Anim.BOTH_A2__L__R && stripped <= (int)Jk2Anim.BOTH_S2_S1_TL) ||
                  (stripped >= (int)Jk2Anim.BOTH_A3__L__R && stripped <= (int)Jk2Anim.BOTH_S3_S1_TL)))
            {
                return;
            }

            if (saberAnimLevel == 1)
            {
                animSpeed = animSpeed * k_FastStanceTransitionSpeed;
            }
            else if (saberAnimLevel == 3)
            {
                animSpeed = animSpeed * k_StrongStanceTransitionSpeed;
            }
        }

        /// <summary>
        /// Does nothing without an animation table, since both hold timers are read from it; only
        /// the torso path gets the speed factor.
        /// </summary>
        public static void SetAnimFinal(PmoveContext pm, int setAnimParts, int anim, int setAnimFlags, int blendTime)
        {
            if (pm.animations == null)
            {
                return;
            }

            float speedMod = 0f;
            SaberStartTransAnim(pm.ps.fd.saberAnimLevel, anim, ref speedMod);

            if ((setAnimParts & Anim.SETANIM_TORSO) != 0)
            {
                SetTorsoAnimFinal(pm, anim, setAnimFlags, speedMod);
            }

            if ((setAnimParts & Anim.SETANIM_LEGS) != 0)
            {
                SetLegsAnimFinal(pm, anim, setAnimFlags);
            }
        }

        /// <summary>
        /// Public entry point: special jumps always get the restart flag, and nothing changes while
        /// the legs are in a running roll.
        /// </summary>
        public static void SetAnim(PmoveContext pm, int setAnimParts, int anim, int setAnimFlags, int blendTime)
        {
            PlayerState ps = pm.ps;

            if (InSpecialJump(anim))
            {
                setAnimFlags |= Anim.SETANIM_FLAG_RESTART;
            }

            if (InRoll(ps, ps.legsAnim))
            {
                return;
            }

            // For an override, the timer of each chosen part is cleared when its animation changes
            // or must restart, so the old hold time does not carry over and the StartLegsAnim
            // timer guard lets the legs change.
            if ((setAnimFlags & Anim.SETANIM_FLAG_OVERRIDE) != 0)
            {
                bool restart = (setAnimFlags & Anim.SETANIM_FLAG_RESTART) != 0;
                if ((setAnimParts & Anim.SETANIM_TORSO) != 0)
                {
                    if (restart || (ps.torsoAnim & ~(1 << 11)) != anim)
                    {
                        SetTorsoAnimTimer(pm, 0);
                    }
                }

                if ((setAnimParts & Anim.SETANIM_LEGS) != 0)
                {
                    if (restart || (ps.legsAnim & ~(1 << 11)) != anim)
                    {
                        SetLegsAnimTimer(pm, 0);
                    }
                }
            }

            SetAnimFinal(pm, setAnimParts, anim, setAnimFlags, blendTime);
        }

        private static void SetTorsoAnimFinal(PmoveContext pm, int anim, int setAnimFlags, float editAnimSpeed)
        {
            PlayerState ps = pm.ps;
            // The torso and legs paths share their replacement rules through CanReplaceAnim.
            if (!CanReplaceAnim(ps.torsoAnim, ps.torsoTimer, anim, setAnimFlags))
            {
                return;
            }

            StartTorsoAnim(pm, anim);
            // Without HOLD the animation starts and the timer is left as it was.
            if ((setAnimFlags & Anim.SETANIM_FLAG_HOLD) == 0)
            {
                return;
            }

            AnimationData data = pm.animations[anim];
            // The torso hold uses the full frame count as the holdless base; rage then divides it
            // by 1.7, so 1000 becomes 588, and a non-zero speed factor divides it again.
            ps.torsoTimer = HoldTime(data, data.numFrames, setAnimFlags);
            if ((ps.fd.forcePowersActive & (1 << (int)ForcePower.FP_RAGE)) != 0)
            {
                ps.torsoTimer = (int)(ps.torsoTimer / k_RageTorsoTimerDivisor);
            }

            if (editAnimSpeed != 0f)
            {
                ps.torsoTimer = (int)(ps.torsoTimer / editAnimSpeed);
            }
        }

        private static void SetLegsAnimFinal(PmoveContext pm, int anim, int setAnimFlags)
        {
            PlayerState ps = pm.ps;
            if (!CanReplaceAnim(ps.legsAnim, ps.legsTimer, anim, setAnimFlags))
            {
                return;
            }

            StartLegsAnim(pm, anim);
            if ((setAnimFlags & Anim.SETANIM_FLAG_HOLD) == 0)
            {
                return;
            }

            AnimationData data = pm.animations[anim];
            // The legs take one frame off before the holdless calculation, giving a shorter hold
            // than the torso for the same animation.
            int numFrames = data.numFrames - 1;
            ps.legsTimer = HoldTime(data, numFrames, setAnimFlags);
            // Rage takes precedence over speed, so only one divisor applies: 1000 becomes 769
            // under rage or 588 under speed.
            if ((ps.fd.forcePowersActive & (1 << (int)ForcePower.FP_RAGE)) != 0)
            {
                ps.legsTimer = (int)(ps.legsTimer / k_RageLegsTimerDivisor);
            }
            else if ((ps.fd.forcePowersActive & (1 << (int)ForcePower.FP_SPEED)) != 0)
            {
                ps.legsTimer = (int)(ps.legsTimer / k_SpeedLegsTimerDivisor);
            }
        }

        /// <summary>
        /// Rejects the same animation (toggle bit ignored) unless RESTART is set; without OVERRIDE
        /// it also rejects while the current timer is positive or -1.
        /// </summary>
        private static bool CanReplaceAnim(int currentAnim, int currentTimer, int anim, int setAnimFlags)
        {
            if ((setAnimFlags & Anim.SETANIM_FLAG_RESTART) == 0 && (currentAnim & ~(1 << 11)) == anim)
            {
                return false;
            }

            if ((setAnimFlags & Anim.SETANIM_FLAG_OVERRIDE) == 0)
            {
                if (currentTimer > 0 || currentTimer == -1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Without HOLDLESS the hold is the full length, numFrames times |frameLerp|. With it, two
        /// frames are cut from holdlessFrames and one more unit is subtracted: 10 frames at 50 give
        /// 500 - 100 - 1 = 399, and results of 1 or less fall back to a single frame's duration.
        /// </summary>
        private static int HoldTime(AnimationData data, int holdlessFrames, int setAnimFlags)
        {
            int getDur = Mathf.Abs(data.frameLerp);
            if ((setAnimFlags & Anim.SETANIM_FLAG_HOLDLESS) == 0)
            {
                return data.numFrames * getDur;
            }

            int dur = holdlessFrames * getDur - getDur * 2;
            if (dur <= 1)
            {
                return getDur;
            }

            return dur - 1;
        }

        /// <summary>
        /// Saber stand animations become BOTH_BUTTON_HOLD when the player holds the saber weapon
        /// with dualBlade set; every other animation passes through unchanged.
        /// </summary>
        private static int ReplaceSaberStandForDualBlade(PlayerState ps, int anim)
        {
            if (InSaberStandAnim(anim) && ps.weapon == (int)Jk2Weapon.WP_SABER && ps.dualBlade)
            {
                return (int)Jk2Anim.BOTH_BUTTON_HOLD;
            }

            return anim;
        }
    }
}
