/*
 * Runs server-side movers, free-falling objects, deployable sentry turrets and timed shields, all
 * driven by trajectories and think callbacks. MoverTeam asks MoverPush to move each part of a team
 * chain and shove the entities it overlaps or carries. If any part is blocked, the whole team is
 * rewound, and when a stopping trajectory ends, Reached is called. Binary movers switch between
 * pos1 and pos2 through SetMoverState and MatchTeam, while UseBinaryMover and ReachedBinaryMover
 * start, reverse and schedule trips. RunObject steps gravity trajectories against a trace and
 * passes impacts to the bounce and stop helpers. A sentry spawned by ItemUseSentry runs PasThink
 * every 100 ms to find, track and shoot enemies until its shots or lifetime run out, while shields
 * drain health each second until removed.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public sealed partial class ServerWorldEntities : IGametypeWorldEntities, IServerWorldEntities
    {
        // ── Mover mechanics ───────────────────────────────────────

        private bool MoverPush(
            WorldEntity pusher,
            Vector3 move,
            Vector3 amove,
            out ICombatEntity obstacle)
        {
            // Moves one mover by move and amove, then pushes every pushable entity that stands on
            // it or now overlaps it. Returns false with the blocker in obstacle only when a push
            // fails and the mover neither crushes nor follows a sine trajectory, after restoring
            // the saved positions of pushed clients.
            obstacle = null;
            Vector3 pusherMins, pusherMaxs;
            // A rotated or rotating mover has unreliable axis-aligned bounds, so a cube of its
            // bounding radius around the new origin is used instead; radius r gives origin+move
            // minus and plus (r,r,r).
            bool trial = pusher.currentAngles != Vector3.zero || amove != Vector3.zero;
            if (trial)
            {
                float radius = WorldMath.RadiusFromBounds(pusher.mins, pusher.maxs);
                Vector3 rvec = new Vector3(radius, radius, radius);
                pusherMins = pusher.currentOrigin + move - rvec;
                pusherMaxs = pusher.currentOrigin + move + rvec;
            }
            else
            {
                // Unrotated movers simply shift their linked absolute bounds by move.
                pusherMins = pusher.absmin + move;
                pusherMaxs = pusher.absmax + move;
            }

            // The pusher is moved and relinked before the scan so the position and push tests
            // below see it at its destination.
            pusher.currentOrigin += move;
            pusher.currentAngles += amove;
            LinkEntity(pusher);

            IReadOnlyList<ICombatEntity> entities = m_World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ICombatEntity check = entities[i];
                if (!IsPushable(check))
                    continue;

                // Entities riding on this mover are always pushed. Others are pushed only when
                // their bounds overlap the swept box and TestClientPosition returns true.
                if (check.ps.groundEntityNum != pusher.number)
                {
                    GetClientAbsBounds(check, out Vector3 cmins, out Vector3 cmaxs);
                    // The comparisons use >= and <=, so boxes that only share a face do not count
                    // as overlapping.
                    if (cmins.x >= pusherMaxs.x || cmins.y >= pusherMaxs.y || cmins.z >= pusherMaxs.z)
                        continue;
                    if (cmaxs.x <= pusherMins.x || cmaxs.y <= pusherMins.y || cmaxs.z <= pusherMins.z)
                        continue;
                    if (!TestClientPosition(check))
                        continue;
                }

                if (!TryPushingEntity(check, pusher, move, amove))
                {
                    // Movers with nonzero damage and spawnflag bit 32 crush with their own damage
                    // value, and the loop keeps going with the mover left at its new position.
                    if (pusher.damage != 0 && (pusher.spawnflags & 32) != 0)
                    {
                        DamageClient(
                            check,
                            (EntityRef)pusher,
                            pusher.damage,
                            0,
                            MeansOfDeath.MOD_CRUSH);
                    }
                    else if (pusher.pos.trType == TrajectoryType.TR_SINE ||
                             pusher.apos.trType == TrajectoryType.TR_SINE)
                    {
                        // Sine-trajectory movers also never stop; they deal the fixed
                        // k_CrushDamage and carry on.
                        DamageClient(
                            check,
                            (EntityRef)pusher,
                            k_CrushDamage,
                            0,
                            MeansOfDeath.MOD_CRUSH);
                    }
                    else
                    {
                        // Blocked: restore saved positions of all pushed clients
                        for (int p = m_Pushed.Count - 1; p >= 0; p--)
                        {
                            // Walking m_Pushed newest first means an entity recorded more than
                            // once ends at its earliest saved origin; only origin and yaw delta
                            // are restored.
                            PushedClient pushed = m_Pushed[p];
                            pushed.ent.ps.origin = pushed.origin;
                            pushed.ent.ps.delta_angles[1] = pushed.deltayaw;
                            m_Host.LinkEntity(pushed.ent);
                        }
                        // The pusher itself is not moved back here; MoverTeam rewinds every part
                        // of the team.
                        obstacle = check;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Moves each part of ent's team chain to where its trajectories put it at Time, stopping
        /// at the first blocked part. m_Pushed is cleared once per team, so a block in a later part
        /// also restores clients pushed by earlier parts.
        /// </summary>
        private void MoverTeam(WorldEntity ent)
        {
            m_Pushed.Clear();
            WorldEntity part = ent;
            ICombatEntity obstacle = null;

            while (part != null)
            {
                // The deltas run from the current placement to the trajectory value now; an origin
                // at 10 with a trajectory value of 12 gives a move of 2.
                Vector3 move = part.pos.EvaluateTrajectory(Time) - part.currentOrigin;
                Vector3 amove = part.apos.EvaluateTrajectory(Time) - part.currentAngles;
                if (MoverPush(part, move, amove, out obstacle))
                    part = part.teamchain;
                else
                    break;
            }

            // part is non-null only when the loop broke on a blocked part.
            if (part != null)
            {
                // Failed — rewind queue times and set everything to new position
                int discard = m_FrameTime - m_PreviousTime;
                part = ent;
                while (part != null)
                {
                    part.pos.trTime += discard;
                    part.apos.trTime += discard;
                    part.currentOrigin = part.pos.EvaluateTrajectory(Time);
                    part.currentAngles = part.apos.EvaluateTrajectory(Time);
                    // Every part is reset this way, including parts that had already moved.
                    LinkEntity(part);
                    part = part.teamchain;
                }

                // Only door-type movers get the blocked callback, and only when a blocker was
                // recorded.
                if (ent.blocked == EntityBlocked.Blocked_Door && obstacle != null)
                    BlockedDoor(ent, obstacle);

                return;
            }

            // Trajectory finished — fire reached logic for LINEAR_STOP movers
            part = ent;
            while (part != null)
            {
                // Reached fires for each TR_LINEAR_STOP part whose trip has ended; trTime 1000
                // with trDuration 500 fires from Time 1500 on.
                if (part.pos.trType == TrajectoryType.TR_LINEAR_STOP &&
                    Time >= part.pos.trTime + part.pos.trDuration)
                {
                    Reached(part);
                }
                part = part.teamchain;
            }
        }

        private void RunMover(WorldEntity ent)
        {
            // Team slaves are moved by their leader's MoverTeam call, so they return before both
            // moving and thinking.
            if (ent.IsTeamSlave)
                return;

            // Stationary movers skip the push step, but their think still runs below.
            if (ent.pos.trType != TrajectoryType.TR_STATIONARY ||
                ent.apos.trType != TrajectoryType.TR_STATIONARY)
            {
                MoverTeam(ent);
            }

            RunThink(ent);
        }

        private void Reached(WorldEntity ent)
        {
            // Any reached kind other than the two handled here does nothing.
            switch (ent.reached)
            {
                case EntityReached.Reached_BinaryMover:
                    ReachedBinaryMover(ent);
                    break;
                case EntityReached.Reached_Train:
                    ReachedTrain(ent);
                    break;
            }
        }

        private void SetMoverState(WorldEntity ent, MoverState moverState, int time)
        {
            ent.moverState = moverState;
            ent.pos.trTime = time;
            // d scales the pos1-to-pos2 difference into a per-second velocity that covers it in
            // trDuration ms. InitMover keeps trDuration at least 1.
            float d = k_MillisecondsPerSecond / ent.pos.trDuration;

            switch (moverState)
            {
                case MoverState.MOVER_POS1:
                    ent.pos.trBase = ent.pos1;
                    ent.pos.trType = TrajectoryType.TR_STATIONARY;
                    break;
                case MoverState.MOVER_POS2:
                    ent.pos.trBase = ent.pos2;
                    ent.pos.trType = TrajectoryType.TR_STATIONARY;
                    break;
                case MoverState.MOVER_1TO2:
                    ent.pos.trBase = ent.pos1;
                    ent.pos.trDelta = (ent.pos2 - ent.pos1) * d;
                    ent.pos.trType = TrajectoryType.TR_LINEAR_STOP;
                    break;
                case MoverState.MOVER_2TO1:
                    ent.pos.trBase = ent.pos2;
                    ent.pos.trDelta = (ent.pos1 - ent.pos2) * d;
                    ent.pos.trType = TrajectoryType.TR_LINEAR_STOP;
                    break;
            }

            // currentOrigin is recomputed from the new trajectory and relinked, so collision sees
            // the state change at once.
            ent.currentOrigin = ent.pos.EvaluateTrajectory(Time);
            LinkEntity(ent);
        }

        private void MatchTeam(WorldEntity teamLeader, MoverState moverState, int time)
        {
            // The leader and every part along teamchain get the same state and start time, so the
            // team moves in lockstep.
            WorldEntity slave = teamLeader;
            while (slave != null)
            {
                SetMoverState(slave, moverState, time);
                slave = slave.teamchain;
            }
        }

        private void ReturnToPos1(WorldEntity ent)
        {
            // Think callback scheduled by ReachedBinaryMover; it sends the whole team back from
            // pos2 with the loop and start sounds.
            MatchTeam(ent, MoverState.MOVER_2TO1, Time);
            SetLoopSound(ent, ent.soundLoop);
            Sound(ent, ent.sound2to1);
        }

        private void ReachedBinaryMover(WorldEntity ent)
        {
            // The loop sound is set first and then cleared in both arrival branches; only an
            // unexpected state leaves it playing.
            SetLoopSound(ent, ent.soundLoop);

            // Arriving at pos2 settles there and schedules ReturnToPos1 after wait, or after delay
            // when delay is nonzero. It then fires targets with the activator, falling back to the
            // mover itself.
            if (ent.moverState == MoverState.MOVER_1TO2)
            {
                SetMoverState(ent, MoverState.MOVER_POS2, Time);
                Sound(ent, ent.soundPos2);
                SetLoopSound(ent, null);

                ent.think = EntityThink.ReturnToPos1;
                // wait is a float and is truncated to whole milliseconds.
                ent.nextthink = Time + (int)ent.wait;

                if (ent.delay != 0)
                    ent.nextthink = Time + ent.delay;

                if (ent.activator.IsNone)
                    ent.activator = (EntityRef)ent;

                UseTargets(ent, ent.activator);
            }
            else if (ent.moverState == MoverState.MOVER_2TO1)
            {
                SetMoverState(ent, MoverState.MOVER_POS1, Time);
                Sound(ent, ent.soundPos1);
                SetLoopSound(ent, null);

                // Arriving back at pos1 only records last_move_time, and only when a delay is set.
                if (ent.delay != 0)
                    ent.last_move_time = Time + ent.delay;
            }
            else
            {
                Printf("Reached_BinaryMover: bad moverState");
            }
        }

        private void UseBinaryMover(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            // Uses go to the team master, so state changes always start at the leader and spread
            // through MatchTeam.
            if (ent.IsTeamSlave)
            {
                UseBinaryMover(ent.teammaster, other, activator);
                return;
            }

            ent.activator = activator;

            if (ent.moverState == MoverState.MOVER_POS1)
            {
                // A resting team starts toward pos2 50 ms after the use.
                MatchTeam(ent, MoverState.MOVER_1TO2, Time + 50);
                Sound(ent, ent.sound1to2);
                SetLoopSound(ent, ent.soundLoop);
            }
            else if (ent.moverState == MoverState.MOVER_POS2 && other.client != null)
            {
                // Re-trigger timeout by client bump
                ent.nextthink = Time + (int)ent.wait;
            }
            else if (ent.moverState == MoverState.MOVER_2TO1)
            {
                // Reversing mid-trip backdates the start by the remaining travel, so the new
                // trajectory begins where the old one had reached. With duration 1000 and 300 ms
                // into 2TO1, the remaining 700 puts 1TO2 700 ms along, which is the same spot.
                MatchTeam(ent, MoverState.MOVER_1TO2, Time - RemainingTravel(ent));
                Sound(ent, ent.sound1to2);
            }
            else if (ent.moverState == MoverState.MOVER_1TO2)
            {
                MatchTeam(ent, MoverState.MOVER_2TO1, Time - RemainingTravel(ent));
                Sound(ent, ent.sound2to1);
            }
        }

        private int RemainingTravel(WorldEntity ent)
        {
            int duration = ent.pos.trDuration;
            // elapsed is capped at duration, so the result is never negative. A start still in the
            // future, as after the +50 ms above, gives more than duration.
            int elapsed = Mathf.Min(Time - ent.pos.trTime, duration);
            return duration - elapsed;
        }

        // ── Spawners ─────────────────────────────────────────────────────────

        private void InitMover(WorldEntity ent)
        {
            // Sets up a binary mover resting at pos1 and derives its travel time from the
            // pos1-pos2 distance and speed. A "noise" key, defaulting to "100", becomes the loop
            // sound.
            if (ent.spawnData != null &&
                ent.spawnData.SpawnString("noise", "100", out string n))
            {
                SetLoopSound(ent, n);
            }

            ent.use = EntityUse.Use_BinaryMover;
            ent.reached = EntityReached.Reached_BinaryMover;
            ent.moverState = MoverState.MOVER_POS1;
            ent.svFlags = k_HolocronModelOffset;
            ent.eType = EntityType.ET_MOVER;
            ent.isReplicated = true;

            ent.currentOrigin = ent.pos1;
            LinkEntity(ent);

            ent.pos.trType = TrajectoryType.TR_STATIONARY;
            ent.pos.trBase = ent.pos1;

            // Calculate time in ms to travel distance
            Vector3 diff = ent.pos2 - ent.pos1;
            // length is the distance divided by k_LinkPad, and the trip time below is length times
            // k_MillisecondsPerSecond over speed, truncated to an int.
            float length = diff.magnitude / k_LinkPad;

            // A zero speed is replaced by the default, so the divisor below is nonzero.
            if (ent.speed == 0f)
                ent.speed = k_DefaultMoverSpeed;

            // This trDelta is replaced by SetMoverState as soon as the mover starts moving.
            ent.pos.trDelta = diff * ent.speed;
            ent.pos.trDuration = (int)((length * k_MillisecondsPerSecond) / ent.speed);

            // Very short trips truncate to 0 and are raised to 1, so SetMoverState never divides
            // by zero.
            if (ent.pos.trDuration <= 0)
                ent.pos.trDuration = 1;
        }

        // ── Mover helpers ────────────────────────────────────────────────────

        private static void ReadMoverSounds(WorldEntity ent)
        {
            // If "sound" key not present, default is 1 (enabled)
            ent.spawnData.SpawnInt("sound", "1", out int soundEnabled);
            // Only an explicit "sound" value of 0 clears the four transition sounds; soundLoop is
            // left as it was in that case.
            if (soundEnabled == 0)
            {
                ent.sound1to2 = null;
                ent.sound2to1 = null;
                ent.soundPos1 = null;
                ent.soundPos2 = null;
                return;
            }

            // The start sound serves both directions and the stop sound both end positions; each
            // key falls back to a stock door sound.
            ent.spawnData.SpawnString(
                "soundstart",
                "sound/movers/doors/door1start.wav",
                out string s);
            ent.sound1to2 = s;
            ent.sound2to1 = s;

            ent.spawnData.SpawnString(
                "soundstop",
                "sound/movers/doors/door1stop.wav",
                out string s2);
            ent.soundPos1 = s2;
            ent.soundPos2 = s2;

            ent.spawnData.SpawnString(
                "soundmove",
                "sound/movers/doors/door1move.wav",
                out string s3);
            ent.soundLoop = s3;
        }

        private static float MoveDistance(WorldEntity ent, float lipUnits)
        {
            // Movement range along axis is the projection of the entity
            // bounding box onto the movedir axis
            Vector3 size = ent.maxs - ent.mins;
            // The absolute movedir components make negative directions give a positive span; size
            // (2,4,1) with movedir (0,-1,0) gives 4, before the lip is subtracted via
            // WorldMath.Units.
            float dist = Vector3.Dot(
                new Vector3(Mathf.Abs(ent.movedir.x), Mathf.Abs(ent.movedir.y), Mathf.Abs(ent.movedir.z)),
                size);
            return dist - WorldMath.Units(lipUnits);
        }

        // ── Object physics ────────────────────────────────────────

        private void RunObject(WorldEntity ent)
        {
            // A resting object switches to a gravity trajectory based at its current origin from
            // the previous frame time, so its first step covers one frame of fall.
            if (ent.pos.trType == TrajectoryType.TR_STATIONARY)
            {
                ent.pos.trType = TrajectoryType.TR_GRAVITY;
                ent.pos.trBase = ent.currentOrigin;
                ent.pos.trTime = m_PreviousTime;
            }

            // Objects re-run every 100 ms.
            ent.nextthink = Time + 100;

            Vector3 origin = ent.pos.EvaluateTrajectory(Time);
            ent.currentAngles = ent.apos.EvaluateTrajectory(Time);

            // We have a new position, process it
            if (ent.currentOrigin != origin)
            {
                // The entity number passed to the trace is the parent's when one is set, otherwise
                // the object's own.
                int mask = ent.parent != null ? ent.parent.number : ent.number;
                PmoveTrace trace = m_World.Trace(
                    ent.currentOrigin, ent.mins, ent.maxs, origin, mask, ent.clipmask);

                // The object moves only when the trace starts free and makes progress; otherwise
                // fraction is forced to 0, so the hit handling below treats it as fully blocked.
                if (!trace.startsolid && !trace.allsolid && trace.fraction != 0f)
                {
                    ent.currentOrigin = trace.endpos;
                    LinkEntity(ent);
                }
                else
                {
                    trace.fraction = 0f;
                }

                // Any blocked move counts as a hit. A falling object bounces off surfaces whose
                // normal y is below k_ObjectFloorNormal and stops both spin and fall on flatter
                // ones; Touch fires either way.
                if (trace.fraction != 1f)
                {
                    if (ent.pos.trType == TrajectoryType.TR_GRAVITY)
                    {
                        if (trace.planeNormal.y < k_ObjectFloorNormal)
                        {
                            BounceOffSlope(ent, trace);
                        }
                        else
                        {
                            ent.apos.trType = TrajectoryType.TR_STATIONARY;
                            ent.apos.trBase = ent.currentAngles;
                            StopObjectMoving(ent);
                        }
                    }
                    Touch(ent, EntityRefOf(trace.entityNum));
                }
            }
        }

        private void BounceOffSlope(WorldEntity ent, PmoveTrace tr)
        {
            // Objects with neither of the eFlags bits in 48 set are left unchanged by slope hits.
            if ((ent.eFlags & 48) == 0)
                return;

            // A hit with no progress pins the object at endpos with zero velocity, but keeps its
            // trajectory type.
            if (tr.fraction <= 0f)
            {
                ent.currentOrigin = tr.endpos;
                ent.pos.trBase = tr.endpos;
                ent.pos.trDelta = Vector3.zero;
                ent.pos.trTime = Time;
            }
            else
            {
                BounceObject(ent, tr);
            }
        }

        private void BounceObject(WorldEntity ent, PmoveTrace trace)
        {
            // newTime interpolates the impact moment within the frame; previous 1000, frame 1050
            // and fraction 0.4 give 1020.
            int newTime = m_PreviousTime + (int)((m_FrameTime - m_PreviousTime) * trace.fraction);

            Vector3 velocity = ent.pos.EvaluateTrajectoryDelta(newTime);
            float dot = Vector3.Dot(velocity, trace.planeNormal);
            // Reflects the velocity about the plane as v-2(v·n)n; (0,-5,0) on normal (0,1,0)
            // becomes (0,5,0).
            ent.pos.trDelta = velocity - 2f * dot * trace.planeNormal;

            // Bounce '1/2' — slow down after each bounce
            if ((ent.eFlags & 32) != 0)
            {
                // With bit 32 the speed halves on each bounce. On floor-like surfaces, once
                // vertical speed falls below WorldMath.Units(40), spin stops and the object is
                // placed at endpos from Time, keeping its trajectory type and halved delta.
                ent.pos.trDelta *= 0.5f;
                if (trace.planeNormal.y > k_ObjectFloorNormal &&
                    ent.pos.trDelta.y < WorldMath.Units(40f))
                {
                    ent.apos.trType = TrajectoryType.TR_STATIONARY;
                    ent.apos.trBase = ent.currentAngles;
                    ent.currentOrigin = trace.endpos;
                    ent.pos.trBase = trace.endpos;
                    ent.pos.trTime = Time;
                    return;
                }
            }

            // Otherwise the trajectory restarts at the impact point and time, and pos1 keeps the
            // last hit normal.
            ent.currentOrigin = trace.endpos;
            ent.pos.trTime = newTime;
            ent.pos.trBase = ent.currentOrigin;
            ent.pos1 = trace.planeNormal;
        }

        private static void StopObjectMoving(WorldEntity ent)
        {
            // Freezes the object at currentOrigin, copying it into s_origin and the trajectory
            // base with zero delta.
            ent.pos.trType = TrajectoryType.TR_STATIONARY;
            ent.s_origin = ent.currentOrigin;
            ent.pos.trBase = ent.currentOrigin;
            ent.pos.trDelta = Vector3.zero;
        }

        // ── Turret mechanics ──────────────────────────────────────

        public void ItemUseSentry(ICombatEntity ent)
        {
            // A null user does nothing.
            if (ent == null)
                return;

            PlayerState ps = ent.ps;
            // Only yaw is used for placement, so looking up or down does not change where the
            // sentry spawns.
            PmoveMath.YawVectors(ps.viewangles.y, out Vector3 forward, out _);
            Vector3 origin = ps.origin + forward * 1.6256f;

            WorldEntity bolt = Spawn();
            bolt.classname = k_SentryClassname;

            SetOrigin(bolt, origin);
            bolt.parentClient = ent;
            bolt.contents = 1;
            bolt.clipmask = 1;
            bolt.mins = s_SentryMins;
            bolt.maxs = s_SentryMaxs;
            // boltpoint3 holds the owner's number and boltpoint2 the owner's team; PasThink frees
            // the sentry if either no longer matches.
            bolt.boltpoint3 = ent.EntityNumber;
            bolt.boltpoint2 = (int)ent.Team;
            bolt.eType = EntityType.ET_GENERAL;
            bolt.pos.trType = TrajectoryType.TR_GRAVITY;
            bolt.pos.trTime = Time;
            bolt.touch = EntityTouch.SentryTouch;
            bolt.nextthink = Time;
            bolt.boltpoint4 = 1023;
            bolt.bolt_Head = 1000;
            // bolt_LLeg holds the deploy time, and PasThink shuts down once k_TurretLifetime has
            // passed since then.
            bolt.bolt_LLeg = Time;
            bolt.noDamageTeam = (int)ent.Team;
            ps.fd.sentryDeployed = true;

            LinkEntity(bolt);
            SetHoldableOwner(bolt, ent);
            TrackHoldable(bolt);
            // SP_PAS runs after linking and ownership are set, so its first RunObject already has
            // bounds and an owner.
            SP_PAS(bolt);
        }

        /// <summary>
        /// Touches on a sentry have no effect.
        /// </summary>
        private void SentryTouch(WorldEntity ent, EntityRef other)
        {
        }

        private void PasFire(WorldEntity ent)
        {
            // Aims from a point above the sentry origin to the same height above the enemy's
            // origin, then moves the start forward along the shot by the muzzle offset.
            Vector3 start = ent.currentOrigin + Vector3.up * 0.6096f;
            Vector3 dir = ((ent.enemy.client.ps.origin + Vector3.up * 0.6096f) - start).normalized;
            start += dir * k_SentryMuzzleForward;

            ICombatEntity owner = m_World.GetEntity(ent.boltpoint3);
            // A shot is fired only when a launcher is set and the owner number still resolves to
            // an entity.
            if (MissileLauncher != null && owner != null)
            {
                MissileLauncher.FireMissile(new TurretMissileRequest
                {
                    start = start,
                    direction = dir,
                    velocity = k_SentryShotVelocity,
                    life = 10000,
                    owner = owner,
                    altFire = false,
                    damage = 10,
                    dflags = k_HolocronModelOffset,
                    methodOfDeath = MeansOfDeath.MOD_SENTRY,
                    weapon = Jk2Weapon.WP_TURRET,
                    clipmask = 262913,
                    passThroughNum = ent.number + 1,
                    bounceCount = 8,
                    classname = k_SentryMissileClassname,
                });
            }

            // Object physics is also stepped after each shot.
            RunObject(ent);
        }

        private void SentryExpire(WorldEntity self)
        {
            // Expiry destroys the sentry through TurretDie as if it had killed itself.
            TurretDie(self, (EntityRef)self, (EntityRef)self, 1000, MeansOfDeath.MOD_UNKNOWN);
        }

        private void PasThink(WorldEntity ent)
        {
            // A sentry overlapping a live client turns non-solid and idle until it is clear, and
            // is rechecked every 100 ms.
            if (IsClientTrappedInSentry(ent))
            {
                SetSentryContents(ent, 0);
                ent.fireflag = 0;
                ent.nextthink = Time + 100;
                return;
            }

            SetSentryContents(ent, 1);
            // Contents go back to solid first; the owner check then frees the sentry if its owner
            // is gone, unused or has changed team.
            ICombatEntity ownerEnt = m_World.GetEntity(ent.boltpoint3);
            if (ownerEnt == null || !ownerEnt.IsInUse || (int)ownerEnt.Team != ent.boltpoint2)
            {
                ent.think = EntityThink.G_FreeEntity;
                ent.nextthink = Time;
                return;
            }

            // SP_PAS sets damage to 0, so the first think after spawn only sets it to 1 and waits
            // one more tick.
            if (ent.damage == 0)
            {
                ent.damage = 1;
                ent.nextthink = Time + 100;
                return;
            }

            // A deploy time of 5000 expires once Time exceeds 5000 plus k_TurretLifetime.
            if (ent.bolt_LLeg + k_TurretLifetime < Time)
            {
                PasShutDown(ent);
                return;
            }

            ent.nextthink = Time + 100;

            // PasAdjustEnemy may drop a dead or hidden enemy; the next check clears references to
            // missing, unused or dead clients.
            if (!ent.enemy.IsNone)
                PasAdjustEnemy(ent);

            ICombatEntity enemyEnt = ent.enemy.client;
            if (!ent.enemy.IsNone)
            {
                if (enemyEnt == null || !enemyEnt.IsInUse || enemyEnt.Health < 1)
                    ent.enemy = EntityRef.None;
            }

            if (ent.enemy.IsNone)
                PasFindEnemies(ent);

            enemyEnt = ent.enemy.client;
            // bolt2 publishes the target's entity number, or 1023 when there is none.
            ent.bolt2 = enemyEnt != null ? enemyEnt.EntityNumber : 1023;

            PasAim(ent, enemyEnt);

            // count is the shot budget; starting at 40, 39 shots fire at least 200 ms apart, and
            // the tick that reaches zero shuts down instead.
            if (enemyEnt != null && ent.attackDebounceTime < Time)
            {
                ent.count--;
                if (ent.count != 0)
                {
                    PasFire(ent);
                    ent.fireflag = 1;
                    ent.attackDebounceTime = Time + 200;
                }
                else
                {
                    PasShutDown(ent);
                }
            }
            else
            {
                ent.fireflag = 0;
            }
        }

        private void PasShutDown(WorldEntity ent)
        {
            // Clears the target, sets fireflag to 2 and hands thinking to sentryExpire after
            // k_TurretDeathDelay, so PasThink stops running.
            Sound(ent, k_SentryShutdownSound);
            ent.bolt2 = Jk2Constants.ENTITYNUM_NONE;
            ent.fireflag = 2;
            ent.think = EntityThink.sentryExpire;
            ent.nextthink = Time + k_TurretDeathDelay;
        }

        private bool IsClientTrappedInSentry(WorldEntity ent)
        {
            // The sentry box is shrunk by a small inset on every side, and any in-use entity with
            // pm_type other than 3 touching it counts as trapped.
            Vector3 inset = new Vector3(0.1016f, 0.1016f, 0.1016f);
            Vector3 absmin = ent.currentOrigin + ent.mins + inset;
            Vector3 absmax = ent.currentOrigin + ent.maxs - inset;
            IReadOnlyList<ICombatEntity> active = m_World.Entities;

            for (int i = 0; i < active.Count; i++)
            {
                ICombatEntity touch = active[i];
                if (!touch.IsInUse || touch.ps.pm_type == 3)
                    continue;
                if (!ClientTouchesBox(touch, absmin, absmax))
                    continue;

                return true;
            }

            return false;
        }

        private void SetSentryContents(WorldEntity ent, int contents)
        {
            // Relinks only when contents actually change.
            if (ent.contents == contents)
                return;

            ent.contents = contents;
            LinkEntity(ent);
        }

        private void TurretDie(WorldEntity self, EntityRef inflictor, EntityRef attacker, int damage, MeansOfDeath mod)
        {
            // Stops thinking and use, and fires targets if any are set.
            self.think = EntityThink.None;
            self.use = EntityUse.None;

            if (self.target != null)
                UseTargets(self, attacker);

            ICombatEntity owner = m_World.GetEntity(self.boltpoint3);
            // Without a live owner the sentry is only freed; there is no explosion or damage.
            if (owner == null || !owner.IsInUse)
            {
                FreeEntity(self);
                return;
            }

            self.die = EntityDie.None;
            self.takedamage = false;
            self.health = 0;

            m_World.PlayEffect(k_SentryExplosionEffect, self.pos.trBase, Vector3.up);
            // Radius damage from the trajectory base is credited to the owner, and the owner's
            // sentryDeployed flag is cleared before the entity is freed.
            m_Host.RadiusDamage(self.pos.trBase, owner, 30, k_SentryExplosionRadius, MeansOfDeath.MOD_UNKNOWN);
            owner.ps.fd.sentryDeployed = false;
            FreeEntity(self);
        }

        private void SP_PAS(WorldEntity ent)
        {
            // Defaults to 40 shots and, below, 50 health when those fields are zero; damage 0 arms
            // the warm-up tick in PasThink.
            if (ent.count == 0)
                ent.count = 40;

            ent.bolt1 = 1;
            ent.bolt2 = Jk2Constants.ENTITYNUM_NONE;
            ent.damage = 0;
            ent.mins = s_SentryMins;
            ent.maxs = s_SentryMaxs;

            // Physics is stepped once right away, and PasThink first runs 100 ms later.
            RunObject(ent);

            ent.think = EntityThink.pas_think;
            ent.nextthink = Time + 100;

            if (ent.health == 0)
                ent.health = 50;

            ent.takedamage = true;
            ent.die = EntityDie.turret_die;
            ent.physicsObject = true;

            Sound(ent, k_SentryStartupSound);
        }

        private static void SetEnemy(WorldEntity self, ICombatEntity enemy)
        {
            // A null candidate leaves the current enemy unchanged.
            if (enemy == null)
                return;
            self.enemy = EntityRef.Client(enemy);
        }

        private bool PasFindEnemies(WorldEntity self)
        {
            bool foundEnemy = false;
            // Compared against squared distances, so only candidates closer than this squared
            // threshold qualify.
            float closestDist = 412.90237f;

            // Pings at most once per second while aimDebounceTime, pushed ahead by PasAdjustEnemy
            // after a lost target, is still in the future.
            if (self.aimDebounceTime > Time && self.painDebounceTime < Time)
            {
                Sound(self, k_SentryPingSound);
                self.painDebounceTime = Time + 1000;
            }

            Vector3 origin = self.pos.trBase;
            IReadOnlyList<ICombatEntity> entities = m_World.Entities;

            for (int i = 0; i < entities.Count; i++)
            {
                ICombatEntity check = entities[i];
                // Candidates must be within k_TurretRadius, alive, off the sentry's no-damage team
                // and not the owner.
                if (!IsInRadiusList(check, origin, k_TurretRadius))
                    continue;
                if (check.Health <= 0)
                    continue;
                if (self.noDamageTeam != 0 && (int)check.Team == self.noDamageTeam)
                    continue;
                if (self.boltpoint3 == check.EntityNumber)
                    continue;

                Vector3 target = check.ps.origin;
                PmoveTrace trace = m_World.Trace(origin, Vector3.zero, Vector3.zero, target, self.number, 769);
                if (trace.allsolid || trace.startsolid)
                    continue;
                // A trace that stops early still counts if it stopped on the candidate itself.
                if (trace.fraction != 1f && trace.entityNum != check.EntityNumber)
                    continue;

                float distSqr = (check.ps.origin - self.currentOrigin).sqrMagnitude;
                // Each closer candidate replaces the enemy, so the nearest visible one wins.
                if (distSqr >= closestDist)
                    continue;

                // When not firing recently, a wind-up delay of k_SentryWindUpMs plus up to 200 ms
                // random is set before the first shot.
                if (self.attackDebounceTime + 100 < Time)
                {
                    Sound(self, k_SentryStartupSound);
                    self.attackDebounceTime = Time + k_SentryWindUpMs + (int)(RandomFloat() * 200f);
                }

                SetEnemy(self, check);
                closestDist = distSqr;
                foundEnemy = true;
            }

            return foundEnemy;
        }

        private bool IsInRadiusList(ICombatEntity ent, Vector3 origin, float radius)
        {
            // Entities not in use or not taking damage are excluded.
            if (!ent.IsInUse || !m_Host.TakesDamage(ent))
                return false;

            GetClientAbsBounds(ent, out Vector3 absmin, out Vector3 absmax);
            // Clamping the origin into the entity's box gives its nearest point; origin (0,0,0)
            // and a box spanning x 3 to 5 gives distance 3.
            Vector3 clamped = new Vector3(
                Mathf.Clamp(origin.x, absmin.x, absmax.x),
                Mathf.Clamp(origin.y, absmin.y, absmax.y),
                Mathf.Clamp(origin.z, absmin.z, absmax.z));

            return (clamped - origin).magnitude < radius;
        }

        private void PasAdjustEnemy(WorldEntity ent)
        {
            ICombatEntity enemyEnt = ent.enemy.client;
            bool validEnemy = true;

            // A living enemy stays valid only if the line to a point below its origin is clear:
            // not solid, reaching at least 90% and not stopped on the sentry itself, unless it
            // stopped on the enemy.
            if (enemyEnt.Health <= 0)
            {
                validEnemy = false;
            }
            else
            {
                Vector3 start = ent.pos.trBase;
                Vector3 end = enemyEnt.ps.origin + Vector3.down * k_SentryEnemyAimDrop;
                PmoveTrace trace = m_World.Trace(start, Vector3.zero, Vector3.zero, end, ent.number, 769);

                if ((trace.allsolid || trace.startsolid || trace.fraction < 0.9f || trace.entityNum == ent.number) &&
                    trace.entityNum != enemyEnt.EntityNumber)
                {
                    validEnemy = false;
                }
            }

            // Drops are rate-limited by bounceCount, used as a timer here: 500 to 650 ms between
            // drops, and the 5 s aimDebounceTime enables pings in PasFindEnemies.
            if (!validEnemy && ent.bounceCount < Time)
            {
                ent.enemy = EntityRef.None;
                Sound(ent, k_SentryShutdownSound);
                ent.bounceCount = Time + 500 + (int)(RandomFloat() * 150f);
                ent.aimDebounceTime = Time + 5000;
            }
        }

        private void PasAim(WorldEntity ent, ICombatEntity enemy)
        {
            float lookErrorYaw;
            float lookErrorPitch = 0f;

            // speed holds the yaw and random holds the pitch, both normalized to 0 to 360 every
            // tick.
            ent.speed = SentryAngles.AngleNormalize360(ent.speed);
            ent.random = SentryAngles.AngleNormalize360(ent.random);

            if (enemy != null)
            {
                Vector3 delta = enemy.ps.origin - ent.currentOrigin;
                // Atan2(x, z) takes z as forward with y as up; pitch is negative when the target
                // is above.
                float yaw = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                float horiz = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
                float pitch = -Mathf.Atan2(delta.y, horiz) * Mathf.Rad2Deg;

                lookErrorYaw = SentryAngles.AngleSubtract(ent.speed, yaw);
                lookErrorPitch = SentryAngles.AngleSubtract(ent.random, pitch);
            }
            else
            {
                // Without an enemy the yaw error follows a sine sweep, and pitch is left
                // unchanged.
                lookErrorYaw = Mathf.Sin(Time * k_SentrySweepTimeScale + ent.count) * 2f;
            }

            // Each axis moves only when its error exceeds the tolerance, by the error clamped per
            // tick: yaw from -10 to k_SentryMaxYawStep, pitch to ±4, so a pitch error of 9 moves
            // 4.
            if (Mathf.Abs(lookErrorYaw) > k_SentryAimTolerance)
            {
                ent.speed -= Mathf.Clamp(lookErrorYaw, -10f, k_SentryMaxYawStep);
            }
            if (Mathf.Abs(lookErrorPitch) > k_SentryAimTolerance)
            {
                ent.random -= Mathf.Clamp(lookErrorPitch, -4f, 4f);
            }
        }

        // ── Shield ────────────────────────────────────────────────

        public void ItemUseShield(ICombatEntity ent)
        {
            // Shield placement is handled entirely by PlaceShield.
            PlaceShield(ent);
        }

        private void ShieldRemove(WorldEntity self)
        {
            // The shield is freed 100 ms later through a G_FreeEntity think, with the deactivate
            // sound and the loop sound stopped.
            self.think = EntityThink.G_FreeEntity;
            self.nextthink = Time + 100;
            AddEventSound(self, k_ShieldDeactivateSound);
            SetLoopSound(self, null);
        }

        private void ShieldThink(WorldEntity self)
        {
            // Each second drains 10 health and clears trickedentindex; health 25 is removed on the
            // third tick (15, 5, -5).
            self.trickedentindex = 0;
            self.health -= 10;
            self.nextthink = Time + 1000;
            if (self.health <= 0)
                ShieldRemove(self);
        }

        private void ShieldDie(
            WorldEntity self,
            EntityRef inflictor,
            EntityRef attacker,
            int damage,
            MeansOfDeath mod)
        {
            // Destruction plays the damage sound and then starts normal removal.
            AddEventSound(self, k_ShieldDamageSound);
            ShieldRemove(self);
        }

        private void ShieldPain(WorldEntity self, EntityRef attacker, int damage)
        {
            // Being hit sets trickedentindex to 1 and delays the next drain to k_ShieldPainThinkMs
            // from now, when ShieldThink clears the flag.
            self.think = EntityThink.ShieldThink;
            self.nextthink = Time + k_ShieldPainThinkMs;
            AddEventSound(self, k_ShieldDamageSound);
            self.trickedentindex = 1;
        }
    }
}
