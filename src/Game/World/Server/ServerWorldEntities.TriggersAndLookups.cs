/*
 * Looks up, touches and runs server-side map entities held in m_Entities, mostly for trigger,
 * push, teleport, hurt and timer behaviour and capture-the-flag spawn and flag searches. An entity
 * number maps to its list slot by subtracting 64. The classname and targetname scans resume one
 * slot past the previous hit, so callers loop until they get null. Spawn methods set touch, use
 * and think selectors plus timing fields, which Touch, Use and RunThink dispatch later. Touches
 * come from TouchTriggers or ClientImpacts and uses from UseTargets or TryUse. RunFrame records
 * frame times, steps every in-use entity by type, then publishes entity and holdable states.
 */
namespace Synotia.JediArena.Runtime.Game.World.Server
{
    using System;
    using System.Collections.Generic;
    using Synotia.JediArena.Runtime.Game.Characters.Server;
    using Synotia.JediArena.Runtime.Game.Characters.Shared;
    using Synotia.JediArena.Runtime.Game.World.Shared;
    using UnityEngine;
    using ItemTable = Synotia.JediArena.Runtime.Game.World.Shared.ItemTable;

    public sealed partial class ServerWorldEntities : IGametypeWorldEntities, IServerWorldEntities
    {
        private readonly List<WorldEntity> m_HoldableEntities = new List<WorldEntity>();
        private readonly List<HoldableEntityState> m_PublishedHoldables = new List<HoldableEntityState>();
        private readonly List<string> m_HoldableEventSounds = new List<string>();
        private readonly List<PushedClient> m_Pushed = new List<PushedClient>();
        private readonly Dictionary<string, int> m_SkippedClassCounts = new Dictionary<string, int>();
        /// <summary>
        /// Scratch buffer reused by SelectRandomTeamSpawnPoint; only the first count entries of a
        /// call are meaningful, and later slots may hold spots from earlier calls.
        /// </summary>
        private readonly WorldEntity[] m_TeamSpots = new WorldEntity[32];
        /// <summary>
        /// Reused by PickTarget on every call, with capacity matching its cap of 32 candidates.
        /// </summary>
        private readonly List<WorldEntity> m_Choices = new List<WorldEntity>(32);
        /// <summary>
        /// Slot i holds entity number i + 64; slots may be null or hold entities whose inuse is
        /// false, so every scan checks both.
        /// </summary>
        private readonly List<WorldEntity> m_Entities = new List<WorldEntity>();

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException naming that
        /// parameter.
        /// </summary>
        public ServerWorldEntities(ICombatWorld world, IWorldEntityHost host, IWorldEntityEvents events, IWorldEntityScene scene, ItemTable items, WeaponDataTable weapons, WorldRules rules, System.Random random)
        {
            m_World = world ?? throw new ArgumentNullException(nameof(world));
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
            m_Events = events ?? throw new ArgumentNullException(nameof(events));
            m_Scene = scene ?? throw new ArgumentNullException(nameof(scene));
            m_Items = items ?? throw new ArgumentNullException(nameof(items));
            m_Weapons = weapons ?? throw new ArgumentNullException(nameof(weapons));
            m_Rules = rules ?? throw new ArgumentNullException(nameof(rules));
            m_Random = random ?? throw new ArgumentNullException(nameof(random));
        }

        /// <summary>
        /// Exposes the same list instance read-only, so callers see later spawns and frees without
        /// a copy.
        /// </summary>
        internal IReadOnlyList<WorldEntity> Entities => m_Entities;

