/*
 * Spawns and runs server-side map entities. SpawnEntitiesFromString turns map records into
 * WorldEntity objects, filters them by gametype and passes each one to a classname routine through
 * CallSpawn. It then links entities that share a team key through FindTeams and logs which
 * classnames were skipped. The spawn routines install think, use, touch, pain and die handlers as
 * enum values, and later frames call back into the handler methods here: the target_* uses, the
 * portable shield, the recharge station and the fx_runner cycle. Slots in m_Entities follow map
 * order, and nextthink deadlines are set relative to Time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public sealed partial class ServerWorldEntities : IGametypeWorldEntities, IServerWorldEntities
    {
        // --- misc_shield_floor_unit ---

        private void ShieldGoSolid(WorldEntity self)
        {
            // Every attempt to go solid costs one health. Blocked attempts retry every 200 ms, so
            // a shield that stays obstructed wears itself down until ShieldRemove ends it at zero.
            self.health--;

            if (self.health <= 0)
            {
                ShieldRemove(self);
                return;
            }

            // A zero-length trace with the shield's own box, ignoring the shield itself, tests for
            // overlap under mask 256. startsolid means something currently occupies the box.
            PmoveTrace tr = m_World.Trace(self.currentOrigin, self.mins, self.maxs, self.currentOrigin,
                self.number, 256);
            if (tr.startsolid)
            {
                // The box is occupied, so the shield stays passable and this same method retries
                // in 200 ms.
                self.nextthink = Time + 200;
                self.think = EntityThink.ShieldGoSolid;
                LinkEntity(self);
                return;
            }

            // The box is clear, so the shield blocks with contents 1, becomes damageable and hands
            // control to ShieldThink one second later. The activate sound and loop start only on
            // this path.
            self.eFlags &= ~128;
            self.contents = 1;
            self.nextthink = Time + 1000;
            self.think = EntityThink.ShieldThink;
            self.takedamage = true;
            LinkEntity(self);

            AddEventSound(self, k_ShieldActivateSound);
            SetLoopSound(self, k_ShieldLoopSound);
        }

        /// <summary>
        /// Drops collision and damage and schedules ShieldGoSolid 200 ms later, so a pass-through
        /// lasts at least that long. Each later attempt to close again costs one health.
        /// </summary>
        private void ShieldGoNotSolid(WorldEntity self)
        {
            self.contents = 0;
            self.eFlags |= k_HolocronModelOffset;
            self.nextthink = Time + 200;
            self.think = EntityThink.ShieldGoSolid;
            self.takedamage = false;
            LinkEntity(self);

            AddEventSound(self, k_ShieldDeactivateSound);
            SetLoopSound(self, null);
        }

        /// <summary>
        /// In gametypes from GT_TEAM upward, any teammate of the placing client opens the shield.
        /// In other gametypes only the placing client does. Other touchers change nothing, and a
        /// shield without parentClient never opens.
        /// </summary>
        private void ShieldTouch(WorldEntity self, EntityRef other)
        {
            // Relies on the Jk2Gametype ordering, in which every team mode compares at or above
            // GT_TEAM.
            if (m_World.Gametype >= Jk2Gametype.GT_TEAM)
            {
                if (self.parentClient != null && other.client != null && OnSameTeam(self.parentClient, other.client))
                {
                    ShieldGoNotSolid(self);
                }
                return;
            }

            if (self.parentClient != null && self.parentClient.EntityNumber == other.Number)
            {
                ShieldGoNotSolid(self);
            }
        }

        private void CreateShield(WorldEntity ent)
        {
            // The first trace measures free height up to 254 units. halfA is that height in whole
            // units, so a fraction of 0.5 gives 127.
            Vector3 origin = ent.currentOrigin;
            Vector3 up = origin + Vector3.up * WorldMath.Units(254f);
            PmoveTrace tr = m_World.Trace(origin, Vector3.zero, Vector3.zero, up,
                ent.number, 769);
            int halfA = (int)(254f * tr.fraction);
            // PlaceShield writes a yaw of 0 or 90. Any nonzero yaw selects the horizontal variant,
            // which decides the axis that PortableShield.PositiveAxis returns.
            bool horiz = (int)ent.s_angles.y != 0;
            Vector3 posAxis = PortableShield.PositiveAxis(horiz) * WorldMath.Units(255f);
            Vector3 pos = origin + posAxis;
            Vector3 neg = origin - posAxis;
            // The sideways traces start at half the measured height (127 >> 1 = 63) and reach up
            // to 255 units each way. halfB and halfC are the free extents along the positive and
            // negative axis.
            Vector3 offset = origin + Vector3.up * WorldMath.Units(halfA >> 1);
            tr = m_World.Trace(offset, Vector3.zero, Vector3.zero, pos, ent.number,
                769);
            int halfB = (int)(255f * tr.fraction);
            tr = m_World.Trace(offset, Vector3.zero, Vector3.zero, neg, ent.number,
                769);
            int halfC = (int)(255f * tr.fraction);

            // Packs the orientation and the three extents into time2. GetBox decodes that same
            // value into the origin and collision box, so anything that reads time2 can rebuild
            // the identical box.
            ent.time2 = PortableShield.Encode(horiz, halfA, halfB, halfC);
            PortableShield.GetBox(ent.time2, origin, out ent.currentOrigin, out ent.mins, out ent.maxs);

            ent.clipmask = 769;
            ent.health = k_ShieldHealth;
            ent.pain = EntityPain.ShieldPain;
            ent.die = EntityDie.ShieldDie;
            ent.touch = EntityTouch.ShieldTouch;

            // The same overlap test as ShieldGoSolid. If the box is occupied, the shield starts
            // passable with a 200 ms retry. Otherwise it starts solid with contents 144 and thinks
            // at once.
            tr = m_World.Trace(ent.currentOrigin, ent.mins, ent.maxs, ent.currentOrigin,
                ent.number, 256);
            if (tr.startsolid)
            {
                ent.contents = 0;
                ent.eFlags |= k_HolocronModelOffset;
                ent.nextthink = Time + 200;
                ent.think = EntityThink.ShieldGoSolid;
                ent.takedamage = false;
                LinkEntity(ent);
            }
            else
            {
                ent.contents = 144;
                ent.nextthink = Time;
                ent.think = EntityThink.ShieldThink;
                ent.takedamage = true;
                LinkEntity(ent);

                AddEventSound(ent, k_ShieldActivateSound);
                SetLoopSound(ent, k_ShieldLoopSound);
            }

            // Runs in both branches. It costs one health, and when the box is clear it replaces
            // contents 144 with 1 and moves nextthink one second out.
            ShieldGoSolid(ent);
        }

        /// <summary>
        /// Returns false without spawning anything when the spot ahead is blocked or the ground
        /// sweep starts in solid. On success the entity exists at once but becomes a shield only
        /// 500 ms later, through CreateShield.
        /// </summary>
        private bool PlaceShield(ICombatEntity playerent)
        {
            PlayerState ps = playerent.ps;
            PmoveMath.AngleVectors(ps.viewangles, out Vector3 forward, out _, out _);
            // Flattens the view direction onto the horizontal plane, so looking up or down does
            // not tilt the placement probe.
            forward.y = 0f;

            Vector3 end = ps.origin + forward * 1.6256f;
            PmoveTrace tr = m_World.Trace(ps.origin, s_ShieldPlaceMins, s_ShieldPlaceMaxs, end,
                playerent.EntityNumber, 769);
            // Reaching less than 90% of the probe distance counts as blocked.
            if (tr.fraction <= 0.9f)
            {
                return false;
            }

            Vector3 origin = tr.endpos;
            // Sweeps the same box down by k_ShieldDropDistance with mask 1 to find ground. A start
            // or full path inside solid rejects the spot.
            end = origin + Vector3.down * k_ShieldDropDistance;
            tr = m_World.Trace(origin, s_ShieldPlaceMins, s_ShieldPlaceMaxs, end,
                playerent.EntityNumber, 1);
            if (tr.startsolid || tr.allsolid)
            {
                return false;
            }

            WorldEntity ent = Spawn();
            // Yaw is 0 when the flattened view runs more along x than z, and 90 otherwise. For
            // example, forward (0.8, 0, 0.6) gives 0 and forward (0.3, 0, 0.95) gives 90.
            ent.s_angles.y = Mathf.Abs(forward.x) > Mathf.Abs(forward.z) ? 0f : 90f;
            ent.think = EntityThink.CreateShield;
            ent.nextthink = Time + 500;
            ent.parentClient = playerent;
            // Stores the placer's team as an int.
            ent.otherEntityNum2 = (int)playerent.Team;

            ent.eType = EntityType.ET_SPECIAL;
            // The classname comes from the item-table entry for HI_SHIELD.
            ent.classname = m_Items[m_Items.FindItemForHoldable(Holdable.HI_SHIELD)].classname;
            ent.contents = 1024;
            ent.touch = EntityTouch.None;
            ent.use = EntityUse.None;

            // Records the ground entity hit by the downward sweep and moves the entity to the end
            // of that sweep.
            ent.groundEntityNum = tr.entityNum;
            SetOrigin(ent, tr.endpos);
            ent.eFlags &= ~128;
            ent.svFlags &= ~1;

            LinkEntity(ent);
            SetHoldableOwner(ent, playerent);
            TrackHoldable(ent);

            AddEventSound(ent, k_ShieldAttachSound);
            return true;
        }

        // --- Entity spawning ---

        public void SpawnEntitiesFromString(IReadOnlyList<MapEntityData> entities)
        {
            // Resets the frame clocks, the entity list and the skip counts before spawning. A null
            // list leaves the world empty and skips team linking and the log.
            m_FrameTime = Time;
            m_PreviousTime = Time;
            m_Entities.Clear();
            m_SkippedClassCounts.Clear();
            if (entities == null)
            {
                return;
            }

            // Pre-fills with nulls so that map record i owns slot i. SpawnGEntityFromSpawnVars
            // fills slots by index and leaves null for anything filtered or rejected, and
            // FindTeams and ResetFlag skip those nulls.
            for (int i = 0; i < entities.Count; i++)
            {
                m_Entities.Add(null);
            }

            int spawned = 0;
            for (int i = 0; i < entities.Count; i++)
            {
                if (SpawnGEntityFromSpawnVars(i, entities[i]))
                {
                    spawned++;
                }
            }

            // Teams are linked only after every record is processed, because members of one team
            // can sit anywhere in the map list.
            FindTeams();
            LogSpawnSummary(spawned, entities.Count);
        }

        /// <summary>
        /// The entity number is 64 plus the map index, so the fourth record (index 3) gets 67.
        /// Returns true only when the entity survives its spawn routine and is still in use.
        /// </summary>
        private bool SpawnGEntityFromSpawnVars(int index, MapEntityData data)
        {
            WorldEntity ent = new WorldEntity
            {
                number = 64 + index,
                inuse = true,
                classname = "noclass",
                spawnData = data
            };
            ParseFields(ent, data);

            // Excluded records are dropped before their slot is filled, so they never appear in
            // m_Entities.
            if (IsExcludedByGametype(data))
            {
                return false;
            }

            // The trajectory base and the current origin both start at the map origin. Spawn
            // routines may move them afterwards.
            ent.pos.trBase = ent.s_origin;
            ent.currentOrigin = ent.s_origin;
            m_Entities[index] = ent;

            // A routine can free its own entity and still return true, as the marker classes and
            // failed setups do. The inuse check catches this and clears the slot, and an entity
            // that is already freed is not freed again.
            if (!CallSpawn(ent) || !ent.inuse)
            {
                if (ent.inuse)
                {
                    FreeEntity(ent);
                }
                m_Entities[index] = null;
                return false;
            }
            return true;
        }

        private static void ParseFields(WorldEntity ent, MapEntityData data)
        {
            // Missing origin or angles become zero. Absent string keys stay null and absent
            // numeric keys read as 0.
            ent.classname = data.classname;
            ent.s_origin = data.origin != null ? data.origin.ToVector3() : Vector3.zero;
            ent.s_angles = data.angles != null ? data.angles.ToVector3() : Vector3.zero;
            ent.spawnflags = data.spawnflags;

            data.SpawnString("target", null, out ent.target);
            data.SpawnString("targetname", null, out ent.targetname);
            data.SpawnString("message", null, out ent.message);
            data.SpawnString("team", null, out ent.team);
            data.SpawnString("roffname", null, out ent.roffname);
            data.SpawnFloat("speed", "0", out ent.speed);
            data.SpawnFloat("wait", "0", out ent.wait);
            data.SpawnFloat("random", "0", out ent.random);
            data.SpawnInt("count", "0", out ent.count);
            data.SpawnInt("health", "0", out ent.health);
            data.SpawnInt("dmg", "0", out ent.damage);
        }

        /// <summary>
        /// Any nonzero flag key excludes the record. notsingle applies only in single player.
        /// notteam applies from GT_TEAM upward and notfree below it. notta applies in every
        /// gametype.
        /// </summary>
        private bool IsExcludedByGametype(MapEntityData data)
        {
            Jk2Gametype gt = m_World.Gametype;

            if (gt == Jk2Gametype.GT_SINGLE_PLAYER && HasFlagKey(data, "notsingle"))
            {
                return true;
            }
            if (HasFlagKey(data, gt >= Jk2Gametype.GT_TEAM ? "notteam" : "notfree"))
            {
                return true;
            }
            if (HasFlagKey(data, "notta"))
            {
                return true;
            }

            // The map's gametype list filters the entity.
            bool validGametype = gt >= Jk2Gametype.GT_FFA && gt <= Jk2Gametype.GT_CTY;
            // When a gametype key is present and the current gametype lies within GT_FFA..GT_CTY,
            // the record is excluded unless the key contains that gametype's s_GametypeNames
            // entry. The test is an ordinal substring search.
            if (data.SpawnString("gametype", null, out string gametypes) && validGametype
                && gametypes.IndexOf(s_GametypeNames[(int)gt], StringComparison.Ordinal) < 0)
            {
                return true;
            }
            return false;
        }

        private static bool HasFlagKey(MapEntityData data, string key)
        {
            // An absent key reads as "0", so a missing flag never excludes.
            data.SpawnInt(key, "0", out int value);
            return value != 0;
        }

        private bool CallSpawn(WorldEntity ent)
        {
            // Item classnames take precedence over the switch below. A nonzero result from
            // FindItem means a known item.
            int item = m_Items.FindItem(ent.classname);
            if (item != 0)
            {
                ItemData data = m_Items[item];
                // Persistent powerups, IT_BAD entries and team items with giTag 0 are counted as
                // skipped and rejected. Every other item goes to SpawnItem.
                if (data.giType == ItemType.IT_PERSISTANT_POWERUP || data.giType == ItemType.IT_BAD
                    || (data.giType == ItemType.IT_TEAM && data.giTag == 0))
                {
                    CountSkipped(ent.classname);
                    return false;
                }
                SpawnItem(ent, item);
                return true;
            }

            // Any other classname is dispatched here. true keeps the entity, and false counts it
            // as skipped so the caller frees it.
            switch (ent.classname)
            {
                // Player spawn points need no setup. They stay as plain entities at their map
                // origin.
                case k_RedPlayerClassname:
                case k_BlueSpawnClassname:
                case k_BluePlayerClassname:
                case k_RedSpawnClassname:
                    return true;

                case "misc_holocron":
                    SP_misc_holocron(ent);
                    return true;

                case "info_jedimaster_start":
                    SP_info_jedimaster_start(ent);
                    return true;

                // Markers / engine-side aux entities with no runtime role.
                case "info_null":
                case "func_group":
                case "misc_model":
                case "misc_G2model":
                    // Frees the entity yet returns true. The caller then sees inuse false and
                    // clears the slot without counting a skip.
                    FreeEntity(ent);
                    return true;

                case "info_camp":
                case "info_notnull":
                case "target_position":
                    // These point entities only need their origin set, so other entities can
                    // locate them.
                    SetOrigin(ent, ent.s_origin);
                    return true;

                // Teleporter destination only.
                case "misc_teleporter_dest":
                    return true;

                case "func_plat":
                    SP_func_plat(ent);
                    return true;
                case "func_button":
                    SP_func_button(ent);
                    return true;
                case k_ForceDoorClassname:
                    SP_func_door(ent);
                    return true;
                case "func_static":
                    SP_func_static(ent);
                    return true;
                case "func_rotating":
                    SP_func_rotating(ent);
                    return true;
                case "func_bobbing":
                    SP_func_bobbing(ent);
                    return true;
                case "func_pendulum":
                    SP_func_pendulum(ent);
                    return true;
                case "func_train":
                    SP_func_train(ent);
                    return true;
                case "func_timer":
                    SP_func_timer(ent);
                    return true;
                case "func_breakable":
                    SP_func_breakable(ent);
                    return true;
                case "func_glass":
                    SP_func_glass(ent);
                    return true;
                case "func_usable":
                    SP_func_usable(ent);
                    return true;
                case "path_corner":
                    SP_path_corner(ent);
                    return true;

                case "trigger_always":
                    SP_trigger_always(ent);
                    return true;
                case "trigger_multiple":
                    SP_trigger_multiple(ent);
                    return true;
                case "trigger_push":
                    SP_trigger_push(ent);
                    return true;
                case "trigger_teleport":
                    SP_trigger_teleport(ent);
                    return true;
                case "trigger_hurt":
                    SP_trigger_hurt(ent);
                    return true;

                case "target_give":
                    // Some target_* classes need only a use handler, because ParseFields has
                    // already read their keys.
                    ent.use = EntityUse.Use_Target_Give;
                    return true;
                case "target_remove_powerups":
                    ent.use = EntityUse.Use_target_remove_powerups;
                    return true;
                case "target_delay":
                    SP_target_delay(ent);
                    return true;
                case "target_speaker":
                    SP_target_speaker(ent);
                    return true;
                case "target_print":
                    ent.use = EntityUse.Use_Target_Print;
                    return true;
                case "target_score":
                    SP_target_score(ent);
                    return true;
                case "target_teleporter":
                    SP_target_teleporter(ent);
                    return true;
                case "target_relay":
                    ent.use = EntityUse.target_relay_use;
                    return true;
                case "target_kill":
                    ent.use = EntityUse.target_kill_use;
                    return true;
                case "target_push":
                    SP_target_push(ent);
                    return true;

                case "misc_shield_floor_unit":
                    SP_misc_shield_floor_unit(ent);
                    return true;
                case "fx_runner":
                    SP_fx_runner(ent);
                    return true;

                default:
                    // Unknown classnames are tallied for the spawn summary.
                    CountSkipped(ent.classname);
                    return false;
            }
        }

        private void FindTeams()
        {
            // Groups in-use entities that share a team key. The first one in map order becomes
            // master, and each later match is pushed to the front of the master's teamchain. For
            // A, B, C in map order, the chain runs A → C → B. The outer loop skips entities for
            // which IsTeamSlave holds.
            for (int i = 0; i < m_Entities.Count; i++)
            {
                WorldEntity from = m_Entities[i];
                if (from == null || !from.inuse || from.team == null || from.IsTeamSlave)
                {
                    continue;
                }
                from.teammaster = from;

                for (int j = i + 1; j < m_Entities.Count; j++)
                {
                    WorldEntity to = m_Entities[j];
                    if (to == null || !to.inuse || to.team == null || to.IsTeamSlave)
                    {
                        continue;
                    }
                    if (!string.Equals(from.team, to.team, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    to.teamchain = from.teamchain;
                    from.teamchain = to;
                    to.teammaster = from;
                    to.flags |= GameEntityFlags.FL_TEAMSLAVE;

                    // Make sure that targets only point at the master.
                    if (to.targetname != null)
                    {
                        // Each named slave hands its targetname to the master. With two named
                        // slaves, only the later one's name stays on the master.
                        from.targetname = to.targetname;
                        to.targetname = null;
                    }
                }
            }
        }

        private void CountSkipped(string classname)
        {
            // TryGetValue leaves count at 0 for a new classname, so its first occurrence stores 1.
            m_SkippedClassCounts.TryGetValue(classname, out int count);
            m_SkippedClassCounts[classname] = count + 1;
        }

        private void LogSpawnSummary(int spawned, int total)
        {
            StringBuilder skipped = new StringBuilder();
            foreach (KeyValuePair<string, int> entry in m_SkippedClassCounts)
            {
                // Builds entries such as "name x3" separated by commas. The log prints "keine"
                // when nothing was skipped.
                skipped.Append(skipped.Length > 0 ? ", " : string.Empty).Append(entry.Key).Append(" x").Append(entry.Value);
            }
            Debug.Log($"[ServerWorldEntities] {spawned} von {total} Map-Entities gespawnt; "
                      + $"ohne Spawn-Funktion im Port: {(skipped.Length > 0 ? skipped.ToString() : "keine")}");
        }

        // --- target_* behaviors ---

        private void UseTargetGive(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            // Needs a client activator and a target key. Every targeted entity that holds an item
            // is handed to the activator through TouchItem.
            if (activator.client == null || ent.target == null)
            {
                return;
            }
            WorldEntity t = null;
            // Find resumes after the previous match and returns null after the last one, which
            // ends the loop.
            while ((t = Find(t, ent.target)) != null)
            {
                if (t.item == 0)
                {
                    continue;
                }
                // A targeted item waits hidden (FinishSpawningItem), and TouchItem skips hidden
                // items; the given one is shown for the touch and unlinked again below.
                t.eFlags &= ~EntityFlags.EF_NODRAW;
                TouchItem(t, activator);
                // After the touch, clears any scheduled think and unlinks the item from the world.
                t.nextthink = 0;
                UnlinkEntity(t);
            }
        }

        private void UseTargetRemovePowerups(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            if (activator.client == null)
            {
                return;
            }
            // Returns a carried flag first, then zeroes every powerup slot of the activator.
            ReturnCarriedFlag(activator.client);
            int[] powerups = activator.client.ps.powerups;
            Array.Clear(powerups, 0, powerups.Length);
        }

        private void ThinkTargetDelay(WorldEntity ent)
        {
            // Fires targets with the activator recorded by UseTargetDelay, not with whatever
            // triggered this think.
            UseTargets(ent, ent.activator);
        }

        private void UseTargetDelay(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            // With spawnflag 1, further uses do not restart a pending delay. Without it, every use
            // reschedules the firing.
            if (ent.nextthink > Time && (ent.spawnflags & 1) != 0)
            {
                return;
            }
            // The delay in seconds is wait + random * CRandom(), converted with
            // k_MillisecondsPerSecond. With wait 1, random 0.5 and CRandom 0.4, that is 1.2
            // seconds.
            ent.nextthink = Time + (int)((ent.wait + ent.random * CRandom()) * k_MillisecondsPerSecond);
            ent.think = EntityThink.Think_Target_Delay;
            ent.activator = activator;
        }

        private static void SP_target_delay(WorldEntity ent)
        {
            // A delay key takes precedence over wait, and wait defaults to 1 when neither is
            // present. An explicit 0 is raised to 1.
            if (!ent.spawnData.SpawnFloat("delay", "0", out ent.wait))
            {
                ent.spawnData.SpawnFloat("wait", "1", out ent.wait);
            }
            if (ent.wait == 0f)
            {
                ent.wait = 1f;
            }
            ent.use = EntityUse.Use_Target_Delay;
        }

        private void UseTargetScore(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            if (activator.client != null)
            {
                m_Host.AddScore(activator.client, ent.count);
            }
        }

        private static void SP_target_score(WorldEntity ent)
        {
            // A count of 0 means one point per use.
            if (ent.count == 0)
            {
                ent.count = 1;
            }
            ent.use = EntityUse.Use_Target_Score;
        }

        private void UseTargetPrint(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            const int mode = 3;

            // With spawnflag 4 and a client activator, only that client gets the message.
            if (activator.client != null && (ent.spawnflags & 4) != 0)
            {
                m_Host.SendPrint(activator.client, ent.message, true);
                return;
            }

            // When flag 1 or 2 is set, only red players (flag 1) or blue players (flag 2) receive
            // the message. Otherwise every in-use entity in m_World.Entities does.
            bool all = (ent.spawnflags & mode) != 0;
            IReadOnlyList<ICombatEntity> players = m_World.Entities;
            for (int i = 0; i < players.Count; i++)
            {
                ICombatEntity client = players[i];
                if (client == null || !client.IsInUse)
                {
                    continue;
                }
                bool wanted = all
                    ? (((ent.spawnflags & 1) != 0 && client.Team == Jk2Team.TEAM_RED)
                       || ((ent.spawnflags & 2) != 0 && client.Team == Jk2Team.TEAM_BLUE))
                    : true;
                if (wanted)
                {
                    m_Host.SendPrint(client, ent.message, true);
                }
            }
        }

        private void UseTargetSpeaker(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            // Flags 1 or 2 make each use toggle the loop: a silent speaker starts noise_index and
            // a playing one stops.
            if ((ent.spawnflags & 3) != 0)
            {
                SetLoopSound(ent, string.IsNullOrEmpty(ent.loopSound) ? ent.noise_index : null);
                return;
            }
            // Flag 8 plays only to the activating client and nothing happens without one. Flag 4
            // plays globally. Otherwise the sound plays at the speaker.
            if ((ent.spawnflags & 8) != 0)
            {
                if (activator.client != null)
                {
                    m_World.PlaySound(activator.client, ent.noise_index);
                }
                return;
            }
            if ((ent.spawnflags & 4) != 0)
            {
                m_Events.PlayGlobalSound(ent.noise_index);
                return;
            }
            Sound(ent, ent.noise_index);
        }

        private void SP_target_speaker(WorldEntity ent)
        {
            ent.spawnData.SpawnFloat("wait", "0", out ent.wait);
            ent.spawnData.SpawnFloat("random", "0", out ent.random);

            // A missing noise key frees the speaker.
            if (!ent.spawnData.SpawnString("noise", "NOSOUND", out string noise))
            {
                Printf($"target_speaker without a noise key at {ent.s_origin}");
                FreeEntity(ent);
                return;
            }
            // A leading '*' switches the speaker to activator-only playback through flag 8.
            if (noise.Length > 0 && noise[0] == '*')
            {
                ent.spawnflags |= 8;
            }

            ent.noise_index = noise;
            ent.eType = EntityType.ET_SPEAKER;
            ent.isReplicated = true;
            ent.use = EntityUse.Use_Target_Speaker;

            if ((ent.spawnflags & 4) != 0)
            {
                ent.svFlags |= 32;
            }

            SetOrigin(ent, ent.s_origin);
            LinkEntity(ent);

            // Flag 1 starts the loop at spawn, so the first use stops it.
            if ((ent.spawnflags & 1) != 0)
            {
                SetLoopSound(ent, noise);
            }
        }

        private void TargetTeleporterUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            if (activator.client == null)
            {
                return;
            }
            // Only client activators teleport, and they take the destination's map origin and
            // angles.
            WorldEntity destination = PickTarget(self.target);
            if (destination == null)
            {
                Printf("Couldn't find teleporter destination");
                return;
            }
            TeleportPlayer(activator.client, destination.s_origin, destination.s_angles);
        }

        private static void SP_target_teleporter(WorldEntity self)
        {
            if (self.targetname == null)
            {
                // Only warns. The use handler is installed even without a targetname.
                Printf($"untargeted {self.classname} at {self.s_origin}");
            }
            self.use = EntityUse.target_teleporter_use;
        }

        private void TargetRelayUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            ICombatEntity client = activator.client;
            // Flag 1 limits the relay to red clients and flag 2 to blue clients. Non-client
            // activators pass both checks.
            if ((self.spawnflags & 1) != 0 && client != null && client.Team != Jk2Team.TEAM_RED)
            {
                return;
            }
            if ((self.spawnflags & 2) != 0 && client != null && client.Team != Jk2Team.TEAM_BLUE)
            {
                return;
            }

            // Flag 4 uses a single target chosen by PickTarget and passes the relay as other.
            // Otherwise every target is used.
            if ((self.spawnflags & 4) != 0)
            {
                WorldEntity destination = PickTarget(self.target);
                if (destination != null)
                {
                    Use(destination, (EntityRef)self, activator);
                }
                return;
            }
            UseTargets(self, activator);
        }

        private void TargetKillUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            if (activator.client != null)
            {
                // Applies 100000 damage with dflags 8, MOD_TELEFRAG and no attacker.
                DamageClient(activator.client, EntityRef.None, 100000, 8, MeansOfDeath.MOD_TELEFRAG);
            }
        }

        // --- misc ents ---

        // Recharge station (check_recharge).
        private void CheckRecharge(WorldEntity ent)
        {
            // The loop stops once fly_sound_debounce_time has passed, which happens when
            // ShieldPowerConverterUse is no longer refreshing it.
            if (ent.fly_sound_debounce_time < Time)
            {
                SetLoopSound(ent, null);
            }

            // Each tick restores one unit until the capacity in boltpoint4 is reached, and ticks
            // are bolt_Head ms apart. At 100 ms, an empty 50-unit station refills in 5 seconds.
            if (ent.count < ent.boltpoint4)
            {
                ent.count++;
            }

            ent.think = EntityThink.check_recharge;
            ent.nextthink = Time + ent.bolt_Head;
        }

        // Power converter (shield_power_converter_use).
        private void ShieldPowerConverterUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            ICombatEntity client = activator.client;
            if (client == null)
            {
                return;
            }

            bool done = true;
            // Transfers run at most once per 100 ms, gated by setTime.
            if (self.setTime < Time)
            {
                SetLoopSound(self, k_ShieldRunSound);
                self.setTime = Time + 100;

                int[] stats = client.ps.stats;
                // Transfers at most 2 per tick and never more than the station's count. With
                // stats[8] 100, stats[5] 97 and count 1, dif is 1 and the station empties.
                int sheild = stats[8] - stats[5];
                if (sheild > 0)
                {
                    int dif = Mathf.Min(Mathf.Min(sheild, 2), self.count);
                    self.count -= dif;
                    if (self.count <= 0)
                    {
                        // Resetting setTime to 0 lets the branch below play the done sound and
                        // start the cooldown in this same call.
                        self.setTime = 0;
                    }
                    done = false;
                    self.fly_sound_debounce_time = Time + 50;
                    stats[5] += dif;
                }
            }

            // The loop is always cleared here. The done sound and a cooldown of bolt_Head + 100 ms
            // apply only when setTime is already past, as it is after the station empties. A call
            // that set setTime to Time + 100 just above only stops the loop.
            if (done || self.count <= 0)
            {
                if (!string.IsNullOrEmpty(self.loopSound) && self.setTime < Time)
                {
                    Sound(self, k_ShieldDoneSound);
                }
                SetLoopSound(self, null);
                if (self.setTime < Time)
                {
                    self.setTime = Time + self.bolt_Head + 100;
                }
            }
        }

        private void SP_misc_shield_floor_unit(WorldEntity ent)
        {
            // Exists only in GT_CTF and GT_CTY and is freed in other gametypes.
            if (m_World.Gametype != Jk2Gametype.GT_CTF && m_World.Gametype != Jk2Gametype.GT_CTY)
            {
                FreeEntity(ent);
                return;
            }

            float mins = WorldMath.Units(k_ItemHeightUnits);
            ent.mins = new Vector3(-mins, 0f, -mins);
            ent.maxs = new Vector3(mins, WorldMath.Units(40), mins);

            // A unit that cannot settle onto the floor is freed.
            if (!DropToFloor(ent))
            {
                Printf($"SP_misc_shield_floor_unit: misc_shield_floor_unit startsolid at {ent.s_origin}");
                FreeEntity(ent);
                return;
            }

            if (ent.health == 0)
            {
                ent.health = k_RespawnHoldable;
            }

            ent.eFlags = 0;
            ent.svFlags |= 16;
            ent.contents = 1;
            ent.clipmask = 1;

            ent.isReplicated = true;

            // Capacity defaults to 50 and chargerate to k_StationRechargeTimeMs. boltpoint4 keeps
            // the full capacity for CheckRecharge.
            ent.spawnData.SpawnInt("count", "0", out ent.count);
            if (ent.count == 0)
            {
                ent.count = 50;
            }
            ent.spawnData.SpawnInt("chargerate", "0", out ent.bolt_Head);
            if (ent.bolt_Head == 0)
            {
                ent.bolt_Head = k_StationRechargeTimeMs;
            }
            ent.boltpoint4 = ent.count;

            ent.think = EntityThink.check_recharge;
            // The first tick uses k_StationRechargeTimeMs even when a chargerate is given. Later
            // ticks use bolt_Head.
            ent.nextthink = Time + k_StationRechargeTimeMs;
            ent.use = EntityUse.shield_power_converter_use;

            ent.apos.trBase = ent.s_angles;
            LinkEntity(ent);
        }

        private bool DropToFloor(WorldEntity ent)
        {
            // Sweeps the box down up to 4096 units from slightly above the origin. startsolid
            // fails and leaves the entity untouched. On success s_origin holds the raised start
            // and the entity is placed at the sweep's end.
            float up = WorldMath.Units(0.1f);
            Vector3 start = ent.s_origin + Vector3.up * up;
            Vector3 end = ent.maxs - Vector3.up * up;
            Vector3 bottom = start + Vector3.down * WorldMath.Units(4096f);

            PmoveTrace tr = m_World.Trace(start, ent.mins, end, bottom, ent.number, 1);
            if (tr.startsolid)
            {
                return false;
            }

            ent.s_origin = start;
            ent.groundEntityNum = tr.entityNum;
            SetOrigin(ent, tr.endpos);
            return true;
        }

        private void FxRunnerThink(WorldEntity ent)
        {
            // Uses movedir when FxRunnerLink aimed it at an fxTarget, and the forward vector of
            // the angles otherwise.
            Vector3 forward = ent.movedir != Vector3.zero ? ent.movedir : WorldMath.Forward(ent.s_angles);
            m_World.PlayEffect(ent.fxFile, ent.currentOrigin, forward);

            ent.think = EntityThink.fx_runner_think;
            // The next play is delay plus a random share of random, in ms. With delay 400 and
            // random 200, a RandomFloat of 0.5 gives 500 ms.
            ent.nextthink = Time + ent.delay + (int)(RandomFloat() * ent.random);

            if (ent.target != null)
            {
                UseTargets(ent, (EntityRef)ent);
            }
        }

        private void FxRunnerUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            // Flag 2 makes the runner one-shot: each use plays the effect once and leaves
            // nextthink at -1.
            if ((self.spawnflags & 2) != 0)
            {
                FxRunnerThink(self);
                self.nextthink = -1;
                if (self.target != null)
                {
                    UseTargets(self, (EntityRef)self);
                }
                return;
            }

            self.think = EntityThink.fx_runner_think;
            // Otherwise each use toggles the runner. nextthink -1 means idle, so the effect plays
            // now and the cycle reschedules itself. Any other value turns the cycle off.
            if (self.nextthink == -1)
            {
                FxRunnerThink(self);
            }
            else
            {
                self.nextthink = -1;
            }
        }

        private void FxRunnerLink(WorldEntity ent)
        {
            // roffname holds fxTarget from SP_fx_runner, and the effect is aimed from this runner
            // toward that entity's origin.
            if (!string.IsNullOrEmpty(ent.roffname))
            {
                WorldEntity pointEnt = Find(null, ent.roffname);
                if (pointEnt == null)
                {
                    Printf("fx_runner_link: target specified but not found: " + ent.roffname);
                }
                else
                {
                    ent.movedir = (pointEnt.s_origin - ent.s_origin).normalized;
                }
            }

            // A target key that matches nothing only triggers a warning.
            if (ent.target != null && Find(null, ent.target) == null)
            {
                Printf("fx_runner_link: target was specified but is not valid: " + ent.target);
            }

            SetAngles(ent, ent.s_angles);

            // Flags 1 or 2 start idle and wait for a use. Otherwise the first play comes 100 ms
            // after linking.
            if ((ent.spawnflags & 3) != 0)
            {
                ent.nextthink = -1;
                return;
            }

            ent.think = EntityThink.fx_runner_think;
            ent.nextthink = Time + 100;
        }

        private void SP_fx_runner(WorldEntity ent)
        {
            // delay defaults to 400 ms, and zero angles become pitch -90.
            ent.spawnData.SpawnInt("delay", "400", out ent.delay);
            ent.spawnData.SpawnFloat("random", "0", out ent.random);

            if (ent.s_angles == Vector3.zero)
            {
                ent.s_angles = new Vector3(-90f, 0f, 0f);
            }

            // Only a named runner can be toggled by use.
            if (ent.targetname != null)
            {
                ent.use = EntityUse.fx_runner_use;
            }
            ent.spawnData.SpawnString("fxFile", string.Empty, out string fxFile);
            ent.spawnData.SpawnString("fxTarget", string.Empty, out ent.roffname);

            // A runner without fxFile is freed.
            if (string.IsNullOrEmpty(fxFile))
            {
                Printf($"fx_runner {ent.targetname} at {ent.s_origin} has no fxFile specified");
                FreeEntity(ent);
                return;
            }

            ent.fxFile = EffectName(fxFile);
            // Linking is deferred by k_TriggerAlwaysDelayMs. The Find calls in FxRunnerLink
            // therefore run after every map entity has spawned.
            ent.think = EntityThink.fx_runner_link;
            ent.nextthink = Time + k_TriggerAlwaysDelayMs;

            SetOrigin(ent, ent.s_origin);
            // The runner gets a cube 16 units wide centred on its origin.
            float size = WorldMath.Units(8f);
            ent.maxs = new Vector3(size, size, size);
            ent.mins = -ent.maxs;

            LinkEntity(ent);
        }

        private int PickupTeam(WorldEntity ent, ICombatEntity other)
        {
            Jk2Team team;
            // Only the three flag classnames map to a team. Any other classname, or a missing
            // host, yields 0.
            switch (ent.classname)
            {
                case k_RedFlagClassname:
                    team = Jk2Team.TEAM_RED;
                    break;
                case k_BlueFlagClassname:
                    team = Jk2Team.TEAM_BLUE;
                    break;
                case k_NeutralFlagClassname:
                    team = Jk2Team.TEAM_FREE;
                    break;
                default:
                    return 0;
            }

            IGametypeWorldHost host = GametypeHost;
            if (host == null)
            {
                return 0;
            }
            bool isDroppedFlag = (ent.flags & GameEntityFlags.FL_DROPPED_ITEM) != 0;
            // The host decides from the dropped state, the current position and the base position.
            return host.PickupTeam(new FlagEntityInfo(isDroppedFlag, ent.currentOrigin, ent.pos.trBase), other, team);
        }

        private void TeamDroppedFlagThink(WorldEntity ent)
        {
            IGametypeWorldHost host = GametypeHost;
            if (host == null)
            {
                // Without a gametype host, a dropped flag is freed on its first think.
                FreeEntity(ent);
                return;
            }
            host.DroppedFlagThink(m_Items[ent.item].giTag);
        }

        /// <summary>
        /// Handles every in-use entity with the team's flag classname. Dropped copies are freed and
        /// base flag items are respawned. origin receives the base of the last one respawned, and
        /// the result is false for an unknown team or when no base flag exists.
        /// </summary>
        public bool ResetFlag(Jk2Team team, out Vector3 origin)
        {
            origin = default;
            string flagClassname = FlagClassname(team);
            if (flagClassname == null)
            {
                return false;
            }

            bool restored = false;
            for (int i = 0; i < m_Entities.Count; i++)
            {
                WorldEntity ent = m_Entities[i];
                if (ent == null || !ent.inuse || !string.Equals(ent.classname, flagClassname, StringComparison.Ordinal))
                {
                    continue;
                }
                if ((ent.flags & GameEntityFlags.FL_DROPPED_ITEM) != 0)
                {
                    FreeEntity(ent);
                }
                else if (ent.eType == EntityType.ET_ITEM)
                {
                    restored = true;
                    RespawnItem(ent);
                    origin = ent.pos.trBase;
                }
            }
            return restored;
        }
    }
}
