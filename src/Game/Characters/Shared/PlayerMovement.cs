using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// The player movement step, run for every command on the server and predicted on the owning
    /// client: view angles, move types, ground and air movement against the world traces, jumps,
    /// crouching, water, timers, weapons and the leg and torso animations. Origin and velocity are
    /// engine metres with y up; speeds, gravity and heights are game units, turned into metres
    /// through Jk2Units as everywhere else.
    /// </summary>
    public static class PlayerMovement
    {
        /// <summary>
        /// A command simulates at most 200 ms, as the server caps it; longer spans run in steps of
        /// at most 66 ms unless pmove_fixed sets the step.
        /// </summary>
        const int k_MaxCommandMsec = 200;
        const int k_MaxStepMsec = 66;
        const int k_MaxCatchUpMsec = 1000;

        const float k_PlayerHalfWidth = 15f;
        const float k_StepSize = 18f;
        const float k_GroundProbe = 0.25f;
        /// <summary>
        /// A drop deeper than this after leaving the ground starts the in-air animation.
        /// </summary>
        const float k_InAirProbe = 64f;
        const float k_MinWalkNormal = 0.7f;
        const float k_OverClip = 1.001f;
        const float k_SameNormal = 0.99f;
        /// <summary>
        /// 89 degrees as a 16-bit angle, the pitch limit either way.
        /// </summary>
        const int k_MaxPitchShort = 16201;
        const int k_MaxClipPlanes = 5;
        const int k_NumBumps = 4;

        // Tuning in game units per second (speeds) and per second (rates).
        const float k_StopSpeed = 100f;
        const float k_Friction = 6f;
        const float k_WaterFriction = 1f;
        const float k_FlightFriction = 3f;
        const float k_Accelerate = 10f;
        const float k_AirAccelerate = 1f;
        const float k_WaterAccelerate = 4f;
        const float k_FlyAccelerate = 8f;
        const float k_DuckScale = 0.5f;
        const float k_SwimScale = 0.5f;
        const float k_SinkSpeed = 60f;
        const float k_DeadSlowdown = 20f;
        const float k_KickOffSpeed = 10f;
        const float k_MinBobSpeed = 5f;
        const int k_ButtonHeldMove = 10;

        /// <summary>
        /// The fall event's delta is the impact speed squared times this, so at the default gravity
        /// a fall of h units gives 0.16 h: 44 (the first painful delta) is a fall of 275 units.
        /// </summary>
        const float k_FallDeltaScale = 0.0001f;
        const float k_MinFallDelta = 1f;

        /// <summary>
        /// A jump held this long turns into a force jump when the player knows levitation.
        /// </summary>
        const int k_ForceJumpDelay = 200;
        const int k_WeaponDropTime = 200;
        const int k_WeaponRaiseTime = 250;
        const int k_NoAmmoTime = 500;
        const int k_TauntTime = 1000;
        const int k_AnimBlendTime = 100;
        const int k_ZoomModeDisruptor = 1;

        /// <summary>
        /// Per levitation and speed level 0..3, the values of forceJumpHeight, forceJumpStrength and
        /// forceSpeedLevels in JK2_ForcePowers.json (the server's ForcePowerTable); the step has no
        /// table of its own, so the client predicts with the same numbers.
        /// </summary>
        static readonly float[] s_ForceJumpHeight = { 0f, 100f, 200f, 300f };
        static readonly float[] s_ForceJumpStrength = { 0f, 300f, 400f, 500f };
        static readonly float[] s_ForceSpeedLevels = { 1f, 1.25f, 1.5f, 1.75f };
        /// <summary>
        /// The planes of one slide, reused: moves run one at a time on the main thread.
        /// </summary>
        static readonly Vector3[] s_Planes = new Vector3[k_MaxClipPlanes];

        #region Pmove

        /// <summary>
        /// Runs one command: clears the move's events and touches, then steps from
        /// ps.commandTime to cmd.serverTime.
        /// </summary>
        public static void Pmove(PmoveContext pm, WeaponDataTable weapons, PmoveExtras extras)
        {
            PlayerState ps = pm.ps;
            pm.events.Clear();
            extras.numtouch = 0;
            int finalTime = pm.cmd.serverTime;
            if (finalTime < ps.commandTime)
            {
                return;
            }

            if (finalTime > ps.commandTime + k_MaxCatchUpMsec)
            {
                ps.commandTime = finalTime - k_MaxCatchUpMsec;
            }

            int maxMsec = extras.pmove_fixed ? Mathf.Max(1, extras.pmove_msec) : k_MaxStepMsec;
            while (ps.commandTime != finalTime)
            {
                pm.cmd.serverTime = ps.commandTime + Mathf.Min(finalTime - ps.commandTime, maxMsec);
                PmoveSingle(pm, weapons, extras);
            }
        }

        static void PmoveSingle(PmoveContext pm, WeaponDataTable weapons, PmoveExtras extras)
        {
            PlayerState ps = pm.ps;
            // commandTime is taken before anything runs, because the time-synced random draws of
            // the saber rules advance cmd.serverTime in place.
            pm.msec = Mathf.Clamp(pm.cmd.serverTime - ps.commandTime, 1, k_MaxCommandMsec);
            ps.commandTime = pm.cmd.serverTime;
            pm.frametime = pm.msec * 0.001f;
            pm.impactSpeed = 0f;
            // One context serves every player, so nothing of the last player's move may carry
            // over.
            pm.walking = false;
            pm.groundPlane = false;
            pm.groundTrace = default;
            pm.waterlevel = 0;
            pm.watertype = 0;
            ps.pmove_framecount++;

            bool alive = ps.stats[(int)StatIndex.STAT_HEALTH] > 0;
            if ((ps.pm_flags & PmFlags.PMF_RESPAWNED) != 0
                && !pm.cmd.HasButton(CommandButtons.BUTTON_ATTACK | CommandButtons.BUTTON_ALT_ATTACK))
            {
                ps.pm_flags &= ~PmFlags.PMF_RESPAWNED;
            }

            UpdateHandExtend(pm);
            // The dead, the frozen, the knocked down and fighters in a saber lock take no move
            // input.
            if (ps.pm_type >= (int)PlayerMoveType.PM_DEAD || PlayerAnimation.InKnockDown(ps)
                || ps.saberLockTime > pm.cmd.serverTime || ps.forceHandExtend == (int)HandExtend.HANDEXTEND_KNOCKDOWN)
            {
                pm.cmd.forwardmove = 0;
                pm.cmd.rightmove = 0;
                pm.cmd.upmove = 0;
            }

            if (pm.cmd.upmove < k_ButtonHeldMove)
            {
                ps.pm_flags &= ~PmFlags.PMF_JUMP_HELD;
            }

            UpdateViewAngles(pm);
            PmoveMath.AngleVectors(ps.viewangles, out pm.forward, out pm.right, out pm.up);
            CheckDuck(pm);
            ApplySelections(pm, weapons);

            switch ((PlayerMoveType)ps.pm_type)
            {
                case PlayerMoveType.PM_SPECTATOR:
                    FlyMove(pm, extras);
                    DropTimers(pm);
                    return;
                case PlayerMoveType.PM_NOCLIP:
                    NoclipMove(pm);
                    DropTimers(pm);
                    return;
                case PlayerMoveType.PM_FREEZE:
                case PlayerMoveType.PM_INTERMISSION:
                case PlayerMoveType.PM_SPINTERMISSION:
                    DropTimers(pm);
                    return;
            }

            pm.previous_origin = ps.origin;
            pm.previous_velocity = ps.velocity;
            SetWaterLevel(pm);
            pm.previous_waterlevel = pm.waterlevel;
            GroundTrace(pm, extras);
            if (ps.pm_type == (int)PlayerMoveType.PM_DEAD)
            {
                DeadMove(pm);
            }

            DropTimers(pm);
            CheckForceJump(pm);

            if (ps.pm_type == (int)PlayerMoveType.PM_FLOAT)
            {
                FlyMove(pm, extras);
            }
            else if (pm.waterlevel > 1)
            {
                WaterMove(pm, extras);
            }
            else if (pm.walking)
            {
                WalkMove(pm, extras);
            }
            else
            {
                AirMove(pm, extras);
            }

            GroundTrace(pm, extras);
            SetWaterLevel(pm);
            SetMovementDir(pm);
            if (alive)
            {
                LegsAnimation(pm);
                Weapon(pm, weapons);
            }

            Footsteps(pm);
            WaterEvents(pm);
            ps.velocity = PmoveMath.SnapVector(ps.velocity);
        }

        /// <summary>
        /// Command angles plus delta_angles give the view; pitch is held within 89 degrees by
        /// moving delta_angles, so the view stops at the limit however far the mouse goes.
        /// </summary>
        static void UpdateViewAngles(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            if (ps.pm_type == (int)PlayerMoveType.PM_INTERMISSION || ps.pm_type == (int)PlayerMoveType.PM_SPINTERMISSION
                || (ps.pm_type != (int)PlayerMoveType.PM_SPECTATOR && ps.stats[(int)StatIndex.STAT_HEALTH] <= 0))
            {
                return;
            }

            Vector3 angles = ps.viewangles;
            for (int i = 0; i < 3; i++)
            {
                int commandAngle = PmoveMath.CommandAngle(in pm.cmd, i);
                int temp = commandAngle + ps.delta_angles[i];
                if (i == PmoveMath.k_Pitch)
                {
                    int signedPitch = unchecked((short)temp);
                    if (signedPitch > k_MaxPitchShort)
                    {
                        ps.delta_angles[i] = k_MaxPitchShort - commandAngle;
                        temp = k_MaxPitchShort;
                    }
                    else if (signedPitch < -k_MaxPitchShort)
                    {
                        ps.delta_angles[i] = -k_MaxPitchShort - commandAngle;
                        temp = -k_MaxPitchShort;
                    }
                }

                angles[i] = PmoveMath.ShortToAngle(temp & 0xFFFF);
            }

            ps.viewangles = angles;
        }

        /// <summary>
        /// Sets the box and view height: standing 40, crouched 16, dead at the dead view height,
        /// all from a floor of MINS_Z. A crouch ends only where the standing box fits.
        /// </summary>
        static void CheckDuck(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            float half = Jk2Units.ToMeters(k_PlayerHalfWidth);
            pm.mins = new Vector3(-half, Jk2Units.ToMeters(Jk2Constants.MINS_Z), -half);
            if (ps.pm_type == (int)PlayerMoveType.PM_DEAD)
            {
                pm.maxs = new Vector3(half, Jk2Units.ToMeters(Jk2Constants.DEAD_VIEWHEIGHT - Jk2Constants.STANDARD_VIEWHEIGHT_OFFSET), half);
                ps.viewheight = Jk2Constants.DEAD_VIEWHEIGHT;
                return;
            }

            pm.maxs = new Vector3(half, Jk2Units.ToMeters(Jk2Constants.DEFAULT_MAXS_2), half);
            bool flying = ps.pm_type == (int)PlayerMoveType.PM_SPECTATOR || ps.pm_type == (int)PlayerMoveType.PM_NOCLIP;
            if (pm.cmd.upmove < 0 && !flying)
            {
                ps.pm_flags |= PmFlags.PMF_DUCKED;
            }
            else if ((ps.pm_flags & PmFlags.PMF_DUCKED) != 0
                && !pm.world.Trace(ps.origin, pm.mins, pm.maxs, ps.origin, ps.clientNum, pm.tracemask).allsolid)
            {
                ps.pm_flags &= ~PmFlags.PMF_DUCKED;
            }

            if ((ps.pm_flags & PmFlags.PMF_DUCKED) != 0)
            {
                pm.maxs.y = Jk2Units.ToMeters(Jk2Constants.CROUCH_MAXS_2);
                ps.viewheight = Jk2Constants.CROUCH_VIEWHEIGHT;
            }
            else
            {
                ps.viewheight = Jk2Constants.DEFAULT_VIEWHEIGHT;
            }
        }

        /// <summary>
        /// The command's holdable (a tag, 255 or 0 for none) and force power selections, taken
        /// when the player carries or knows them.
        /// </summary>
        static void ApplySelections(PmoveContext pm, WeaponDataTable weapons)
        {
            PlayerState ps = pm.ps;
            int tag = pm.cmd.invensel;
            if (tag > (int)Holdable.HI_NONE && tag < (int)Holdable.HI_NUM_HOLDABLE
                && (ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEMS] & (1 << tag)) != 0)
            {
                ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEM] = weapons.GetItemIndexByTag(tag);
            }

            int power = pm.cmd.forcesel;
            if (power < (int)ForcePower.NUM_FORCE_POWERS && (ps.fd.forcePowersKnown & (1 << power)) != 0)
            {
                ps.fd.forcePowerSelected = power;
            }
        }

        /// <summary>
        /// A knockdown holds the knockdown pose until forceHandExtendTime, then gets up; any other
        /// hand extension simply ends at its time.
        /// </summary>
        static void UpdateHandExtend(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            if (ps.forceHandExtend == (int)HandExtend.HANDEXTEND_NONE || ps.stats[(int)StatIndex.STAT_HEALTH] <= 0)
            {
                return;
            }

            bool running = ps.forceHandExtendTime > pm.cmd.serverTime;
            if (ps.forceHandExtend == (int)HandExtend.HANDEXTEND_KNOCKDOWN)
            {
                PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_BOTH,
                    (int)(running ? Jk2Anim.BOTH_KNOCKDOWN1 : Jk2Anim.BOTH_GETUP1),
                    SetAnim.SETANIM_FLAG_OVERRIDE | SetAnim.SETANIM_FLAG_HOLD, k_AnimBlendTime);
            }

            if (!running)
            {
                ps.forceHandExtend = (int)HandExtend.HANDEXTEND_NONE;
            }
        }

        static void DropTimers(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            if (ps.pm_time > 0)
            {
                if (pm.msec >= ps.pm_time)
                {
                    ps.pm_flags &= ~PmFlags.PMF_ALL_TIMES;
                    ps.pm_time = 0;
                }
                else
                {
                    ps.pm_time -= pm.msec;
                }
            }

            if (ps.legsTimer > 0)
            {
                ps.legsTimer = Mathf.Max(0, ps.legsTimer - pm.msec);
            }

            if (ps.torsoTimer > 0)
            {
                ps.torsoTimer = Mathf.Max(0, ps.torsoTimer - pm.msec);
            }
        }

        #endregion

        #region Moves

        static void WalkMove(PmoveContext pm, PmoveExtras extras)
        {
            PlayerState ps = pm.ps;
            Vector3 normal = pm.groundTrace.planeNormal;
            if (pm.waterlevel > 2 && Vector3.Dot(pm.forward, normal) > 0f)
            {
                WaterMove(pm, extras);
                return;
            }

            if (CheckJump(pm))
            {
                AirMove(pm, extras);
                return;
            }

            Friction(pm);
            Vector3 forward = OnPlane(pm.forward, normal);
            Vector3 right = OnPlane(pm.right, normal);
            Vector3 wishdir = (forward * pm.cmd.forwardmove + right * pm.cmd.rightmove) * CmdScale(pm, false);
            float wishspeed = PmoveMath.VectorNormalize(ref wishdir);
            if ((ps.pm_flags & PmFlags.PMF_DUCKED) != 0)
            {
                wishspeed = Mathf.Min(wishspeed, MoveSpeed(pm) * k_DuckScale);
            }

            if (pm.waterlevel > 0)
            {
                float waterScale = 1f - ((1f - k_SwimScale) * pm.waterlevel / 3f);
                wishspeed = Mathf.Min(wishspeed, MoveSpeed(pm) * waterScale);
            }

            // Slick ground and knockback leave the player almost without grip and keep gravity on.
            bool slick = (pm.groundTrace.surfaceFlags & ContentFlags.SURF_SLICK) != 0
                || (ps.pm_flags & PmFlags.PMF_TIME_KNOCKBACK) != 0;
            Accelerate(pm, wishdir, wishspeed, slick ? k_AirAccelerate : k_Accelerate);
            if (slick)
            {
                ps.velocity.y -= Jk2Units.ToMeters(ps.gravity) * pm.frametime;
            }

            // Along a slope the speed is kept, only its direction follows the ground.
            float speed = ps.velocity.magnitude;
            Vector3 velocity = ClipVelocity(ps.velocity, normal, k_OverClip);
            PmoveMath.VectorNormalize(ref velocity);
            ps.velocity = velocity * speed;
            if (ps.velocity.x == 0f && ps.velocity.z == 0f)
            {
                return;
            }

            StepSlideMove(pm, extras, false);
        }

        static void AirMove(PmoveContext pm, PmoveExtras extras)
        {
            PlayerState ps = pm.ps;
            Friction(pm);
            Vector3 wishdir = (Flat(pm.forward) * pm.cmd.forwardmove + Flat(pm.right) * pm.cmd.rightmove) * CmdScale(pm, false);
            float wishspeed = PmoveMath.VectorNormalize(ref wishdir);
            Accelerate(pm, wishdir, wishspeed, k_AirAccelerate);
            // On ground too steep to stand on, the player slides along it.
            if (pm.groundPlane)
            {
                ps.velocity = ClipVelocity(ps.velocity, pm.groundTrace.planeNormal, k_OverClip);
            }

            StepSlideMove(pm, extras, true);
        }

        /// <summary>
        /// Swimming follows the full view direction with upmove rising; with no input the player
        /// sinks slowly.
        /// </summary>
        static void WaterMove(PmoveContext pm, PmoveExtras extras)
        {
            PlayerState ps = pm.ps;
            Friction(pm);
            float scale = CmdScale(pm, true);
            Vector3 wishdir = scale == 0f
                ? Vector3.down * Jk2Units.ToMeters(k_SinkSpeed)
                : (pm.forward * pm.cmd.forwardmove + pm.right * pm.cmd.rightmove + Vector3.up * pm.cmd.upmove) * scale;
            float wishspeed = Mathf.Min(PmoveMath.VectorNormalize(ref wishdir), MoveSpeed(pm) * k_SwimScale);
            Accelerate(pm, wishdir, wishspeed, k_WaterAccelerate);
            Vector3 normal = pm.groundTrace.planeNormal;
            if (pm.groundPlane && Vector3.Dot(ps.velocity, normal) < 0f)
            {
                float speed = ps.velocity.magnitude;
                Vector3 velocity = ClipVelocity(ps.velocity, normal, k_OverClip);
                PmoveMath.VectorNormalize(ref velocity);
                ps.velocity = velocity * speed;
            }

            SlideMove(pm, extras, false);
        }

        /// <summary>
        /// Spectators and floating players fly along the view with upmove as world up and no
        /// gravity, still blocked by the world.
        /// </summary>
        static void FlyMove(PmoveContext pm, PmoveExtras extras)
        {
            Friction(pm);
            Vector3 wishdir = (pm.forward * pm.cmd.forwardmove + pm.right * pm.cmd.rightmove + Vector3.up * pm.cmd.upmove) * CmdScale(pm, true);
            float wishspeed = PmoveMath.VectorNormalize(ref wishdir);
            Accelerate(pm, wishdir, wishspeed, k_FlyAccelerate);
            SlideMove(pm, extras, false);
        }

        static void NoclipMove(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            float speed = ps.velocity.magnitude;
            if (speed < Jk2Units.ToMeters(1f))
            {
                ps.velocity = Vector3.zero;
            }
            else
            {
                float drop = Mathf.Max(speed, Jk2Units.ToMeters(k_StopSpeed)) * k_Friction * 1.5f * pm.frametime;
                ps.velocity *= Mathf.Max(0f, speed - drop) / speed;
            }

            Vector3 wishdir = (pm.forward * pm.cmd.forwardmove + pm.right * pm.cmd.rightmove + Vector3.up * pm.cmd.upmove) * CmdScale(pm, true);
            float wishspeed = PmoveMath.VectorNormalize(ref wishdir);
            Accelerate(pm, wishdir, wishspeed, k_Accelerate);
            ps.origin += ps.velocity * pm.frametime;
        }

        static void DeadMove(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            if (!pm.walking)
            {
                return;
            }

            Vector3 velocity = ps.velocity;
            float speed = PmoveMath.VectorNormalize(ref velocity) - Jk2Units.ToMeters(k_DeadSlowdown);
            ps.velocity = speed <= 0f ? Vector3.zero : velocity * speed;
        }

        /// <summary>
        /// A jump needs the button pressed anew; it leaves the ground at JUMP_VELOCITY and marks the
        /// height and time a force jump starts from.
        /// </summary>
        static bool CheckJump(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            if (pm.cmd.upmove < k_ButtonHeldMove)
            {
                return false;
            }

            if ((ps.pm_flags & PmFlags.PMF_JUMP_HELD) != 0)
            {
                pm.cmd.upmove = 0;
                return false;
            }

            pm.groundPlane = false;
            pm.walking = false;
            ps.pm_flags |= PmFlags.PMF_JUMP_HELD;
            ps.groundEntityNum = Jk2Constants.ENTITYNUM_NONE;
            ps.velocity.y = Jk2Units.ToMeters(Jk2Constants.JUMP_VELOCITY);
            ps.fd.forceJumpZStart = ps.origin.y;
            ps.fd.forceJumpAddTime = pm.cmd.serverTime + k_ForceJumpDelay;
            pm.AddEvent(EntityEvent.EV_JUMP);
            PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_LEGS, (int)Jk2Anim.BOTH_JUMP1,
                SetAnim.SETANIM_FLAG_OVERRIDE | SetAnim.SETANIM_FLAG_HOLD, k_AnimBlendTime);
            return true;
        }

        /// <summary>
        /// Holding a jump past k_ForceJumpDelay while still rising gives one levitation boost: the
        /// level's strength as upward speed, but no more than reaches the level's height above the
        /// jump's start. It costs the levitation drain once.
        /// </summary>
        static void CheckForceJump(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            if (ps.fd.forceJumpAddTime == 0 || pm.cmd.serverTime < ps.fd.forceJumpAddTime)
            {
                return;
            }

            ps.fd.forceJumpAddTime = 0;
            int level = Mathf.Clamp(ps.fd.forcePowerLevel[(int)ForcePower.FP_LEVITATION], 0, Jk2Constants.FORCE_LEVEL_3);
            float room = Jk2Units.ToMeters(s_ForceJumpHeight[level]) - (ps.origin.y - ps.fd.forceJumpZStart);
            if ((ps.pm_flags & PmFlags.PMF_JUMP_HELD) == 0 || ps.velocity.y <= 0f || pm.walking || level < Jk2Constants.FORCE_LEVEL_1
                || room <= 0f || ps.fd.forcePower < ForcePowerCosts.GetNeeded(ps, ForcePower.FP_LEVITATION)
                || HasYsalamiri(pm.gametype, ps) || !CanUseFPNow(pm.gametype, ps, pm.cmd.serverTime, ForcePower.FP_LEVITATION))
            {
                return;
            }

            float speed = Jk2Units.ToMeters(s_ForceJumpStrength[level]);
            float gravity = Jk2Units.ToMeters(ps.gravity);
            ps.velocity.y = gravity > 0f ? Mathf.Min(speed, Mathf.Sqrt(2f * gravity * room)) : speed;
            SaberMoveLogic.ForcePowerDrain(ps, ForcePower.FP_LEVITATION, 0);
            ps.fd.forceJumpSound = Jk2Constants.FORCE_LEVEL_1;
            Jk2Anim flip = pm.cmd.forwardmove < 0 ? Jk2Anim.BOTH_FLIP_B
                : pm.cmd.forwardmove > 0 || pm.cmd.rightmove == 0 ? Jk2Anim.BOTH_FLIP_F
                : pm.cmd.rightmove > 0 ? Jk2Anim.BOTH_FLIP_R : Jk2Anim.BOTH_FLIP_L;
            PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_LEGS, (int)flip,
                SetAnim.SETANIM_FLAG_OVERRIDE | SetAnim.SETANIM_FLAG_HOLD, k_AnimBlendTime);
        }

        static void Friction(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            Vector3 velocity = ps.velocity;
            Vector3 measured = velocity;
            if (pm.walking)
            {
                measured.y = 0f;
            }

            float speed = measured.magnitude;
            if (speed < Jk2Units.ToMeters(1f))
            {
                ps.velocity = new Vector3(0f, velocity.y, 0f);
                return;
            }

            float drop = 0f;
            bool slick = (pm.groundTrace.surfaceFlags & ContentFlags.SURF_SLICK) != 0;
            if (pm.walking && pm.waterlevel <= 1 && !slick && (ps.pm_flags & PmFlags.PMF_TIME_KNOCKBACK) == 0)
            {
                drop += Mathf.Max(speed, Jk2Units.ToMeters(k_StopSpeed)) * k_Friction * pm.frametime;
            }

            if (pm.waterlevel > 0)
            {
                drop += speed * k_WaterFriction * pm.waterlevel * pm.frametime;
            }

            if (ps.pm_type == (int)PlayerMoveType.PM_SPECTATOR || ps.pm_type == (int)PlayerMoveType.PM_FLOAT)
            {
                drop += speed * k_FlightFriction * pm.frametime;
            }

            ps.velocity = velocity * (Mathf.Max(0f, speed - drop) / speed);
        }

        static void Accelerate(PmoveContext pm, Vector3 wishdir, float wishspeed, float accel)
        {
            PlayerState ps = pm.ps;
            float addspeed = wishspeed - Vector3.Dot(ps.velocity, wishdir);
            if (addspeed <= 0f)
            {
                return;
            }

            ps.velocity += wishdir * Mathf.Min(accel * pm.frametime * wishspeed, addspeed);
        }

        /// <summary>
        /// The scale from move input (up to 127 per axis) to metres per second, so that the largest
        /// axis at 127 gives the full speed whatever the diagonal.
        /// </summary>
        static float CmdScale(PmoveContext pm, bool withUp)
        {
            int forward = pm.cmd.forwardmove;
            int right = pm.cmd.rightmove;
            int up = withUp ? pm.cmd.upmove : 0;
            int max = Mathf.Max(Mathf.Abs(forward), Mathf.Max(Mathf.Abs(right), Mathf.Abs(up)));
            if (max == 0)
            {
                return 0f;
            }

            float total = Mathf.Sqrt(forward * forward + right * right + up * up);
            return MoveSpeed(pm) * max / (127f * total);
        }

        /// <summary>
        /// ps.speed in metres per second, raised by an active force speed. ps.speed itself is not
        /// changed, so replays of the same command give the same result.
        /// </summary>
        static float MoveSpeed(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            float speed = Jk2Units.ToMeters(ps.speed);
            if ((ps.fd.forcePowersActive & (1 << (int)ForcePower.FP_SPEED)) != 0)
            {
                speed *= s_ForceSpeedLevels[Mathf.Clamp(ps.fd.forcePowerLevel[(int)ForcePower.FP_SPEED], 0, Jk2Constants.FORCE_LEVEL_3)];
            }

            return speed;
        }

        static Vector3 ClipVelocity(Vector3 velocity, Vector3 normal, float overbounce)
        {
            float backoff = Vector3.Dot(velocity, normal);
            backoff = backoff < 0f ? backoff * overbounce : backoff / overbounce;
            return velocity - normal * backoff;
        }

        static Vector3 Flat(Vector3 direction)
        {
            direction.y = 0f;
            PmoveMath.VectorNormalize(ref direction);
            return direction;
        }

        static Vector3 OnPlane(Vector3 direction, Vector3 normal)
        {
            Vector3 clipped = ClipVelocity(Flat(direction), normal, k_OverClip);
            PmoveMath.VectorNormalize(ref clipped);
            return clipped;
        }

        #endregion

        #region Collision

        /// <summary>
        /// Moves through the frame, sliding along every plane hit; with gravity the velocity falls
        /// over the frame. Returns whether anything was hit.
        /// </summary>
        static bool SlideMove(PmoveContext pm, PmoveExtras extras, bool gravity)
        {
            PlayerState ps = pm.ps;
            Vector3[] planes = s_Planes;
            int numplanes = 0;
            Vector3 primalVelocity = ps.velocity;
            Vector3 endVelocity = ps.velocity;
            if (gravity)
            {
                endVelocity.y -= Jk2Units.ToMeters(ps.gravity) * pm.frametime;
                ps.velocity.y = (ps.velocity.y + endVelocity.y) * 0.5f;
                primalVelocity.y = endVelocity.y;
                if (pm.groundPlane)
                {
                    ps.velocity = ClipVelocity(ps.velocity, pm.groundTrace.planeNormal, k_OverClip);
                }
            }

            if (pm.groundPlane)
            {
                planes[numplanes++] = pm.groundTrace.planeNormal;
            }

            // The move's own direction counts as a plane, so sliding never turns back against it.
            Vector3 own = ps.velocity;
            PmoveMath.VectorNormalize(ref own);
            planes[numplanes++] = own;

            float nudge = Jk2Units.ToMeters(1f);
            float into = Jk2Units.ToMeters(0.1f);
            float timeLeft = pm.frametime;
            int bumpcount;
            for (bumpcount = 0; bumpcount < k_NumBumps; bumpcount++)
            {
                Vector3 end = ps.origin + ps.velocity * timeLeft;
                PmoveTrace trace = pm.world.Trace(ps.origin, pm.mins, pm.maxs, end, ps.clientNum, pm.tracemask);
                if (trace.allsolid)
                {
                    ps.velocity.y = 0f;
                    return true;
                }

                if (trace.fraction > 0f)
                {
                    ps.origin = trace.endpos;
                }

                if (trace.fraction == 1f)
                {
                    break;
                }

                AddTouchEnt(extras, trace.entityNum);
                timeLeft -= timeLeft * trace.fraction;
                if (numplanes >= k_MaxClipPlanes)
                {
                    ps.velocity = Vector3.zero;
                    return true;
                }

                // The same plane hit again: nudge the velocity off it rather than clip twice.
                bool samePlane = false;
                for (int i = 0; i < numplanes; i++)
                {
                    if (Vector3.Dot(trace.planeNormal, planes[i]) > k_SameNormal)
                    {
                        ps.velocity += trace.planeNormal * nudge;
                        samePlane = true;
                        break;
                    }
                }

                if (samePlane)
                {
                    continue;
                }

                planes[numplanes++] = trace.planeNormal;
                for (int i = 0; i < numplanes; i++)
                {
                    float intoSpeed = Vector3.Dot(ps.velocity, planes[i]);
                    if (intoSpeed >= into)
                    {
                        continue;
                    }

                    pm.impactSpeed = Mathf.Max(pm.impactSpeed, -intoSpeed);
                    Vector3 clip = ClipVelocity(ps.velocity, planes[i], k_OverClip);
                    Vector3 endClip = ClipVelocity(endVelocity, planes[i], k_OverClip);
                    for (int j = 0; j < numplanes; j++)
                    {
                        if (j == i || Vector3.Dot(clip, planes[j]) >= into)
                        {
                            continue;
                        }

                        clip = ClipVelocity(clip, planes[j], k_OverClip);
                        endClip = ClipVelocity(endClip, planes[j], k_OverClip);
                        if (Vector3.Dot(clip, planes[i]) >= 0f)
                        {
                            continue;
                        }

                        // Two planes at once: slide along their crease, or stop in a corner of
                        // three.
                        Vector3 crease = Vector3.Cross(planes[i], planes[j]);
                        PmoveMath.VectorNormalize(ref crease);
                        clip = crease * Vector3.Dot(crease, ps.velocity);
                        endClip = crease * Vector3.Dot(crease, endVelocity);
                        for (int k = 0; k < numplanes; k++)
                        {
                            if (k != i && k != j && Vector3.Dot(clip, planes[k]) < into)
                            {
                                ps.velocity = Vector3.zero;
                                return true;
                            }
                        }
                    }

                    ps.velocity = clip;
                    endVelocity = endClip;
                    break;
                }
            }

            if (gravity)
            {
                ps.velocity = endVelocity;
            }

            // While a knockback timer runs, the push keeps its velocity.
            if (ps.pm_time > 0 && (ps.pm_flags & PmFlags.PMF_TIME_KNOCKBACK) != 0)
            {
                ps.velocity = primalVelocity;
            }

            return bumpcount != 0;
        }

        /// <summary>
        /// A blocked slide is tried again from up to k_StepSize higher and set down after; the
        /// higher way is kept when it got further across the ground and did not end on a slope too
        /// steep to stand on.
        /// </summary>
        static void StepSlideMove(PmoveContext pm, PmoveExtras extras, bool gravity)
        {
            PlayerState ps = pm.ps;
            Vector3 startOrigin = ps.origin;
            Vector3 startVelocity = ps.velocity;
            if (!SlideMove(pm, extras, gravity))
            {
                return;
            }

            float stepSize = Jk2Units.ToMeters(k_StepSize);
            PmoveTrace trace = pm.world.Trace(startOrigin, pm.mins, pm.maxs, startOrigin + Vector3.down * stepSize, ps.clientNum, pm.tracemask);
            // Still rising and not over walkable ground: no step.
            if (ps.velocity.y > 0f && (trace.fraction == 1f || trace.planeNormal.y < k_MinWalkNormal))
            {
                return;
            }

            Vector3 downOrigin = ps.origin;
            Vector3 downVelocity = ps.velocity;
            trace = pm.world.Trace(startOrigin, pm.mins, pm.maxs, startOrigin + Vector3.up * stepSize, ps.clientNum, pm.tracemask);
            if (trace.allsolid)
            {
                return;
            }

            float raised = trace.endpos.y - startOrigin.y;
            ps.origin = trace.endpos;
            ps.velocity = startVelocity;
            SlideMove(pm, extras, gravity);
            trace = pm.world.Trace(ps.origin, pm.mins, pm.maxs, ps.origin + Vector3.down * raised, ps.clientNum, pm.tracemask);
            if (!trace.allsolid)
            {
                ps.origin = trace.endpos;
            }

            if (trace.fraction < 1f)
            {
                ps.velocity = ClipVelocity(ps.velocity, trace.planeNormal, k_OverClip);
            }

            bool steep = trace.fraction < 1f && trace.planeNormal.y < k_MinWalkNormal;
            if (steep || FlatDistance(ps.origin, startOrigin) <= FlatDistance(downOrigin, startOrigin) + Jk2Units.ToMeters(0.1f))
            {
                ps.origin = downOrigin;
                ps.velocity = downVelocity;
            }
        }

        static float FlatDistance(Vector3 a, Vector3 b)
        {
            Vector3 delta = a - b;
            delta.y = 0f;
            return delta.magnitude;
        }

        /// <summary>
        /// Probes a quarter unit below the box: ground under a walkable normal makes the player
        /// walk there; landing raises the fall event.
        /// </summary>
        static void GroundTrace(PmoveContext pm, PmoveExtras extras)
        {
            PlayerState ps = pm.ps;
            Vector3 probe = Vector3.down * Jk2Units.ToMeters(k_GroundProbe);
            PmoveTrace trace = pm.world.Trace(ps.origin, pm.mins, pm.maxs, ps.origin + probe, ps.clientNum, pm.tracemask);
            if (trace.allsolid && !CorrectAllSolid(pm, ref trace))
            {
                SetAirborne(pm);
                return;
            }

            pm.groundTrace = trace;
            if (trace.fraction == 1f)
            {
                GroundTraceMissed(pm);
                return;
            }

            // Moving up and away from the plane: a jump or a push has left the ground.
            if (ps.velocity.y > 0f && Vector3.Dot(ps.velocity, trace.planeNormal) > Jk2Units.ToMeters(k_KickOffSpeed))
            {
                SetAirborne(pm);
                return;
            }

            if (trace.planeNormal.y < k_MinWalkNormal)
            {
                SetAirborne(pm);
                pm.groundPlane = true;
                return;
            }

            pm.groundPlane = true;
            pm.walking = true;
            if (ps.groundEntityNum == Jk2Constants.ENTITYNUM_NONE)
            {
                CrashLand(pm);
            }

            ps.groundEntityNum = trace.entityNum;
            ps.lastOnGround = pm.cmd.serverTime;
            AddTouchEnt(extras, trace.entityNum);
        }

        /// <summary>
        /// The box is stuck: the nearest free spot one unit away in any direction takes it.
        /// </summary>
        static bool CorrectAllSolid(PmoveContext pm, ref PmoveTrace trace)
        {
            PlayerState ps = pm.ps;
            float unit = Jk2Units.ToMeters(1f);
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    for (int k = -1; k <= 1; k++)
                    {
                        Vector3 point = ps.origin + new Vector3(i, j, k) * unit;
                        if (pm.world.Trace(point, pm.mins, pm.maxs, point, ps.clientNum, pm.tracemask).allsolid)
                        {
                            continue;
                        }

                        ps.origin = point;
                        trace = pm.world.Trace(point, pm.mins, pm.maxs, point + Vector3.down * Jk2Units.ToMeters(k_GroundProbe), ps.clientNum, pm.tracemask);
                        return true;
                    }
                }
            }

            return false;
        }

        static void GroundTraceMissed(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            // Leaving the ground over a deep drop shows the in-air animation.
            if (ps.groundEntityNum != Jk2Constants.ENTITYNUM_NONE
                && !PlayerAnimation.JumpingAnim(ps.legsAnim) && !PlayerAnimation.FlippingAnim(ps.legsAnim & ~Jk2Constants.ANIM_TOGGLEBIT))
            {
                Vector3 deep = ps.origin + Vector3.down * Jk2Units.ToMeters(k_InAirProbe);
                if (pm.world.Trace(ps.origin, pm.mins, pm.maxs, deep, ps.clientNum, pm.tracemask).fraction == 1f)
                {
                    PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_LEGS, (int)Jk2Anim.BOTH_JUMP1, SetAnim.SETANIM_FLAG_OVERRIDE, k_AnimBlendTime);
                    ps.inAirAnim = true;
                }
            }

            SetAirborne(pm);
        }

        static void SetAirborne(PmoveContext pm)
        {
            pm.ps.groundEntityNum = Jk2Constants.ENTITYNUM_NONE;
            pm.groundPlane = false;
            pm.walking = false;
        }

        /// <summary>
        /// Landing: the land animation after a jump or fall, and EV_FALL with the impact delta
        /// (softened in water, none under water) for the fall sound and damage.
        /// </summary>
        static void CrashLand(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            ps.fd.forceJumpAddTime = 0;
            int legs = ps.legsAnim & ~Jk2Constants.ANIM_TOGGLEBIT;
            bool flipped = PlayerAnimation.FlippingAnim(legs);
            if ((ps.pm_flags & PmFlags.PMF_DUCKED) == 0 && (ps.inAirAnim || flipped || PlayerAnimation.JumpingAnim(legs)))
            {
                Jk2Anim land = flipped ? Jk2Anim.BOTH_FORCELAND1 : pm.cmd.forwardmove < 0 ? Jk2Anim.BOTH_LANDBACK1 : Jk2Anim.BOTH_LAND1;
                PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_LEGS, (int)land, SetAnim.SETANIM_FLAG_OVERRIDE | SetAnim.SETANIM_FLAG_HOLD, k_AnimBlendTime);
            }

            ps.inAirAnim = false;
            float fallSpeed = -Jk2Units.ToQuakeUnits(pm.previous_velocity.y);
            if (fallSpeed <= 0f || pm.waterlevel == 3)
            {
                return;
            }

            float delta = fallSpeed * fallSpeed * k_FallDeltaScale;
            if (pm.waterlevel == 2)
            {
                delta *= 0.25f;
            }
            else if (pm.waterlevel == 1)
            {
                delta *= 0.5f;
            }

            if (delta >= k_MinFallDelta)
            {
                pm.AddEvent(EntityEvent.EV_FALL, (int)delta);
            }
        }

        /// <summary>
        /// Entities hit during the move, for the server's touch callbacks; the world and none are
        /// left out, and the list stops at k_MaxTouch.
        /// </summary>
        static void AddTouchEnt(PmoveExtras extras, int entityNum)
        {
            if (entityNum == Jk2Constants.ENTITYNUM_WORLD || entityNum == Jk2Constants.ENTITYNUM_NONE
                || extras.numtouch >= PmoveExtras.k_MaxTouch)
            {
                return;
            }

            extras.touchents[extras.numtouch++] = entityNum;
        }

        /// <summary>
        /// Water level 1 at the feet, 2 at the waist, 3 at the eyes.
        /// </summary>
        static void SetWaterLevel(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            pm.waterlevel = 0;
            pm.watertype = 0;
            Vector3 point = ps.origin;
            float feet = ps.origin.y + pm.mins.y + Jk2Units.ToMeters(1f);
            float eyes = ps.origin.y + Jk2Units.ToMeters(ps.viewheight);
            point.y = feet;
            int contents = pm.world.PointContents(point, ps.clientNum);
            if ((contents & ContentFlags.MASK_WATER) == 0)
            {
                return;
            }

            pm.watertype = contents;
            pm.waterlevel = 1;
            point.y = (feet + eyes) * 0.5f;
            if ((pm.world.PointContents(point, ps.clientNum) & ContentFlags.MASK_WATER) == 0)
            {
                return;
            }

            pm.waterlevel = 2;
            point.y = eyes;
            if ((pm.world.PointContents(point, ps.clientNum) & ContentFlags.MASK_WATER) != 0)
            {
                pm.waterlevel = 3;
            }
        }

        static void WaterEvents(PmoveContext pm)
        {
            if (pm.previous_waterlevel == 0 && pm.waterlevel != 0)
            {
                pm.AddEvent(EntityEvent.EV_WATER_TOUCH);
            }
            else if (pm.previous_waterlevel != 0 && pm.waterlevel == 0)
            {
                pm.AddEvent(EntityEvent.EV_WATER_LEAVE);
            }

            if (pm.previous_waterlevel != 3 && pm.waterlevel == 3)
            {
                pm.AddEvent(EntityEvent.EV_WATER_UNDER);
            }
            else if (pm.previous_waterlevel == 3 && pm.waterlevel != 3)
            {
                pm.AddEvent(EntityEvent.EV_WATER_CLEAR);
            }
        }

        /// <summary>
        /// bobCycle runs with the steps; each half turn is a step. Dry steps are played by the
        /// client from the legs animation, so only water steps become events here.
        /// </summary>
        static void Footsteps(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            pm.xyspeed = Jk2Units.ToQuakeUnits(new Vector2(ps.velocity.x, ps.velocity.z).magnitude);
            float bobmove;
            if (ps.groundEntityNum == Jk2Constants.ENTITYNUM_NONE)
            {
                if (pm.waterlevel <= 1)
                {
                    return;
                }

                bobmove = 0.5f;
            }
            else if (pm.xyspeed < k_MinBobSpeed)
            {
                ps.bobCycle = 0;
                return;
            }
            else if ((ps.pm_flags & PmFlags.PMF_DUCKED) != 0)
            {
                bobmove = 0.5f;
            }
            else
            {
                bobmove = pm.cmd.HasButton(CommandButtons.BUTTON_WALKING) ? 0.3f : 0.4f;
            }

            int old = ps.bobCycle;
            ps.bobCycle = (int)(old + bobmove * pm.msec) & 255;
            if (((old ^ ps.bobCycle) & 128) == 0 || pm.noFootsteps || pm.waterlevel == 0)
            {
                return;
            }

            pm.AddEvent(ps.groundEntityNum == Jk2Constants.ENTITYNUM_NONE || pm.waterlevel == 3 ? EntityEvent.EV_SWIM
                : pm.waterlevel == 2 ? EntityEvent.EV_FOOTWADE : EntityEvent.EV_FOOTSPLASH);
        }

        #endregion

        #region Animation

        /// <summary>
        /// movementDir from the move keys: 0 forward, then clockwise seen from above (2 right, 4
        /// back, 6 left), matching the positive-is-right yaw of the angle tables that read it.
        /// Without input the last direction stays.
        /// </summary>
        static void SetMovementDir(PmoveContext pm)
        {
            int forward = pm.cmd.forwardmove;
            int right = pm.cmd.rightmove;
            if (forward == 0 && right == 0)
            {
                return;
            }

            pm.ps.movementDir = forward > 0 ? (right > 0 ? 1 : right < 0 ? 7 : 0)
                : forward < 0 ? (right > 0 ? 3 : right < 0 ? 5 : 4)
                : right > 0 ? 2 : 6;
        }

        /// <summary>
        /// Ground legs: standing (the saber stance with a drawn saber), running forward or to the
        /// side, walking or running back. Running timers (landing, saber moves) keep their
        /// animation.
        /// </summary>
        static void LegsAnimation(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            if (!pm.walking)
            {
                return;
            }

            int forward = pm.cmd.forwardmove;
            int right = pm.cmd.rightmove;
            Jk2Anim anim;
            if (forward == 0 && right == 0)
            {
                anim = ps.weapon == (int)Jk2Weapon.WP_SABER && !ps.saberHolstered
                    ? (Jk2Anim)GetSaberStance(pm)
                    : Jk2Anim.BOTH_STAND1;
            }
            else if (forward < 0)
            {
                anim = pm.cmd.HasButton(CommandButtons.BUTTON_WALKING) ? Jk2Anim.BOTH_WALKBACK1 : Jk2Anim.BOTH_WALKBACK2;
            }
            else if (forward == 0)
            {
                anim = right > 0 ? Jk2Anim.BOTH_RUN2RIGHT : Jk2Anim.BOTH_RUN2LEFT;
            }
            else
            {
                anim = Jk2Anim.BOTH_RUN2;
            }

            PlayerAnimation.ContinueLegsAnim(pm, (int)anim);
        }

        /// <summary>
        /// The torso stance of a drawn saber for the saber style: fast, medium or strong.
        /// </summary>
        public static int GetSaberStance(PmoveContext pm)
        {
            switch (pm.ps.fd.saberAnimLevel)
            {
                case Jk2Constants.FORCE_LEVEL_1: return (int)Jk2Anim.BOTH_SABERFAST_STANCE;
                case Jk2Constants.FORCE_LEVEL_3: return (int)Jk2Anim.BOTH_SABERSLOW_STANCE;
                default: return (int)Jk2Anim.BOTH_STAND2;
            }
        }

        /// <summary>
        /// The pose of a weapon at the ready, for torso and legs alike: the saber stand with the
        /// saber, the plain stand otherwise.
        /// </summary>
        public static int WeaponReadyAnim(int weapon)
        {
            return weapon == (int)Jk2Weapon.WP_SABER ? (int)Jk2Anim.BOTH_STAND2 : (int)Jk2Anim.BOTH_STAND1;
        }

        #endregion

        #region Weapons

        /// <summary>
        /// Holdables and taunts, then the weapon: the saber through its own rules, every other
        /// weapon through drop, raise, charge and fire with the times and ammo of the weapon
        /// table.
        /// </summary>
        static void Weapon(PmoveContext pm, WeaponDataTable weapons)
        {
            PlayerState ps = pm.ps;
            if ((ps.pm_flags & PmFlags.PMF_NOWEAPON) != 0)
            {
                return;
            }

            UseHoldable(pm, weapons);
            if (pm.cmd.HasButton(CommandButtons.BUTTON_GESTURE) && ps.forceHandExtend == (int)HandExtend.HANDEXTEND_NONE
                && ps.weaponTime <= 0)
            {
                ps.forceHandExtend = (int)HandExtend.HANDEXTEND_TAUNT;
                ps.forceHandExtendTime = pm.cmd.serverTime + k_TauntTime;
                pm.AddEvent(EntityEvent.EV_TAUNT);
            }

            if (ps.weapon == (int)Jk2Weapon.WP_SABER)
            {
                SaberMoveLogic.WeaponLightsaber(pm);
                return;
            }

            if (ps.weaponTime > 0)
            {
                ps.weaponTime -= pm.msec;
            }

            if ((ps.weaponTime <= 0 || ps.weaponstate != (int)WeaponState.WEAPON_FIRING) && ps.weapon != pm.cmd.weapon)
            {
                BeginWeaponChange(pm, pm.cmd.weapon);
            }

            if (ps.weaponTime > 0)
            {
                return;
            }

            if (ps.weaponstate == (int)WeaponState.WEAPON_DROPPING)
            {
                FinishWeaponChange(pm);
                return;
            }

            if (ps.weaponstate == (int)WeaponState.WEAPON_RAISING)
            {
                ps.weaponstate = (int)WeaponState.WEAPON_READY;
                PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_TORSO, WeaponReadyAnim(ps.weapon), SetAnim.SETANIM_FLAG_OVERRIDE, k_AnimBlendTime);
                return;
            }

            if (ps.torsoTimer <= 0)
            {
                PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_TORSO, WeaponReadyAnim(ps.weapon), SetAnim.SETANIM_FLAG_NORMAL, k_AnimBlendTime);
            }

            if (ps.weapon == (int)Jk2Weapon.WP_NONE)
            {
                return;
            }

            bool respawned = (ps.pm_flags & PmFlags.PMF_RESPAWNED) != 0;
            bool attack = pm.cmd.HasButton(CommandButtons.BUTTON_ATTACK) && !respawned;
            bool alt = pm.cmd.HasButton(CommandButtons.BUTTON_ALT_ATTACK) && !respawned;
            if (ps.weapon == (int)Jk2Weapon.WP_DISRUPTOR)
            {
                // The disruptor's alt button zooms; zoomed, the main button fires the alt shot.
                UpdateDisruptorZoom(pm, alt);
                alt = attack && ps.zoomMode == k_ZoomModeDisruptor;
                attack = attack && !alt;
            }

            WeaponData data = weapons[ps.weapon];
            if (ps.weaponstate == (int)WeaponState.WEAPON_CHARGING || ps.weaponstate == (int)WeaponState.WEAPON_CHARGING_ALT)
            {
                bool chargingAlt = ps.weaponstate == (int)WeaponState.WEAPON_CHARGING_ALT;
                if (chargingAlt ? alt : attack)
                {
                    ChargeAmmo(pm, data, chargingAlt);
                }
                else
                {
                    FireWeapon(pm, data, chargingAlt);
                }

                return;
            }

            if (!attack && !alt)
            {
                ps.weaponstate = (int)WeaponState.WEAPON_READY;
                return;
            }

            bool altFire = !attack;
            if (!HasAmmo(ps, data, altFire))
            {
                pm.AddEvent(EntityEvent.EV_NOAMMO, ps.weapon + Jk2Constants.MAX_WEAPONS);
                ps.weaponTime += k_NoAmmoTime;
                return;
            }

            // A charging fire mode (or the thermal, whose throw strength is its hold time) charges
            // while held and fires on release.
            if ((altFire ? data.altChargeSubTime : data.chargeSubTime) > 0 || ps.weapon == (int)Jk2Weapon.WP_THERMAL)
            {
                ps.weaponstate = (int)(altFire ? WeaponState.WEAPON_CHARGING_ALT : WeaponState.WEAPON_CHARGING);
                ps.weaponChargeTime = pm.cmd.serverTime;
                ps.weaponChargeSubtractTime = pm.cmd.serverTime + (altFire ? data.altChargeSubTime : data.chargeSubTime);
                pm.AddEvent(altFire ? EntityEvent.EV_WEAPON_CHARGE_ALT : EntityEvent.EV_WEAPON_CHARGE);
                return;
            }

            FireWeapon(pm, data, altFire);
        }

        static bool HasAmmo(PlayerState ps, WeaponData data, bool altFire)
        {
            return ps.ammo[data.ammoIndex] >= (altFire ? data.altEnergyPerShot : data.energyPerShot);
        }

        /// <summary>
        /// Every chargeSubTime of holding takes chargeSub ammo, up to maxCharge times, always
        /// leaving the shot's own cost.
        /// </summary>
        static void ChargeAmmo(PmoveContext pm, WeaponData data, bool altFire)
        {
            PlayerState ps = pm.ps;
            int subTime = altFire ? data.altChargeSubTime : data.chargeSubTime;
            int maxCharge = altFire ? data.altMaxCharge : data.maxCharge;
            int sub = altFire ? data.altChargeSub : data.chargeSub;
            int cost = altFire ? data.altEnergyPerShot : data.energyPerShot;
            if (subTime <= 0 || pm.cmd.serverTime < ps.weaponChargeSubtractTime
                || ps.weaponChargeSubtractTime - ps.weaponChargeTime > subTime * maxCharge)
            {
                return;
            }

            if (ps.ammo[data.ammoIndex] - sub >= cost)
            {
                ps.ammo[data.ammoIndex] -= sub;
            }

            ps.weaponChargeSubtractTime += subTime;
        }

        static void FireWeapon(PmoveContext pm, WeaponData data, bool altFire)
        {
            PlayerState ps = pm.ps;
            if (!HasAmmo(ps, data, altFire))
            {
                ps.weaponstate = (int)WeaponState.WEAPON_READY;
                pm.AddEvent(EntityEvent.EV_NOAMMO, ps.weapon + Jk2Constants.MAX_WEAPONS);
                ps.weaponTime += k_NoAmmoTime;
                return;
            }

            ps.ammo[data.ammoIndex] -= altFire ? data.altEnergyPerShot : data.energyPerShot;
            ps.weaponstate = (int)WeaponState.WEAPON_FIRING;
            pm.AddEvent(altFire ? EntityEvent.EV_ALT_FIRE : EntityEvent.EV_FIRE_WEAPON);
            ps.weaponTime += altFire ? data.altFireTime : data.fireTime;
        }

        /// <summary>
        /// Holding alt zooms in, releasing locks the zoom, the next press zooms out. zoomLocked
        /// outside the zoom waits for the button's release.
        /// </summary>
        static void UpdateDisruptorZoom(PmoveContext pm, bool alt)
        {
            PlayerState ps = pm.ps;
            if (ps.zoomMode == 0)
            {
                if (!alt)
                {
                    ps.zoomLocked = false;
                }
                else if (!ps.zoomLocked)
                {
                    ps.zoomMode = k_ZoomModeDisruptor;
                    ps.zoomTime = pm.cmd.serverTime;
                }
            }
            else if (ps.zoomMode == k_ZoomModeDisruptor)
            {
                if (!alt)
                {
                    ps.zoomLocked = true;
                }
                else if (ps.zoomLocked)
                {
                    ps.zoomMode = 0;
                    ps.zoomTime = pm.cmd.serverTime;
                }
            }
        }

        /// <summary>
        /// Starts dropping the current weapon for another the player carries; the drop then runs
        /// out on weaponTime before FinishWeaponChange.
        /// </summary>
        public static void BeginWeaponChange(PmoveContext pm, int weapon)
        {
            PlayerState ps = pm.ps;
            if (weapon <= (int)Jk2Weapon.WP_NONE || weapon >= (int)Jk2Weapon.WP_NUM_WEAPONS
                || (ps.stats[(int)StatIndex.STAT_WEAPONS] & (1 << weapon)) == 0
                || ps.weaponstate == (int)WeaponState.WEAPON_DROPPING)
            {
                return;
            }

            pm.AddEvent(EntityEvent.EV_CHANGE_WEAPON);
            ps.weaponstate = (int)WeaponState.WEAPON_DROPPING;
            ps.weaponTime += k_WeaponDropTime;
            if (ps.zoomMode == k_ZoomModeDisruptor)
            {
                ps.zoomMode = 0;
                ps.zoomTime = pm.cmd.serverTime;
            }

            PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_TORSO, (int)Jk2Anim.TORSO_DROPWEAP1,
                SetAnim.SETANIM_FLAG_OVERRIDE | SetAnim.SETANIM_FLAG_HOLD, k_AnimBlendTime);
        }

        /// <summary>
        /// The drop is done: the commanded weapon (the current one if it is not carried) is raised.
        /// </summary>
        public static void FinishWeaponChange(PmoveContext pm)
        {
            PlayerState ps = pm.ps;
            int weapon = pm.cmd.weapon;
            if (weapon <= (int)Jk2Weapon.WP_NONE || weapon >= (int)Jk2Weapon.WP_NUM_WEAPONS
                || (ps.stats[(int)StatIndex.STAT_WEAPONS] & (1 << weapon)) == 0)
            {
                weapon = ps.weapon;
            }

            ps.weapon = weapon;
            ps.weaponstate = (int)WeaponState.WEAPON_RAISING;
            ps.weaponTime += k_WeaponRaiseTime;
            PlayerAnimation.SetAnim(pm, SetAnim.SETANIM_TORSO, WeaponReadyAnim(weapon), SetAnim.SETANIM_FLAG_OVERRIDE, k_AnimBlendTime);
        }

        /// <summary>
        /// A fresh press of the holdable button uses the selected item the player carries; every
        /// item but the binoculars is spent.
        /// </summary>
        static void UseHoldable(PmoveContext pm, WeaponDataTable weapons)
        {
            PlayerState ps = pm.ps;
            if (!pm.cmd.HasButton(CommandButtons.BUTTON_USE_HOLDABLE))
            {
                ps.pm_flags &= ~PmFlags.PMF_USE_ITEM_HELD;
                return;
            }

            if ((ps.pm_flags & PmFlags.PMF_USE_ITEM_HELD) != 0)
            {
                return;
            }

            ps.pm_flags |= PmFlags.PMF_USE_ITEM_HELD;
            int tag = weapons.GetHoldableTag(ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEM]);
            int bit = 1 << tag;
            if (tag == (int)Holdable.HI_NONE || (ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEMS] & bit) == 0 || !HoldableUsable(ps, (Holdable)tag))
            {
                return;
            }

            pm.AddEvent(EntityEvent.EV_USE_ITEM0 + tag);
            if (tag != (int)Holdable.HI_BINOCULARS)
            {
                ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEMS] &= ~bit;
                ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEM] = 0;
            }
        }

        /// <summary>
        /// The server's usability rules that the player state alone answers: a medpac only below
        /// full health, one seeker and one sentry at a time; the datapad has no use.
        /// </summary>
        static bool HoldableUsable(PlayerState ps, Holdable holdable)
        {
            switch (holdable)
            {
                case Holdable.HI_MEDPAC:
                    int health = ps.stats[(int)StatIndex.STAT_HEALTH];
                    return health > 0 && health < ps.stats[(int)StatIndex.STAT_MAX_HEALTH];
                case Holdable.HI_SEEKER:
                    return (ps.eFlags & EntityFlags.EF_SEEKERDRONE) == 0;
                case Holdable.HI_SENTRY_GUN:
                    return !ps.fd.sentryDeployed;
                case Holdable.HI_DATAPAD:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Steps the selected holdable (stats[STAT_HOLDABLE_ITEM], an item index) to the next or
        /// previous carried holdable tag, wrapping around; nothing changes without one.
        /// </summary>
        public static void CycleInven(WeaponDataTable weapons, PlayerState ps, int direction)
        {
            int carried = ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEMS];
            int tag = weapons.GetHoldableTag(ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEM]);
            int last = (int)Holdable.HI_NUM_HOLDABLE - 1;
            for (int count = 0; count < last; count++)
            {
                tag += direction < 0 ? -1 : 1;
                if (tag > last)
                {
                    tag = 1;
                }
                else if (tag < 1)
                {
                    tag = last;
                }

                if ((carried & (1 << tag)) != 0)
                {
                    ps.stats[(int)StatIndex.STAT_HOLDABLE_ITEM] = weapons.GetItemIndexByTag(tag);
                    return;
                }
            }
        }

        #endregion

        #region Force

        /// <summary>
        /// A ysalamiri blocks the force: picked up as a powerup, or in capture the ysalamiri as the
        /// carried flag.
        /// </summary>
        public static bool HasYsalamiri(Jk2Gametype gametype, PlayerState ps)
        {
            if (ps.powerups[(int)Powerup.PW_YSALAMIRI] != 0)
            {
                return true;
            }

            return gametype == Jk2Gametype.GT_CTY
                && (ps.powerups[(int)Powerup.PW_REDFLAG] != 0 || ps.powerups[(int)Powerup.PW_BLUEFLAG] != 0);
        }

        /// <summary>
        /// Whether the player may use a force power at this time: alive, not locked in a saber
        /// lock, not knocked down, not on a mounted gun; in holocron games only with the power's
        /// holocron, in Jedi Master only as the Jedi Master. Costs are the caller's check.
        /// </summary>
        public static bool CanUseFPNow(Jk2Gametype gametype, PlayerState ps, int time, ForcePower power)
        {
            if (ps.stats[(int)StatIndex.STAT_HEALTH] <= 0 || ps.saberLockTime > time || ps.usingATST || ps.emplacedIndex != 0
                || (ps.forceHandExtend == (int)HandExtend.HANDEXTEND_KNOCKDOWN && ps.forceHandExtendTime > time))
            {
                return false;
            }

            switch (gametype)
            {
                case Jk2Gametype.GT_HOLOCRON:
                    return ps.holocronsCarried[(int)power] != 0f;
                case Jk2Gametype.GT_JEDIMASTER:
                    return ps.isJediMaster;
                default:
                    return true;
            }
        }

        #endregion
    }
}