        /// <summary>
        /// Returns the current origin of the first in-use entity with the team's flag classname
        /// that lacks FL_DROPPED_ITEM; dropped copies are skipped. Teams with no flag classname, or
        /// no such entity, give false with origin zero.
        /// </summary>
        public bool FindFlag(Jk2Team team, out Vector3 origin)
        {
            origin = Vector3.zero;
            string classname = FlagClassname(team);
            if (classname == null)
            {
                return false;
            }

            WorldEntity ent = null;
            // Each call resumes after the previous hit, so every matching entity is visited once
            // in list order.
            while ((ent = FindByClassname(ent, classname)) != null)
            {
                if ((ent.flags & GameEntityFlags.FL_DROPPED_ITEM) == 0)
                {
                    origin = ent.currentOrigin;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// TEAM_BEGIN picks player-start classnames and any other state picks team spawn
        /// classnames. Teams other than red and blue get null. Up to 32 spots the caller's
        /// predicate does not flag are collected, and one is picked uniformly.
        /// </summary>
        private WorldEntity SelectRandomTeamSpawnPoint(PlayerTeamStateState teamstate, Jk2Team team, Func<Vector3, bool> spotWouldTelefrag)
        {
            string classname;
            bool begin = teamstate == PlayerTeamStateState.TEAM_BEGIN;
            switch (team)
            {
                case Jk2Team.TEAM_RED:
                    classname = begin ? k_RedPlayerClassname : k_RedSpawnClassname;
                    break;
                case Jk2Team.TEAM_BLUE:
                    classname = begin ? k_BluePlayerClassname : k_BlueSpawnClassname;
                    break;
                default:
                    return null;
            }

            int count = 0;
            WorldEntity ent = null;
            while ((ent = FindByClassname(ent, classname)) != null)
            {
                // A spot flagged by the predicate is not counted, so it cannot be picked while any
                // other spot is free.
                if (spotWouldTelefrag(ent.s_origin))
                {
                    continue;
                }

                m_TeamSpots[count] = ent;
                count++;
                // The cap matches the buffer length; spots after the 32nd usable one are never
                // considered.
                if (count == 32)
                {
                    break;
                }
            }

            // When every spot is flagged, the first spot of the classname is returned anyway, even
            // if it telefrags. It is null only when the map has none.
            if (count == 0)
            {
                return FindByClassname(null, classname);
            }

            // Next(count) yields 0..count-1, so only slots filled in this call can be picked. For
            // example, three usable spots pick slot 0, 1 or 2.
            return m_TeamSpots[m_Random.Next(count)];
        }

        /// <summary>
        /// Gives false with zero outputs when no team spot exists. Otherwise the origin is raised 9
        /// units above the spot, and yaw comes from parsed spawn data when present or from the
        /// spot's angles converted to view angles.
        /// </summary>
        public bool SelectCTFSpawnPoint(Jk2Team team, PlayerTeamStateState teamstate, Func<Vector3, bool> spotWouldTelefrag, out Vector3 origin, out float yaw)
        {
            WorldEntity ent = SelectRandomTeamSpawnPoint(teamstate, team, spotWouldTelefrag);
            if (ent == null)
            {
                origin = Vector3.zero;
                yaw = 0f;
                return false;
            }

            origin = ent.s_origin + (Vector3.up * WorldMath.Units(9f));
            yaw = ent.spawnData != null ? ent.spawnData.yaw : WorldMath.ToViewAngles(ent.s_angles).y;
            return true;
        }

        /// <summary>
        /// Checks powerup slots 4, 5 and 6 in that order and returns only the first nonzero one's
        /// flag (red, blue, then free). Without a gametype host nothing happens.
        /// </summary>
        private void ReturnCarriedFlag(ICombatEntity client)
        {
            IGametypeWorldHost host = GametypeHost;
            if (host == null)
            {
                return;
            }

            int[] powerups = client.ps.powerups;
            if (powerups[4] != 0)
            {
                host.ReturnFlag(Jk2Team.TEAM_RED);
                return;
            }

            if (powerups[5] != 0)
            {
                host.ReturnFlag(Jk2Team.TEAM_BLUE);
                return;
            }

            if (powerups[6] != 0)
            {
                host.ReturnFlag(Jk2Team.TEAM_FREE);
            }
        }

        /// <summary>
        /// Case-sensitive ordinal match, unlike Find, which ignores case. Passing the previous hit
        /// turns its entity number back into a slot and starts one past it; null starts at slot 0.
        /// </summary>
        private WorldEntity FindByClassname(WorldEntity from, string classname)
        {
            int start = from == null ? 0 : (from.number - 64) + 1;
            for (int i = start; i < m_Entities.Count; i++)
            {
                WorldEntity entity = m_Entities[i];
                if (entity != null && entity.inuse && string.Equals(entity.classname, classname, StringComparison.Ordinal))
                {
                    return entity;
                }
            }

            return null;
        }

        private static string FlagClassname(Jk2Team team)
        {
            switch (team)
            {
                case Jk2Team.TEAM_RED: return k_RedFlagClassname;
                case Jk2Team.TEAM_BLUE: return k_BlueFlagClassname;
                case Jk2Team.TEAM_FREE: return k_NeutralFlagClassname;
                default: return null;
            }
        }

        /// <summary>
        /// Clients with health 0 or below touch nothing. A broad pass keeps in-use, linked triggers
        /// with a touch handler whose absolute bounds meet a box of s_TriggerRange around the
        /// origin. Items then test against their trajectory position at the current time, and other
        /// triggers against the client's own bounds.
        /// </summary>
        public void TouchTriggers(ICombatEntity ent)
        {
            PlayerState state = ent.ps;
            if (state.stats[(int)StatIndex.STAT_HEALTH] <= 0)
            {
                return;
            }

            Vector3 min = state.origin - s_TriggerRange;
            Vector3 max = state.origin + s_TriggerRange;
            m_Host.GetBounds(ent, out Vector3 boundsMins, out Vector3 boundsMaxs);

            EntityRef clientRef = EntityRef.Client(ent);
            for (int i = 0; i < m_Entities.Count; i++)
            {
                WorldEntity hit = m_Entities[i];
                if (hit == null || !hit.inuse || !hit.linked || hit.touch == EntityTouch.None || (hit.contents & ContentFlags.CONTENTS_TRIGGER) == 0)
                {
                    continue;
                }

                if (!BoxesOverlap(hit.absmin, hit.absmax, min, max))
                {
                    continue;
                }

                // Items use the shared item pickup test on the item's evaluated position;
                // everything else uses brush or box contact.
                if (hit.eType == EntityType.ET_ITEM
                    ? WorldBgMisc.PlayerTouchesItem(state, hit.pos.EvaluateTrajectory(Time))
                    : EntityContact(state.origin + boundsMins, state.origin + boundsMaxs, hit))
                {
                    Touch(hit, clientRef);
                }
            }

            // If jumppad_frame does not equal the current pmove frame count, the jump pad record
            // is cleared, so it survives only into frames where it matches.
            if (state.jumppad_frame != state.pmove_framecount)
            {
                state.jumppad_frame = 0;
                state.jumppad_ent = 0;
            }
        }

        /// <summary>
        /// Each distinct entity in the pmove touch list is touched once, with the client as the
        /// other side. Numbers that do not map to an in-use world entity, including those below 64,
        /// are ignored.
        /// </summary>
        public void ClientImpacts(ICombatEntity ent, PmoveExtras extras)
        {
            EntityRef source = EntityRef.Client(ent);
            for (int i = 0; i < extras.numtouch; i++)
            {
                if (IsDuplicateTouch(extras, i))
                {
                    continue;
                }

                WorldEntity touched = GetEntity(extras.touchents[i]);
                if (touched != null && touched.touch != EntityTouch.None)
                {
                    Touch(touched, source);
                }
            }
        }

        /// <summary>
        /// Returns true when an earlier index holds the same entity number; for touchents {70, 71,
        /// 70}, index 2 is a duplicate and index 1 is not.
        /// </summary>
        private static bool IsDuplicateTouch(PmoveExtras extras, int index)
        {
            for (int j = 0; j < index; j++)
            {
                if (extras.touchents[j] == extras.touchents[index])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Brush models test the box against their own shape at the current origin; other entities
        /// use their mins and maxs offset by currentOrigin.
        /// </summary>
        private static bool EntityContact(Vector3 mins, Vector3 maxs, WorldEntity hit)
        {
            if (hit.brushModel != null)
            {
                return hit.brushModel.BoxContact(mins, maxs, hit.currentOrigin);
            }

            return BoxesOverlap(hit.currentOrigin + hit.mins, hit.currentOrigin + hit.maxs, mins, maxs);
        }

        private bool ClientTouchesBox(ICombatEntity client, Vector3 mins, Vector3 maxs)
        {
            GetClientAbsBounds(client, out Vector3 absmin, out Vector3 absmax);
            return BoxesOverlap(absmin, absmax, mins, maxs);
        }

        /// <summary>
        /// Client bounds are widened by k_LinkPad on every axis, so boxes slightly apart from the
        /// client still count as touching.
        /// </summary>
        private void GetClientAbsBounds(ICombatEntity client, out Vector3 absmin, out Vector3 absmax)
        {
            m_Host.GetBounds(client, out Vector3 mins, out Vector3 maxs);
            Vector3 pad = new Vector3(k_LinkPad, k_LinkPad, k_LinkPad);
            absmin = client.ps.origin + mins - pad;
            absmax = client.ps.origin + maxs + pad;
        }

        /// <summary>
        /// Inclusive on every axis, so faces that only meet count: a box ending at x = 10 overlaps
        /// one starting at x = 10.
        /// </summary>
        private static bool BoxesOverlap(Vector3 aMins, Vector3 aMaxs, Vector3 bMins, Vector3 bMaxs)
        {
            return aMins.x <= bMaxs.x && aMaxs.x >= bMins.x
                && aMins.y <= bMaxs.y && aMaxs.y >= bMins.y
                && aMins.z <= bMaxs.z && aMaxs.z >= bMins.z;
        }

        /// <summary>
        /// Non-zero angles become movedir and are cleared by SetMovedir. The trigger starts hidden
        /// from clients with SVF_NOCLIENT; push and teleport triggers clear that flag after this
        /// call.
        /// </summary>
        private void InitTrigger(WorldEntity self)
        {
            if (self.s_angles != Vector3.zero)
            {
                SetMovedir(ref self.s_angles, out self.movedir);
            }

            SetBrushModel(self);
            self.contents = ContentFlags.CONTENTS_TRIGGER;
            self.svFlags = ServerFlags.SVF_NOCLIENT;
            self.isReplicated = true;
        }

        /// <summary>
        /// Clearing nextthink re-arms the trigger, since MultiTrigger returns early while nextthink
        /// is non-zero.
        /// </summary>
        private static void MultiWait(WorldEntity ent)
        {
            ent.nextthink = 0;
        }

        /// <summary>
        /// Spawnflag 1 requires a client activator holding button bit 32. Spawnflags 2 and 4 limit
        /// client activators to red or blue. With wait above 0 it fires, then rests for wait plus
        /// random times CRandom() seconds; otherwise it fires once, stops touching and frees itself
        /// 100 ms later.
        /// </summary>
        private void MultiTrigger(WorldEntity ent, EntityRef activator)
        {
            ICombatEntity client = activator.client;
            if ((ent.spawnflags & 1) != 0)
            {
                if (client == null || (client.LastCommand.buttons & 32) == 0)
                {
                    return;
                }
            }

            // The activator is stored even when the trigger is still resting and returns below.
            ent.activator = activator;
            if (ent.nextthink != 0)
            {
                return;
            }

            // Team filters apply only to client activators; a non-client activator passes both.
            if (client != null)
            {
                if ((ent.spawnflags & 2) != 0 && client.Team != Jk2Team.TEAM_RED)
                {
                    return;
                }

                if ((ent.spawnflags & 4) != 0 && client.Team != Jk2Team.TEAM_BLUE)
                {
                    return;
                }
            }

            UseTargets(ent, ent.activator);
            if (ent.wait > 0f)
            {
                ent.think = EntityThink.multi_wait;
                // Seconds are scaled by k_MillisecondsPerSecond and truncated to an int before
                // being added to Time.
                ent.nextthink = Time + (int)((ent.wait + (ent.random * CRandom())) * k_MillisecondsPerSecond);
                return;
            }

            ent.touch = EntityTouch.None;
            ent.nextthink = Time + 100;
            ent.think = EntityThink.G_FreeEntity;
        }

        private void UseMulti(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            MultiTrigger(ent, activator);
        }

        /// <summary>
        /// Non-client touches are ignored, and the toucher also acts as the activator.
        /// </summary>
        private void TouchMulti(WorldEntity self, EntityRef other)
        {
            if (other.client != null)
            {
                MultiTrigger(self, other);
            }
        }

        /// <summary>
        /// Defaults are wait 0.5 and random 0. When random is at least a non-negative wait, random
        /// is set one frame below wait; for example wait 0 and random 0 give a negative random.
        /// </summary>
        private void SP_trigger_multiple(WorldEntity ent)
        {
            ent.spawnData.SpawnFloat("wait", "0.5", out ent.wait);
            ent.spawnData.SpawnFloat("random", "0", out ent.random);
            if (ent.random >= ent.wait && ent.wait >= 0f)
            {
                ent.random = ent.wait - (k_FrameTime / k_MillisecondsPerSecond);
                Printf("trigger_multiple has random >= wait");
            }

            ent.touch = EntityTouch.Touch_Multi;
            ent.use = EntityUse.Use_Multi;
            InitTrigger(ent);
            LinkEntity(ent);
        }

        /// <summary>
        /// Fires its targets once with itself as activator, then frees itself.
        /// </summary>
        private void TriggerAlwaysThink(WorldEntity ent)
        {
            UseTargets(ent, (EntityRef)ent);
            FreeEntity(ent);
        }

        /// <summary>
        /// Gets no touch or contents setup; it only schedules the think k_TriggerAlwaysDelayMs
        /// after spawn.
        /// </summary>
        private void SP_trigger_always(WorldEntity ent)
        {
            ent.nextthink = Time + k_TriggerAlwaysDelayMs;
            ent.think = EntityThink.trigger_always_think;
        }

        /// <summary>
        /// Hands the client's player state the trigger's number and the launch velocity that
        /// AimAtTarget stored in s_origin2.
        /// </summary>
        private static void TriggerPushTouch(WorldEntity self, EntityRef other)
        {
            if (other.client != null)
            {
                WorldBgMisc.TouchJumpPad(other.client.ps, self.number, self.s_origin2);
            }
        }

        /// <summary>
        /// Computes a launch velocity from the center of the entity's absolute bounds toward a
        /// random target, storing it in s_origin2. Y is vertical: flight time is sqrt(height / (0.5
        /// * gravity)), horizontal speed is distance / time, and vertical speed is time * gravity.
        /// </summary>
        private void AimAtTarget(WorldEntity self)
        {
            Vector3 origin = AbsCenter(self);

            WorldEntity target = PickTarget(self.target);
            // A missing target frees the entity, so it never launches anything.
            if (target == null)
            {
                FreeEntity(self);
                return;
            }

            float height = (target.s_origin.y - origin.y) / k_LinkPad;
            float gravity = m_Rules.Gravity;
            float time = Mathf.Sqrt(height / (0.5f * gravity));
            // A target at the same height gives time 0, and a lower one gives the square root of a
            // negative, which is NaN; both free the entity. For example, height 2 with gravity 4
            // gives time 1.
            if (time == 0f || float.IsNaN(time))
            {
                FreeEntity(self);
                return;
            }

            Vector3 delta = target.s_origin - origin;
            delta.y = 0f;
            float xyUnits = delta.magnitude / k_LinkPad;
            float speed = xyUnits / time;
            // A target straight above gives zero horizontal distance, so the horizontal part stays
            // zero instead of normalizing a zero vector.
            Vector3 vel = xyUnits > 0f ? (delta.normalized * WorldMath.Units(speed)) : Vector3.zero;
            vel.y = WorldMath.Units(time * gravity);
            self.s_origin2 = vel;
        }

        /// <summary>
        /// Unlike other triggers it stays visible to clients. Its launch velocity is computed 100
        /// ms after spawn, when AimAtTarget first runs.
        /// </summary>
        private void SP_trigger_push(WorldEntity self)
        {
            InitTrigger(self);
            self.svFlags &= ~ServerFlags.SVF_NOCLIENT;
            self.eType = EntityType.ET_PUSH_TRIGGER;
            self.touch = EntityTouch.trigger_push_touch;
            self.think = EntityThink.AimAtTarget;
            self.nextthink = Time + 100;
            LinkEntity(self);
        }

        /// <summary>
        /// Only clients in normal or float movement are affected, and their velocity is replaced
        /// outright with s_origin2. The sound plays at most once per 1500 ms, and only when
        /// noise_index is set.
        /// </summary>
        private void UseTargetPush(WorldEntity self, EntityRef other, EntityRef activator)
        {
            ICombatEntity client = activator.client;
            if (client == null)
            {
                return;
            }

            PlayerState state = client.ps;
            if (state.pm_type != (int)PlayerMoveType.PM_NORMAL && state.pm_type != (int)PlayerMoveType.PM_FLOAT)
            {
                return;
            }

            state.velocity = self.s_origin2;
            if (self.fly_sound_debounce_time < Time && !string.IsNullOrEmpty(self.noise_index))
            {
                self.fly_sound_debounce_time = Time + 1500;
                m_World.PlaySound(client, self.noise_index);
            }
        }

        /// <summary>
        /// Speed 0 defaults to k_MillisecondsPerSecond. The velocity is the angle direction times
        /// speed. With a target, AimAtTarget overwrites it 100 ms later. Spawnflag 1 picks the jump
        /// sound.
        /// </summary>
        private void SP_target_push(WorldEntity self)
        {
            if (self.speed == 0f)
            {
                self.speed = k_MillisecondsPerSecond;
            }

            SetMovedir(ref self.s_angles, out self.s_origin2);
            self.s_origin2 *= WorldMath.Units(self.speed);
            self.noise_index = (self.spawnflags & 1) != 0 ? k_JumpSound : null;
            if (self.target != null)
            {
                // Collapsing the bounds to the origin makes AbsCenter return the origin when
                // AimAtTarget runs.
                self.absmin = self.s_origin;
                self.absmax = self.s_origin;
                self.think = EntityThink.AimAtTarget;
                self.nextthink = Time + 100;
            }

            self.use = EntityUse.Use_target_push;
        }

        /// <summary>
        /// Dead clients are ignored, and spawnflag 1 limits the teleporter to spectators. The
        /// destination is a random match of the target name; without one it only prints a message.
        /// </summary>
        private void TriggerTeleporterTouch(WorldEntity self, EntityRef other)
        {
            ICombatEntity client = other.client;
            if (client == null || client.ps.pm_type == (int)PlayerMoveType.PM_DEAD)
            {
                return;
            }

            if ((self.spawnflags & 1) != 0 && client.Team != Jk2Team.TEAM_SPECTATOR)
            {
                return;
            }

            WorldEntity dest = PickTarget(self.target);
            if (dest == null)
            {
                Printf("Couldn't find teleporter destination");
                return;
            }

            TeleportPlayer(client, dest.s_origin, dest.s_angles);
        }

        /// <summary>
        /// Spawnflag 1 keeps the trigger hidden from clients; otherwise it is made visible.
        /// </summary>
        private void SP_trigger_teleport(WorldEntity self)
        {
            InitTrigger(self);
            if ((self.spawnflags & 1) != 0)
            {
                self.svFlags |= ServerFlags.SVF_NOCLIENT;
            }
            else
            {
                self.svFlags &= ~ServerFlags.SVF_NOCLIENT;
            }

            self.eType = EntityType.ET_TELEPORT_TRIGGER;
            self.touch = EntityTouch.trigger_teleporter_touch;
            LinkEntity(self);
        }

        /// <summary>
        /// Non-spectators get teleport-out and teleport-in events and telefrag anyone at the
        /// destination. Every player is placed 1 unit above it, moving along the destination's
        /// forward direction, with a knockback hold time. EF_TELEPORT_BIT is toggled rather than
        /// set, so each teleport flips it.
        /// </summary>
        public void TeleportPlayer(ICombatEntity player, Vector3 origin, Vector3 angles)
        {
            PlayerState state = player.ps;
            bool spectator = player.Team == Jk2Team.TEAM_SPECTATOR;
            if (!spectator)
            {
                m_Host.TempEntityEvent(EntityEvent.EV_PLAYER_TELEPORT_OUT, state.origin, Vector3.zero, player.EntityNumber);
                m_Host.TempEntityEvent(EntityEvent.EV_PLAYER_TELEPORT_IN, origin, Vector3.zero, player.EntityNumber);
            }

            state.origin = origin + (Vector3.up * WorldMath.Units(1f));
            state.velocity = WorldMath.Forward(angles) * WorldMath.Units(k_TeleportSpeedUnits);
            state.pm_time = k_TeleportHoldTimeMs;
            state.pm_flags |= PmFlags.PMF_TIME_KNOCKBACK;
            state.eFlags ^= EntityFlags.EF_TELEPORT_BIT;
            m_Host.SetClientViewAngle(player, WorldMath.ToViewAngles(angles));
            if (!spectator)
            {
                // The kill box runs after the origin changes, so it checks the destination.
                KillBox(player);
            }

            m_Host.LinkEntity(player);
        }

        private void HurtUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            // Each use toggles between linked and unlinked. The activator is kept only when it is
            // an in-use client and is cleared otherwise.
            self.activator = activator.client != null && activator.client.IsInUse ? activator : EntityRef.None;
            if (self.linked)
            {
                UnlinkEntity(self);
            }
            else
            {
                LinkEntity(self);
            }
        }

        /// <summary>
        /// Damage -1 marks a falling-death trigger. A dead client respawns, a client already
        /// falling is ignored, and any other client is marked falling with a sound but no damage.
        /// Other triggers deal damage at most every 100 ms, or every 1000 ms with spawnflag 16, and
        /// play sound unless spawnflag 4 is set.
        /// </summary>
        private void HurtTouch(WorldEntity self, EntityRef other)
        {
            ICombatEntity client = other.client;
            if (client == null || !m_Host.TakesDamage(client))
            {
                return;
            }

            if (self.timestamp > Time)
            {
                return;
            }

            PlayerState state = client.ps;
            bool killer = self.damage == -1;
            if (killer && client.Health < 1)
            {
                state.fallingToDeath = 0;
                m_Host.Respawn(client);
                return;
            }

            if (killer && state.fallingToDeath != 0)
            {
                return;
            }

            // The timestamp is set before the falling-death branch, which then resets it to 0, so
            // falling-death triggers are never debounced.
            self.timestamp = Time + ((self.spawnflags & 16) != 0 ? 1000 : 100);
            if ((self.spawnflags & 4) == 0 && !killer)
            {
                m_World.PlaySound(client, self.noise_index);
            }

            if (killer)
            {
                // Both times are pushed out only when an earlier otherKillerTime is still in the
                // future.
                if (state.otherKillerTime > Time)
                {
                    state.otherKillerTime = Time + 20000;
                    state.otherKillerDebounceTime = Time + 10000;
                }

                state.fallingToDeath = Time;
                self.timestamp = 0;
                m_Host.PlayEntitySound(client, k_FallingSound);
                return;
            }

            const int dflags = DamageFlags.DAMAGE_NO_PROTECTION;
            bool activatorInUse = self.activator.client != null && self.activator.client.IsInUse;
            // Damage goes to the stored activator when it is an in-use client; otherwise the
            // trigger itself is the attacker.
            DamageClient(client, activatorInUse ? self.activator : (EntityRef)self, self.damage, dflags, MeansOfDeath.MOD_TRIGGER_HURT);
        }

        /// <summary>
        /// Damage 0 defaults to 5. Spawnflag 2 makes the trigger usable as an on/off toggle, and
        /// spawnflag 1 starts it unlinked, so it touches nothing until used.
        /// </summary>
        private void SP_trigger_hurt(WorldEntity self)
        {
            InitTrigger(self);
            self.noise_index = k_HurtSound;
            self.touch = EntityTouch.hurt_touch;
            if (self.damage == 0)
            {
                self.damage = 5;
            }

            self.contents = ContentFlags.CONTENTS_TRIGGER;
            if ((self.spawnflags & 2) != 0)
            {
                self.use = EntityUse.hurt_use;
            }

            if ((self.spawnflags & 1) == 0)
            {
                LinkEntity(self);
            }
            else
            {
                UnlinkEntity(self);
            }
        }

        /// <summary>
        /// Fires targets, then reschedules itself wait plus CRandom() times random seconds later,
        /// so it repeats until a use clears nextthink.
        /// </summary>
        private void FuncTimerThink(WorldEntity self)
        {
            UseTargets(self, self.activator);
            self.think = EntityThink.func_timer_think;
            self.nextthink = Time + (int)(k_MillisecondsPerSecond * (self.wait + (CRandom() * self.random)));
        }

        /// <summary>
        /// Use toggles the timer: a pending think is cancelled, and a stopped timer fires at once
        /// and starts repeating.
        /// </summary>
        private void FuncTimerUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            self.activator = activator;
            if (self.nextthink != 0)
            {
                self.nextthink = 0;
                return;
            }

            FuncTimerThink(self);
        }

        private void SP_func_timer(WorldEntity self)
        {
            self.spawnData.SpawnFloat("random", "1", out self.random);
            self.spawnData.SpawnFloat("wait", "1", out self.wait);
            self.use = EntityUse.func_timer_use;
            self.think = EntityThink.func_timer_think;
            // The defaults (random 1, wait 1) trip this check, so random ends up one frame (0.1 s)
            // below wait.
            if (self.random >= self.wait)
            {
                self.random = self.wait - (k_FrameTime / k_MillisecondsPerSecond);
                Printf($"func_timer at {self.s_origin} has random >= wait");
            }

            // Spawnflag 1 starts the timer 100 ms after spawn, with itself as activator.
            if ((self.spawnflags & 1) != 0)
            {
                self.nextthink = Time + 100;
                self.activator = (EntityRef)self;
            }

            self.svFlags = ServerFlags.SVF_NOCLIENT;
        }

        /// <summary>
        /// Targetname counterpart of FindByClassname with the same resume rule. Matching ignores
        /// case, and entities without a targetname are skipped.
        /// </summary>
        internal WorldEntity Find(WorldEntity from, string match)
        {
            int start = from == null ? 0 : (from.number - 64) + 1;
            for (int i = start; i < m_Entities.Count; i++)
            {
                WorldEntity entity = m_Entities[i];
                if (entity != null && entity.inuse && entity.targetname != null && string.Equals(entity.targetname, match, StringComparison.OrdinalIgnoreCase))
                {
                    return entity;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects up to 32 in-use entities with the name and returns one at random; matches after
        /// the 32nd are never chosen. A null name or no match prints a message and returns null.
        /// </summary>
        internal WorldEntity PickTarget(string targetname)
        {
            if (targetname == null)
            {
                Printf("G_PickTarget called with NULL targetname");
                return null;
            }

            m_Choices.Clear();
            WorldEntity ent = null;
            while (m_Choices.Count < 32)
            {
                ent = Find(ent, targetname);
                if (ent == null)
                {
                    break;
                }

                m_Choices.Add(ent);
            }

            if (m_Choices.Count == 0)
            {
                Printf("G_PickTarget: target " + targetname + " not found");
                return null;
            }

            return m_Choices[m_Random.Next(m_Choices.Count)];
        }

        /// <summary>
        /// Uses every entity whose targetname matches ent.target, with ent as other, and skips ent
        /// itself with a warning.
        /// </summary>
        internal void UseTargets(WorldEntity ent, EntityRef activator)
        {
            if (ent == null || ent.target == null)
            {
                return;
            }

            WorldEntity target = null;
            while ((target = Find(target, ent.target)) != null)
            {
                if (ReferenceEquals(target, ent))
                {
                    Printf("WARNING: Entity used itself.");
                }
                else
                {
                    Use(target, (EntityRef)ent, activator);
                }

                // If a use freed ent, the scan stops, because further targets would be used on
                // behalf of a freed entity.
                if (!ent.inuse)
                {
                    Printf("entity was removed while using targets");
                    return;
                }
            }
        }

        /// <summary>
        /// The special s_VecUp and s_VecDown angles give straight up or down; any other angles give
        /// their forward vector. The angles are zeroed afterward, so the direction remains only in
        /// movedir.
        /// </summary>
        private static void SetMovedir(ref Vector3 angles, out Vector3 movedir)
        {
            if (angles == s_VecUp)
            {
                movedir = Vector3.up;
            }
            else if (angles == s_VecDown)
            {
                movedir = Vector3.down;
            }
            else
            {
                movedir = WorldMath.Forward(angles);
            }

            angles = Vector3.zero;
        }

        /// <summary>
        /// Makes the entity stationary at the origin, with no time, duration or delta left on its
        /// trajectory.
        /// </summary>
        private static void SetOrigin(WorldEntity ent, Vector3 origin)
        {
            ent.pos.trBase = origin;
            ent.pos.trType = TrajectoryType.TR_STATIONARY;
            ent.pos.trTime = 0;
            ent.pos.trDuration = 0;
            ent.pos.trDelta = Vector3.zero;
            ent.currentOrigin = origin;
        }

        private static void SetAngles(WorldEntity ent, Vector3 angles)
        {
            ent.currentAngles = angles;
            ent.s_angles = angles;
            ent.apos.trBase = angles;
        }

        /// <summary>
        /// Every other in-use combat entity whose padded bounds overlap this entity's unpadded box
        /// takes 100000 unprotected telefrag damage from it.
        /// </summary>
        private void KillBox(ICombatEntity ent)
        {
            m_Host.GetBounds(ent, out Vector3 pmMins, out Vector3 pmMaxs);
            Vector3 boxMins = ent.ps.origin + pmMins;
            Vector3 boxMaxs = ent.ps.origin + pmMaxs;

            IReadOnlyList<ICombatEntity> players = m_World.Entities;
            for (int i = 0; i < players.Count; i++)
            {
                ICombatEntity hit = players[i];
                if (ReferenceEquals(hit, ent) || !hit.IsInUse)
                {
                    continue;
                }

                if (!ClientTouchesBox(hit, boxMins, boxMaxs))
                {
                    continue;
                }

                m_World.Damage(new DamageRequest
                {
                    target = hit,
                    attacker = ent,
                    damage = 100000,
                    dflags = DamageFlags.DAMAGE_NO_PROTECTION,
                    mod = MeansOfDeath.MOD_TELEFRAG
                });
            }
        }

        /// <summary>
        /// Needs button bit 32 held and useDelay passed, and sets a 100 ms gap before the next use.
        /// Traces a short line along the view direction from the eye. Hits that miss or report
        /// entity numbers below 1 are ignored, and only entities with a use handler and
        /// SVF_PLAYER_USABLE are used, with the client as other and activator.
        /// </summary>
        public void TryUse(ICombatEntity ent)
        {
            PlayerState state = ent.ps;
            if ((ent.LastCommand.buttons & 32) == 0 || state.useDelay >= Time)
            {
                return;
            }

            state.useDelay = Time + 100;
            Vector3 start = ent.EyePosition;
            PmoveMath.AngleVectors(state.viewangles, out Vector3 forward, out _, out _);
            Vector3 end = start + (forward * 1.6256f);
            PmoveTrace tr = m_World.Trace(start, Vector3.zero, Vector3.zero, end, ent.EntityNumber, 131331);
            if (tr.fraction == 1f || tr.entityNum < 1)
            {
                return;
            }

            // Numbers from 1 to 63 map to no slot, so GetEntity returns null and nothing is used.
            WorldEntity traceEnt = GetEntity(tr.entityNum);
            if (traceEnt != null && traceEnt.use != EntityUse.None && (traceEnt.svFlags & ServerFlags.SVF_PLAYER_USABLE) != 0)
            {
                Use(traceEnt, EntityRef.Client(ent), EntityRef.Client(ent));
            }
        }

        /// <summary>
        /// Null or empty paths play nothing; otherwise the sound plays at SoundOrigin.
        /// </summary>
        private void Sound(WorldEntity ent, string soundPath)
        {
            if (string.IsNullOrEmpty(soundPath))
            {
                return;
            }

            m_Events.PlaySound(SoundOrigin(ent), soundPath);
        }

        /// <summary>
        /// Empty paths become null, and an event is sent only when the value changes; clearing
        /// sends an empty string.
        /// </summary>
        private void SetLoopSound(WorldEntity ent, string soundPath)
        {
            string path = string.IsNullOrEmpty(soundPath) ? null : soundPath;
            if (ent.loopSound == path)
            {
                return;
            }

            ent.loopSound = path;
            m_Events.SetLoopSound(ent.number, path ?? string.Empty);
        }

        /// <summary>
        /// Brush models sound from the center of their bounds offset by the origin; other entities
        /// use the origin itself.
        /// </summary>
        private static Vector3 SoundOrigin(WorldEntity ent)
        {
            if (!ent.bmodel)
            {
                return ent.currentOrigin;
            }

            return ent.currentOrigin + ((ent.mins + ent.maxs) * 0.5f);
        }

        private static Vector3 AbsCenter(WorldEntity ent)
        {
            return (ent.absmin + ent.absmax) * 0.5f;
        }

        /// <summary>
        /// "Effects\Env\Fire.efx" becomes "Effects/Env/Fire.efx", then "Env/Fire.efx", then
        /// "Env/Fire", and finally "env/fire". A null name throws.
        /// </summary>
        private static string EffectName(string fxFile)
        {
            string name = fxFile.Replace('\\', '/').Trim();
            if (name.StartsWith("effects/", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring("effects/".Length);
            }

            if (name.EndsWith(".efx", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - ".efx".Length);
            }

            return name.ToLowerInvariant();
        }

        /// <summary>
        /// Number 64 maps to slot 0; numbers below 64, past the list, or on freed slots return
        /// null.
        /// </summary>
        internal WorldEntity GetEntity(int entityNumber)
        {
            int index = entityNumber - 64;
            if (index < 0 || index >= m_Entities.Count)
            {
                return null;
            }

            WorldEntity entity = m_Entities[index];
            return entity != null && entity.inuse ? entity : null;
        }

        public IDamageableWorldEntity GetWorldEntity(int entityNumber)
        {
            return GetEntity(entityNumber);
        }

        /// <summary>
        /// The previous frame time is saved before the new one is taken. Physics objects that are
        /// not items run through RunItem, and the rest dispatch by type in list order. States are
        /// published only after every entity has run.
        /// </summary>
        public void RunFrame()
        {
            m_PreviousTime = m_FrameTime;
            m_FrameTime = Time;
            for (int i = 0; i < m_Entities.Count; i++)
            {
                WorldEntity ent = m_Entities[i];
                if (ent == null || !ent.inuse)
                {
                    continue;
                }

                if (ent.physicsObject && ent.eType != EntityType.ET_ITEM)
                {
                    RunItem(ent);
                    continue;
                }

                switch (ent.eType)
                {
                    case EntityType.ET_ITEM:
                        RunItem(ent);
                        break;
                    case EntityType.ET_MOVER:
                        RunMover(ent);
                        break;
                    case EntityType.ET_MISSILE:
                        RunMissile(ent);
                        break;
                    default:
                        RunThink(ent);
                        break;
                }
            }

            PublishStates();
            PublishHoldableStates();
        }

        private int Time => m_World.Time;
    }
}
