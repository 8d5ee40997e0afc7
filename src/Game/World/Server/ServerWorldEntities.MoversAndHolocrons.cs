/*
 * Builds and runs brush movers (plats, buttons, trains that follow path corners, and static,
 * rotating, bobbing and pendulum brushes), throws items and weapons out of players, lets force
 * push and pull toggle doors, publishes sentry-like holdable state and runs holocron pickup, carry
 * and return. Spawners read map keys, fill in trajectories, and call SetBrushModel and InitMover;
 * later behaviour runs through the think, touch, reached and blocked callbacks they assign. Times
 * are in milliseconds measured against Time, and map distances go through WorldMath.Units or
 * k_LinkPad. Holocrons use enemy as the carrier, pos2.x as a held marker, pos2.y as a hold
 * deadline and s_origin2 as their home position.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Server {
    /// <summary>Server entity spawners, think callbacks, and lifecycle.</summary>
    public sealed partial class ServerWorldEntities : IGametypeWorldEntities, IServerWorldEntities {
        // -------------------------- movers --------------------------

        private void SP_func_plat(WorldEntity ent) {
            // Sounds are read before any keys so a plat gets its mover sounds even if later keys
            // are absent.
            ReadMoverSounds(ent);
            // Plats never turn, so any map angles are discarded.
            ent.s_angles = Vector3.zero;

            // Defaults are 200 for speed, 2 for damage, 8 for lip and 0 for delay. The wait is one
            // second, stored in milliseconds.
            ent.spawnData.SpawnFloat("speed", "200", out ent.speed);
            ent.spawnData.SpawnInt("dmg", "2", out ent.damage);
            ent.spawnData.SpawnFloat("lip", "8", out float lip);
            ent.spawnData.SpawnInt("delay", "0", out ent.delay);
            ent.wait = k_MillisecondsPerSecond;

            // This must come before the height calculation, because the default travel reads mins
            // and maxs from the brush model.
            SetBrushModel(ent);

            // A height key overrides the default travel of the brush height minus the lip.
            float height = ent.spawnData.SpawnFloat("height", "0", out float heightUnits)
                ? WorldMath.Units(heightUnits)
                : ent.maxs.y - ent.mins.y - WorldMath.Units(lip);

            // pos1 lies below pos2 by the travel height.
            ent.pos2 = ent.s_origin;
            // With no height key, a brush 64 units tall and the default lip of 8 gives 56 units of
            // travel. pos2 (the spawn origin) is the top, and pos1 is 56 units below it.
            ent.pos1 = ent.pos2 + Vector3.down * height;

            // The touch and blocked callbacks are assigned after InitMover so they are the ones
            // left in place.
            InitMover(ent);
            ent.touch = EntityTouch.Touch_Plat;
            ent.blocked = EntityBlocked.Blocked_Door;
            // The plat is its own parent, which is presumably how SpawnPlatTrigger and Touch_Plat
            // find the mover.
            ent.parent = ent;

            // Plats triggered by name don't get a trigger of their own.
            if (ent.targetname == null) {
                // The separate trigger volume lets touching near the plat start it.
                SpawnPlatTrigger(ent);
            }
        }

        /// <summary>
        /// Only clients press a button, and only while it rests at pos1. A button that is moving or
        /// already pressed ignores touches.
        /// </summary>
        private void TouchButton(WorldEntity ent, EntityRef other) {
            if (other.client != null && ent.moverState == MoverState.MOVER_POS1) {
                UseBinaryMover(ent, other, other);
            }
        }

        private void SP_func_button(WorldEntity ent) {
            // This sound is always used. No map key overrides it here.
            ent.sound1to2 = "sound/movers/switches/switch3.wav";

            // A speed left at 0 by the map becomes 40.
            if (ent.speed == 0f) {
                ent.speed = 40f;
            }

            // The wait is given in seconds: 0 becomes 1, and then it is scaled, so a map wait of 2
            // becomes 2000 ms.
            if (ent.wait == 0f) {
                ent.wait = 1f;
            }

            ent.wait *= k_MillisecondsPerSecond;

            // pos1 is taken from the spawn origin before SetBrushModel runs.
            ent.pos1 = ent.s_origin;
            SetBrushModel(ent);

            ent.spawnData.SpawnFloat("lip", "4", out float lip);
            // Turns the map angles into the direction of travel. pos2 is pos1 moved along that
            // direction by MoveDistance, with the lip (default 4) held back.
            SetMovedir(ref ent.s_angles, out ent.movedir);
            ent.pos2 = ent.pos1 + ent.movedir * MoveDistance(ent, lip);

            // Shootable buttons take damage; the rest are pressed by touch.
            if (ent.health != 0) {
                // Any non-zero health makes the button shootable instead of touchable, so it never
                // gets Touch_Button.
                ent.takedamage = true;
            } else {
                ent.touch = EntityTouch.Touch_Button;
            }

            // InitMover runs last, after pos1, pos2 and the touch or damage setup are in place.
            InitMover(ent);
        }

        /// <summary>
        /// Runs after a corner's wait ends. Restarting trTime at Time gives the leg its full
        /// trDuration from this moment, and TR_LINEAR_STOP replaces the TR_STATIONARY hold set in
        /// ReachedTrain.
        /// </summary>
        private void ThinkBeginMoving(WorldEntity ent) {
            ent.pos.trTime = Time;
            ent.pos.trType = TrajectoryType.TR_LINEAR_STOP;
        }

        /// <summary>
        /// Called when a train reaches a corner, and once at setup. nextTrain is the corner just
        /// reached; its own nextTrain is where the next leg ends.
        /// </summary>
        private void ReachedTrain(WorldEntity ent) {
            WorldEntity next = ent.nextTrain;
            // A corner with no following corner means the train stops where it is.
            if (next == null || next.nextTrain == null) {
                return; // just stop
            }

            // Fire all other targets of the reached corner.
            UseTargets(next, EntityRef.None);

            // Set the new trajectory.
            ent.nextTrain = next.nextTrain;
            // The new leg runs from the reached corner to that corner's successor.
            ent.pos1 = next.s_origin;
            ent.pos2 = next.nextTrain.s_origin;

            // The corner's speed overrides the train's own.
            float speed = next.speed != 0f ? next.speed : ent.speed;
            // Speeds below 1 are raised to 1 to keep the duration finite.
            if (speed < 1f) {
                speed = 1f;
            }

            // Converts the distance back to map units, then to milliseconds: 256 units at speed
            // 100 gives 2560 ms. A zero-length leg would give 0, so the duration is raised to at
            // least 1.
            float lengthUnits = (ent.pos2 - ent.pos1).magnitude / k_LinkPad;
            ent.pos.trDuration = (int)(lengthUnits * k_MillisecondsPerSecond / speed);
            if (ent.pos.trDuration <= 0) {
                ent.pos.trDuration = 1;
            }

            // The loop sound comes from the corner, not from the train.
            SetLoopSound(ent, next.soundLoop);
            // Starts the leg from pos1 toward pos2 at the current time.
            SetMoverState(ent, MoverState.MOVER_1TO2, Time);

            // If there is a wait at the corner, hold still until it passes.
            if (next.wait != 0f) {
                // The corner's wait is in seconds. The train sits still until Think_BeginMoving
                // restarts the leg clock.
                ent.nextthink = Time + (int)(next.wait * k_MillisecondsPerSecond);
                ent.think = EntityThink.Think_BeginMoving;
                ent.pos.trType = TrajectoryType.TR_STATIONARY;
            }
        }

        /// <summary>Links all the path corners together once every entity has spawned.</summary>
        private void ThinkSetupTrainTargets(WorldEntity ent) {
            // The train's target names the first corner. That corner also ends the walk below when
            // the chain comes back around to it.
            ent.nextTrain = Find(null, ent.target);
            if (ent.nextTrain == null) {
                Printf($"func_train at {ent.absmin} with an unfound target");
                return;
            }

            WorldEntity start = null;
            WorldEntity next;
            // Follows the corners from the first one, linking each to its successor, and stops
            // when a successor is the first corner again.
            for (WorldEntity path = ent.nextTrain; path != start; path = next) {
                if (start == null) {
                    start = path;
                }

                // Each failure below prints a message and returns before ReachedTrain, so the
                // train never starts moving.
                if (path.target == null) {
                    Printf($"Train corner at {path.s_origin} without a target");
                    return;
                }

                // Find a path_corner among the targets; there may also be other
                // targets that get fired when the corner is reached.
                next = null;
                // Find continues from the previous match. This returns the first entity with the
                // target name whose classname is path_corner, skipping any other targets.
                do {
                    next = Find(next, path.target);
                    if (next == null) {
                        Printf($"Train corner at {path.s_origin} without a target path_corner");
                        return;
                    }
                } while (next.classname != "path_corner");

                path.nextTrain = next;
            }

            // Start the train moving from the first corner.
            ReachedTrain(ent);
        }

        /// <summary>
        /// A corner without a targetname can't be found by any train, so it is freed.
        /// </summary>
        private void SP_path_corner(WorldEntity self) {
            if (self.targetname == null) {
                Printf($"path_corner with no targetname at {self.s_origin}");
                FreeEntity(self);
            }
        }

        /// <summary>
        /// Sets train defaults, then waits 100 ms before linking corners.
        /// </summary>
        private void SP_func_train(WorldEntity self) {
            self.s_angles = Vector3.zero;

            // Spawnflag 4 removes crush damage entirely; otherwise a damage of 0 becomes 2.
            if ((self.spawnflags & 4) != 0) {
                self.damage = 0;
            } else if (self.damage == 0) {
                self.damage = 2;
            }

            if (self.speed == 0f) {
                self.speed = k_DefaultMoverSpeed;
            }

            // A train without a target is freed before any brush model or mover setup happens.
            if (self.target == null) {
                Printf($"func_train without a target at {self.s_origin}");
                FreeEntity(self);
                return;
            }

            SetBrushModel(self);
            InitMover(self);

            // Reached_Train runs ReachedTrain each time a leg ends.
            self.reached = EntityReached.Reached_Train;

            // Corners can't be linked until all entities have spawned.
            self.nextthink = Time + 100;
            // Think_SetupTrainTargets later links the corners and starts the first leg.
            self.think = EntityThink.Think_SetupTrainTargets;
        }

        /// <summary>
        /// A static brush is a mover that never moves. Its trajectory base and current origin are
        /// pinned to the spawn origin after InitMover.
        /// </summary>
        private void SP_func_static(WorldEntity ent) {
            SetBrushModel(ent);
            InitMover(ent);
            ent.pos.trBase = ent.s_origin;
            ent.currentOrigin = ent.s_origin;
        }

        /// <summary>
        /// A speed of 0 falls back to the shared default mover speed, in degrees per second of
        /// angular change.
        /// </summary>
        private void SP_func_rotating(WorldEntity ent) {
            if (ent.speed == 0f) {
                ent.speed = k_DefaultMoverSpeed;
            }

            // Spawnflags choose the rotation axis.
            ent.apos.trType = TrajectoryType.TR_LINEAR;
            // Spawnflag 4 is checked before 8, so if both are set the z component gets the speed.
            // With neither set, y turns.
            if ((ent.spawnflags & 4) != 0) {
                ent.apos.trDelta.z = ent.speed;
            } else if ((ent.spawnflags & 8) != 0) {
                ent.apos.trDelta.x = ent.speed;
            } else {
                ent.apos.trDelta.y = ent.speed;
            }

            // A damage of 0 becomes 2.
            if (ent.damage == 0) {
                ent.damage = 2;
            }

            SetBrushModel(ent);
            InitMover(ent);

            // The angles are copied from apos.trBase as InitMover left it, while the origin comes
            // from the spawn origin.
            ent.pos.trBase = ent.s_origin;
            ent.currentOrigin = ent.pos.trBase;
            ent.currentAngles = ent.apos.trBase;

            // Linked explicitly so the rotating brush is in the world straight away.
            LinkEntity(ent);
        }

        /// <summary>
        /// Keys default to 4 for speed, 32 units for height, 2 for damage and 0 for phase. Here
        /// speed is the bob period in seconds.
        /// </summary>
        private void SP_func_bobbing(WorldEntity ent) {
            ent.spawnData.SpawnFloat("speed", "4", out ent.speed);
            ent.spawnData.SpawnFloat("height", "32", out float heightUnits);
            ent.spawnData.SpawnInt("dmg", "2", out ent.damage);
            ent.spawnData.SpawnFloat("phase", "0", out float phase);

            SetBrushModel(ent);
            InitMover(ent);

            ent.pos.trBase = ent.s_origin;
            ent.currentOrigin = ent.s_origin;

            // A speed of 4 gives a 4000 ms cycle. Phase is a fraction of the cycle used as the
            // start time, so 0.25 gives trTime 1000 and offsets this bobber from others with the
            // same period.
            ent.pos.trDuration = (int)(ent.speed * k_MillisecondsPerSecond);
            ent.pos.trTime = (int)(ent.pos.trDuration * phase);
            ent.pos.trType = TrajectoryType.TR_SINE;

            // Spawnflags choose the bobbing axis.
            float height = WorldMath.Units(heightUnits);
            // Flag 1 is checked before flag 2. The flagged value sets the first or second argument
            // of ToUnityDirection, and with neither flag set it sets the third.
            if ((ent.spawnflags & 1) != 0) {
                ent.pos.trDelta = WorldMath.ToUnityDirection(height, 0f, 0f);
            } else if ((ent.spawnflags & 2) != 0) {
                ent.pos.trDelta = WorldMath.ToUnityDirection(0f, height, 0f);
            } else {
                ent.pos.trDelta = WorldMath.ToUnityDirection(0f, 0f, height);
            }
        }

        /// <summary>
        /// The speed key here is the swing amplitude in degrees, default 30, and not a rate.
        /// </summary>
        private void SP_func_pendulum(WorldEntity ent) {
            ent.spawnData.SpawnFloat("speed", "30", out float speed);
            ent.spawnData.SpawnInt("dmg", "2", out ent.damage);
            ent.spawnData.SpawnFloat("phase", "0", out float phase);

            SetBrushModel(ent);

            // The swing period follows from the pendulum length.
            float length = Mathf.Max(Mathf.Abs(ent.mins.y) / k_LinkPad, 8f);
            // With gravity 800 and length 100, sqrt(800 / 300) is about 1.633, times 0.159 gives
            // about 0.260 swings per second, so the period set below is about 3847 ms.
            float frequency = 0.15915494f * Mathf.Sqrt(m_Rules.Gravity / (3f * length)); // 1 / (2 * pi)

            // pos gets the same period, but its trajectory type is left to InitMover; the swing
            // itself is the angular sine below.
            ent.pos.trDuration = (int)(k_MillisecondsPerSecond / frequency);

            InitMover(ent);

            ent.pos.trBase = ent.s_origin;
            ent.currentOrigin = ent.s_origin;

            // The swing is centred on the spawn angles.
            ent.apos.trBase = ent.s_angles;

            ent.apos.trDuration = (int)(k_MillisecondsPerSecond / frequency);
            // Phase offsets the start, as for bobbing brushes.
            ent.apos.trTime = (int)(ent.apos.trDuration * phase);
            ent.apos.trType = TrajectoryType.TR_SINE;
            ent.apos.trDelta.z = speed;
        }

        /// <summary>
        /// On first read the host is cast to IGametypeWorldHost and cached. A host that doesn't
        /// implement it yields null, and the cast is tried again on the next read. Setting the
        /// property replaces the cached value.
        /// </summary>
        public IGametypeWorldHost GametypeHost {
            get => m_GametypeHost ?? (m_GametypeHost = m_Host as IGametypeWorldHost);
            set => m_GametypeHost = value;
        }

        /// <summary>
        /// Creates a gravity-driven item entity at origin with the given velocity, starting now.
        /// m_Items is indexed directly, so item must be a valid index.
        /// </summary>
        internal WorldEntity LaunchItem(int item, Vector3 origin, Vector3 velocity) {
            ItemData itemData = m_Items[item];
            WorldEntity ent = Spawn();
            ent.eType = EntityType.ET_ITEM;
            ent.item = item;
            ent.classname = itemData.classname;

            // The item's box extends 15 units on every side of its origin.
            float half = WorldMath.Units(15f);
            ent.mins = new Vector3(-half, -half, -half);
            ent.maxs = new Vector3(half, half, half);
            ent.contents = 1024;
            ent.touch = EntityTouch.Touch_Item;
            SetOrigin(ent, origin);

            ent.pos.trType = TrajectoryType.TR_GRAVITY;
            ent.pos.trTime = Time;
            ent.pos.trDelta = velocity;
            ent.eFlags |= 32;

            // Every launched item thinks 30 s later. In CTF or CTY, team items run
            // Team_DroppedFlagThink and tell the gametype host about the drop; everything else is
            // freed.
            ent.nextthink = Time + 30000;
            if (IsFlagGame && itemData.giType == ItemType.IT_TEAM) {
                ent.think = EntityThink.Team_DroppedFlagThink;
                GametypeHost?.CheckDroppedItem(itemData.giTag);
            } else {
                ent.think = EntityThink.G_FreeEntity;
            }

            ent.flags = 4096;
            // Weapons and powerups get one extra eFlags bit on top of the one set for every
            // launched item.
            if (itemData.giType == ItemType.IT_WEAPON || itemData.giType == ItemType.IT_POWERUP) {
                ent.eFlags |= 16777216;
            }

            ent.physicsObject = true;
            ent.isReplicated = true;
            // Linked last, once bounds, touch and trajectory are complete.
            LinkEntity(ent);
            return ent;
        }

        /// <summary>
        /// The throw direction is the player's yaw minus angle, so angle 45 throws 45 degrees to
        /// the side of the view.
        /// </summary>
        internal WorldEntity DropItem(ICombatEntity ent, int item, float angle) {
            PmoveMath.AngleVectors(new Vector3(0f, ent.ps.viewangles.y - angle, 0f), out Vector3 forward, out _, out _);
            // The horizontal speed is 150 units per second. The upward part is 200 units plus
            // CRandom scaled by k_DropUpSpreadUnits, added to the Unity y axis.
            forward *= WorldMath.Units(150f);
            forward.y += WorldMath.Units(200f + CRandom() * k_DropUpSpreadUnits);
            return LaunchItem(item, ent.ps.origin, forward);
        }

        /// <summary>
        /// On death, drops the carried weapon first at angle 0, then each running powerup. powerups
        /// holds expiry times indexed by powerup number.
        /// </summary>
        public void TossClientItems(ICombatEntity self, int[] powerups) {
            DropCarriedWeapon(self);

            if (m_World.Gametype == Jk2Gametype.GT_TEAM) {
                // In GT_TEAM only the weapon drops.
                return; // no powerup drops in teamplay
            }

            // Power-ups drop fanned out 45 degrees apart.
            float angle = 45f;
            // Index 0 is skipped. An entry at or below Time has expired.
            for (int i = 1; i < 16; i++) {
                if (powerups[i] <= Time) {
                    continue;
                }

                int item = m_Items.FindItemForPowerup((Powerup)i);
                // Powerups with no matching item are skipped and don't use up an angle.
                if (item == 0) {
                    continue;
                }

                WorldEntity dropped = DropItem(self, item, angle);
                // count is the remaining time in whole seconds, at least 1: an expiry 4500 ms away
                // gives 4, and 300 ms away gives 1.
                dropped.count = Mathf.Max((powerups[i] - Time) / 1000, 1);
                // Only actual drops advance the angle, so drops go out at 45, 90, 135 degrees and
                // so on.
                angle += 45f;
            }
        }

        /// <summary>In most cases this toss happens only on death.</summary>
        public void TossClientWeapon(ICombatEntity self, Vector3 direction, float speed) {
            // ps is changed in place, so the ammo and weapon changes below take effect on the
            // player.
            PlayerState ps = self.ps;
            int weaponNum = ps.weapon;
            if (!IsDroppableWeapon(weaponNum)) {
                return;
            }

            // Throws if no item exists for this weapon; IsDroppableWeapon has already limited the
            // numbers to 4 through 13.
            int weaponItem = FindWeaponItem(weaponNum);
            int itemQuantity = m_Items[weaponItem].quantity;

            // No ammo left to throw.
            int ammoIndex = m_Weapons[weaponNum].ammoIndex;
            // leftoverAmmo is the ammo after removing one item's worth. The test below comes down
            // to ammo at or below 0, so with quantity 10 and ammo 0 nothing is thrown.
            int leftoverAmmo = ps.ammo[ammoIndex] - itemQuantity;
            if (leftoverAmmo < 0 && itemQuantity + leftoverAmmo <= 0) {
                return;
            }

            WorldEntity thrown = LaunchItem(weaponItem, ps.origin, direction * speed);
            // The thrower's number and a time 1.5 s ahead are stored on the thrown item, likely so
            // the thrower can't pick it straight back up.
            thrown.generic1 = self.EntityNumber;
            thrown.powerups = Time + 1500;
            thrown.count = itemQuantity;
            // With quantity 10 and only 4 ammo, ammo reaches -6. The item's count then drops to 4
            // and ammo is clamped to 0, so the item carries exactly what the player had.
            ps.ammo[ammoIndex] -= itemQuantity;
            if (ps.ammo[ammoIndex] < 0) {
                thrown.count += ps.ammo[ammoIndex];
                ps.ammo[ammoIndex] = 0;
            }

            bool isExplosive = weaponNum == 11 || weaponNum == 12 || weaponNum == 13;
            // Weapons other than 11, 12 and 13 are always taken away after a throw. 11 and 12 are
            // kept while ammo remains, and 13 is never taken away here. Taking a weapon away
            // clears its bit in stats[4], switches to weapon 0 and raises EV_NOAMMO.
            if ((ps.ammo[ammoIndex] < 1 && weaponNum != 13) || !isExplosive) {
                ps.stats[4] &= ~(1 << weaponNum);
                ps.weapon = 0;
                m_World.AddEvent(self, EntityEvent.EV_NOAMMO, weaponNum);
            }
        }

        /// <summary>
        /// Works out which weapon the player really holds before dropping it on death.
        /// </summary>
        private void DropCarriedWeapon(ICombatEntity self) {
            PlayerState ps = self.ps;
            int weaponNum = ps.weapon;
            // For weapon 3 in weaponstate 2 the weapon from the last command is used instead.
            // Either way it falls back to 0, which isn't droppable, unless stats[4] has that
            // weapon's bit.
            if (weaponNum == 3) {
                if (ps.weaponstate == 2) {
                    weaponNum = self.LastCommand.weapon;
                }

                if ((ps.stats[4] & (1 << weaponNum)) == 0) {
                    weaponNum = 0;
                }
            }

            // Nothing drops for an empty weapon. The drop goes out straight ahead (angle 0) with
            // LaunchItem's default count.
            if (IsDroppableWeapon(weaponNum) && ps.ammo[m_Weapons[weaponNum].ammoIndex] != 0) {
                DropItem(self, FindWeaponItem(weaponNum), 0f);
            }
        }

        /// <summary>
        /// True exactly for weapon numbers 4 through 13.
        /// </summary>
        private static bool IsDroppableWeapon(int weapon) {
            return weapon > 3
                   && weapon < 16
                   && weapon != 14
                   && weapon != 15;
        }

        /// <summary>
        /// Unlike the powerup lookup in TossClientItems, a missing weapon item is an error and not
        /// skipped.
        /// </summary>
        private int FindWeaponItem(int weapon) {
            int item = m_Items.FindItemForWeapon((Jk2Weapon)weapon);
            if (item == 0) {
                throw new InvalidOperationException($"[ServerWorldEntities] Couldn't find item for weapon {weapon}");
            }

            return item;
        }

        /// <summary>
        /// Returns true after removing an item whose origin point has the 2048 contents bit. It
        /// returns false with no host, or when the bit is clear.
        /// </summary>
        private bool FreeItemInNoDrop(WorldEntity ent) {
            IGametypeWorldHost gametypeHost = GametypeHost;
            if (gametypeHost == null || (gametypeHost.PointContents(ent.currentOrigin) & 2048) == 0) {
                return false;
            }

            // Dropped flags go back through the gametype; other items are freed.
            if (ent.item != 0 && m_Items[ent.item].giType == ItemType.IT_TEAM) {
                gametypeHost.FreeFlagEntity(m_Items[ent.item].giTag);
            } else {
                FreeEntity(ent);
            }

            return true;
        }

        /// <summary>
        /// Flag-carrying item behaviour in LaunchItem applies only to GT_CTF and GT_CTY.
        /// </summary>
        private bool IsFlagGame => m_World.Gametype == Jk2Gametype.GT_CTF || m_World.Gametype == Jk2Gametype.GT_CTY;

        /// <summary>Entity-number -> reference: client numbers resolve through the world, the rest index the entity table (<see cref="EntityRef.None" /> if absent).</summary>
        private EntityRef EntityRefOf(int entityNumber) {
            // Entity numbers 0 to 31 are clients, looked up through the world.
            if (entityNumber >= 0 && entityNumber < 32) {
                ICombatEntity client = m_World.GetEntity(entityNumber);
                return client == null ? EntityRef.None : EntityRef.Client(client);
            }

            WorldEntity entity = GetEntity(entityNumber);
            return entity == null ? EntityRef.None : (EntityRef)entity;
        }

        /// <summary>
        /// With a valid aimed number only that entity is tried, even if it fails the checks.
        /// Otherwise every in-use, linked entity whose box overlaps a cube of half-size radius
        /// around the player is tried.
        /// </summary>
        public void ForceThrowDoors(ICombatEntity self, Vector3 forward, float radius, bool pull, int aimedEntityNum) {
            if (aimedEntityNum != Jk2Constants.ENTITYNUM_NONE) {
                // An entity was aimed at: push/pull it if it's a door within the cone.
                WorldEntity aimed = GetEntity(aimedEntityNum);
                if (aimed != null) {
                    ForceThrowDoor(self, aimed, forward, radius, pull);
                }

                return;
            }

            // Otherwise scan the linked entities overlapping the push bounds.
            Vector3 origin = self.ps.origin;
            Vector3 bounds = new Vector3(radius, radius, radius);
            Vector3 boundsMin = origin - bounds;
            Vector3 boundsMax = origin + bounds;
            for (int i = 0; i < m_Entities.Count; i++) {
                WorldEntity candidate = m_Entities[i];
                if (candidate != null && candidate.inuse && candidate.linked
                    && BoxesOverlap(candidate.absmin, candidate.absmax, boundsMin, boundsMax)) {
                    ForceThrowDoor(self, candidate, forward, radius, pull);
                }
            }
        }

        /// <summary>
        /// Toggles a door by using it when it passes the checks in turn: a door at rest, inside the
        /// cone, close enough, in clear line of sight and hit by the aim trace.
        /// </summary>
        private void ForceThrowDoor(ICombatEntity self, WorldEntity ent, Vector3 forward, float radius, bool pull) {
            // Only func_doors at rest respond.
            if (!IsForceDoorAtRest(ent)) {
                return;
            }

            Vector3 pushOrigin = self.ps.origin;
            // The door's centre is the middle of its absolute bounds.
            Vector3 entCenter = (ent.absmin + ent.absmax) * 0.5f;
            Vector3 entDir = entCenter - pushOrigin;
            PmoveMath.VectorNormalize(ref entDir);
            // The cone test compares the unit direction to the door against forward. The distance
            // test is to the nearest point of the door's box, so a large door can be reached from
            // near its edge.
            if (Vector3.Dot(entDir, forward) < k_ForceThrowConeDot
                || DistanceToBox(pushOrigin, ent.absmin, ent.absmax) >= radius) {
                return;
            }

            // Nothing solid between the pusher and the door's center.
            PmoveTrace trace = m_World.Trace(pushOrigin, Vector3.zero, Vector3.zero, entCenter, self.EntityNumber, 769);
            // Anything hit before the centre blocks the push unless that hit is the door itself.
            if (trace.fraction < 1f && trace.entityNum != ent.number) {
                return;
            }

            // And the cast must roughly hit it.
            trace = m_World.Trace(pushOrigin, Vector3.zero, Vector3.zero, pushOrigin + forward * radius, self.EntityNumber, 769);
            // The view ray must hit the door itself and must not start or stay inside solid.
            if (trace.entityNum != ent.number || trace.fraction == 1f || trace.allsolid || trace.startsolid) {
                return;
            }

            // Compare the door's state with the end position nearer the pusher.
            float distance1 = Vector3.Distance(entCenter + ent.pos1, pushOrigin);
            float distance2 = Vector3.Distance(entCenter + ent.pos2, pushOrigin);
            MoverState targetSide = distance1 < distance2 ? MoverState.MOVER_POS1 : MoverState.MOVER_POS2;
            // This reads as (state equals near side) equals pull. A pull on a door already at its
            // near end returns, and so does a push on a door already at its far end.
            if (ent.moverState == targetSide == pull) {
                return;
            }

            EntityRef actor = EntityRef.Client(self);
            // "Use" rather than directly setting things, for both simplicity and to handle special door cases.
            Use(ent, actor, actor);
        }

        /// <summary>
        /// Whether the mover can be redirected by force-throw: a func_door with
        /// spawnflag 2 at a rest position.
        /// </summary>
        private static bool IsForceDoorAtRest(WorldEntity ent) {
            // Freed entities are rejected, and so are entities with the k_HolocronModelOffset bits
            // set in eFlags.
            if (!ent.inuse || (ent.eFlags & k_HolocronModelOffset) != 0) {
                return false;
            }

            // The classname check ignores case, and the door also needs spawnflag 2.
            if (!string.Equals(ent.classname, k_ForceDoorClassname, StringComparison.OrdinalIgnoreCase)
                || (ent.spawnflags & 2) == 0) {
                return false;
            }

            // Doors in mid-move, in either direction, are rejected.
            return ent.moverState == MoverState.MOVER_POS1 || ent.moverState == MoverState.MOVER_POS2;
        }

        /// <summary>Distance from the point to the nearest point of an AABB.</summary>
        private static float DistanceToBox(Vector3 point, Vector3 absmin, Vector3 absmax) {
            // Each axis adds only the gap outside the box, so a point inside gives 0. A point 3
            // past absmax in x and inside in y and z gives 3.
            Vector3 delta = Vector3.zero;
            for (int axis = 0; axis < 3; axis++) {
                if (point[axis] < absmin[axis]) {
                    delta[axis] = absmin[axis] - point[axis];
                } else if (point[axis] > absmax[axis]) {
                    delta[axis] = point[axis] - absmax[axis];
                }
            }

            return delta.magnitude;
        }

        // -------------------------- upkeep --------------------------

        public IHoldableEntityEvents HoldableEvents { get; set; }

        /// <summary>
        /// Property that other code sets; this file doesn't use it.
        /// </summary>
        public ITurretMissileLauncher MissileLauncher { get; set; }

        /// <summary>Registers a sentry-like entity in the frame tick's publish set.</summary>
        private void TrackHoldable(WorldEntity ent) {
            // The three lists are parallel and indexed alike, so each registration adds one entry
            // to every list. default means the first state built will differ and get published.
            ent.isReplicated = true;
            m_HoldableEntities.Add(ent);
            m_PublishedHoldables.Add(default);
            m_HoldableEventSounds.Add(null);
        }

        /// <summary>
        /// Queues a world sound for an entity already registered with the frame tick,
        /// played on the next publish.
        /// Falls back to a direct <see cref="Sound"/> for entities the tick isn't tracking.
        /// </summary>
        private void AddEventSound(WorldEntity ent, string soundPath) {
            // A second call before the next publish replaces the queued path, so only the latest
            // sound per entity per frame plays.
            int index = m_HoldableEntities.IndexOf(ent);
            if (index < 0) {
                Sound(ent, soundPath);
                return;
            }

            m_HoldableEventSounds[index] = soundPath;
        }

        /// <summary>
        /// Drops tracked entities no longer in use, plays any queued world sounds and
        /// publishes each tracked sentry-like entity's state that differs from the
        /// last published value.
        /// </summary>
        private void PublishHoldableStates() {
            // Walks backwards so RemoveAt doesn't shift entries that haven't been visited yet.
            // Removal takes the same index from all three lists.
            for (int i = m_HoldableEntities.Count - 1; i >= 0; i--) {
                WorldEntity ent = m_HoldableEntities[i];
                if (!ent.inuse) {
                    m_HoldableEntities.RemoveAt(i);
                    m_PublishedHoldables.RemoveAt(i);
                    m_HoldableEventSounds.RemoveAt(i);
                    continue;
                }

                string eventSound = m_HoldableEventSounds[i];
                // Queued sounds play even when HoldableEvents is null. The slot is cleared first
                // so each sound plays once.
                if (eventSound != null) {
                    m_HoldableEventSounds[i] = null;
                    Sound(ent, eventSound);
                }

                var state = BuildHoldableState(ent);
                // The last published state only changes when something is actually sent. So once
                // HoldableEvents is attached, the current state is published on the next tick.
                if (HoldableEvents != null && !state.Equals(m_PublishedHoldables[i])) {
                    m_PublishedHoldables[i] = state;
                    HoldableEvents.PublishHoldableState(in state);
                }
            }
        }

        /// <summary>Per-union-arm state for one sentry-like entity; the arm is fixed by the entity's type.</summary>
        private static HoldableEntityState BuildHoldableState(WorldEntity ent) {
            // The fields of the other kind are zeroed, so changes in fields that don't apply never
            // count as a difference when comparing with the last published state.
            bool isShield = ent.eType == EntityType.ET_SPECIAL;
            return new HoldableEntityState {
                entityNumber = (ushort)ent.number,
                kind = isShield ? HoldableEntityKind.Shield : HoldableEntityKind.Sentry,
                time2 = isShield ? ent.time2 : 0,
                otherEntityNum2 = isShield ? (byte)ent.otherEntityNum2 : (byte)0,
                trickedentindex = isShield ? (byte)ent.trickedentindex : (byte)0,
                bolt2 = isShield ? (ushort)0 : (ushort)ent.bolt2,
                fireflag = isShield ? (byte)0 : (byte)ent.fireflag,
                owner = (byte)ent.owner,
                teamowner = (byte)ent.teamowner,
            };
        }

        private void SetHoldableOwner(WorldEntity ent, ICombatEntity owner) {
            ent.owner = owner.EntityNumber;
            ent.shouldtarget = true;
            // In team gametypes the owner's team is stored; below GT_TEAM the value is 16.
            ent.teamowner = (int)m_World.Gametype >= (int)Jk2Gametype.GT_TEAM ? (int)owner.Team : 16;
        }

        private bool OnSameTeam(ICombatEntity ent1, ICombatEntity ent2) {
            // Nobody counts as a teammate below GT_TEAM, or when either side is null.
            if (ent1 == null || ent2 == null || (int)m_World.Gametype < (int)Jk2Gametype.GT_TEAM) {
                return false;
            }

            return ent1.Team == ent2.Team;
        }

        // -------------------------- holocrons --------------------------

        private void SP_misc_holocron(WorldEntity ent) {
            // Holocrons exist only in GT_HOLOCRON. Counts 15, 16 and 17 are also removed when the
            // host is saber-only.
            if (m_World.Gametype != Jk2Gametype.GT_HOLOCRON) {
                FreeEntity(ent);
                return;
            }

            bool isSpecialHolocron = ent.count == 15 || ent.count == 16 || ent.count == 17;
            if (m_Host.IsSaberOnly && isSpecialHolocron) {
                FreeEntity(ent);
                return;
            }

            // 8 units of bounding box each way.
            float size = WorldMath.Units(8f);
            // The box extends 8 units each way. The origin is lifted 0.1 unit, and the trace's top
            // is lowered by the same amount.
            ent.maxs = new Vector3(size, size, size);
            ent.mins = -ent.maxs;
            float halfSize = WorldMath.Units(0.1f);
            ent.s_origin += Vector3.up * halfSize;

            // Make sure the holocron falls to the floor if it's in midair.
            Vector3 floorDrop = ent.s_origin + Vector3.down * WorldMath.Units(4096f);
            // Traces down up to 4096 units so a holocron placed in midair starts on the floor. One
            // that starts inside solid is freed.
            PmoveTrace holoTrace = m_World.Trace(ent.s_origin, ent.mins, ent.maxs - Vector3.up * halfSize, floorDrop, ent.number, 1);
            if (holoTrace.startsolid) {
                Printf($"SP_misc_holocron: misc_holocron startsolid at {ent.s_origin}");
                FreeEntity(ent);
                return;
            }

            SetOrigin(ent, holoTrace.endpos);
            // count indexes holocronsCarried and s_HolocronPowerNames, so it is clamped to 0
            // through 17.
            ent.count = Mathf.Clamp(ent.count, 0, 17);
            ent.enemy = EntityRef.None;
            ent.eFlags = 32;
            ent.modelindex = ent.count - k_HolocronModelOffset;
            ent.eType = EntityType.ET_HOLOCRON;
            ent.pos.trType = TrajectoryType.TR_GRAVITY;
            ent.pos.trTime = Time;
            ent.contents = 1024;
            ent.clipmask = 1;
            ent.physicsObject = true;

            ent.isReplicated = true;
            // The settled position becomes the home that HolocronReturnToSpawn moves back to.
            ent.s_origin2 = ent.pos.trBase;
            ent.touch = EntityTouch.HolocronTouch;
            LinkEntity(ent);

            ent.think = EntityThink.HolocronThink;
            // HolocronThink runs every 50 ms from here on.
            ent.nextthink = Time + 50;
        }

        /// <summary>
        /// Makes the holocron visible again, since pickup sets modelindex to 0.
        /// </summary>
        private static void HolocronRespawn(WorldEntity self) {
            self.modelindex = self.count - k_HolocronModelOffset;
        }

        /// <summary>Makes a holocron pop out when its owner/carrier died and gives it a fresh lifespan.</summary>
        private void HolocronPopOut(WorldEntity self) {
            // The first two components get a random sign, the last is always positive.
            float velocityX = PopOutComponent(true);
            float velocityY = PopOutComponent(true);
            float velocityZ = PopOutComponent(false);

            // Only the velocity changes. The TR_GRAVITY trajectory set at spawn stays, and
            // HolocronThink runs RunObject while trDelta is non-zero.
            self.pos.trDelta = WorldMath.ToUnityDirection(velocityX, velocityY, velocityZ) * k_LinkPad;
        }

        /// <summary>One pop-out velocity component: 151-250 units/sec, optionally negated.</summary>
        private float PopOutComponent(bool isSigned) {
            // For signed components Irand(1, 10) < 5 holds for 4 of the 10 values, so about 40%
            // come out positive; unsigned components are always positive.
            bool positive = !isSigned || Irand(1, 10) < 5;
            int speedUnits = k_PopOutMinSpeedUnits + Irand(1, 100);
            return positive ? speedUnits : -speedUnits;
        }

        /// <summary>
        /// Living clients pick the holocron up only when it's visible, has no carrier, they don't
        /// already hold one with this count, and they aren't blocked from it by a recent drop.
        /// </summary>
        private void HolocronTouch(WorldEntity self, EntityRef otherRef) {
            ICombatEntity other = otherRef.client;
            if (other == null || other.Health < 1) {
                return;
            }

            // Hidden or already held.
            if (self.modelindex == 0 || !self.enemy.IsNone) {
                return;
            }

            PlayerState ps = other.ps;
            float[] holocronsCarried = ps.holocronsCarried;
            // A non-zero slot means the client already holds this power's holocron; the value
            // stored is the pickup time.
            if (holocronsCarried[self.count] != 0f) {
                return;
            }

            // Set when a carrier loses the power, blocking that client from picking up this entity
            // for 5 s.
            if (ps.holocronCantTouch == self.number && ps.holocronCantTouchTime > Time) {
                return; // you dropped it, can't pick it up
            }

            // If you have too many holocrons while playing, drop the one you've had the longest.
            int numHoldables = 0;
            float oldestTakenHoldable = 0f;
            int oldestTakenIndex = -1;
            // Counts carried holocrons and finds the one with the smallest pickup time. On ties
            // the lowest index wins.
            for (int i = 0; i < 18; i++) {
                if (holocronsCarried[i] != 0f) {
                    numHoldables++;
                    if (oldestTakenIndex == -1 || holocronsCarried[i] < oldestTakenHoldable) {
                        oldestTakenIndex = i;
                        oldestTakenHoldable = holocronsCarried[i];
                    }
                }
            }

            // Counts 1, 15, 16 and 17 are never auto-selected.
            bool isSelectable = self.count != 15 && self.count != 16
                                                 && self.count != 17 && self.count != 1;
            // Select the new power if the currently selected one isn't active.
            if ((ps.fd.forcePowersActive & (1 << ps.fd.forcePowerSelected)) == 0 && isSelectable) {
                ps.fd.forcePowerSelected = self.count;
            }

            // With no host, or a limit of 0, there is no carry limit. At the limit, the oldest
            // slot is cleared before the new one is recorded.
            int maxHoldableHolocrons = GametypeHost?.MaxHolocronCarry ?? 0;

            if (maxHoldableHolocrons != 0 && numHoldables >= maxHoldableHolocrons) {
                holocronsCarried[oldestTakenIndex] = 0f;
            }

            m_Host.PlayEntitySound(other, k_HolocronPickupSound);
            m_Host.SendPrint(other, "Obtained " + s_HolocronPowerNames[self.count], true);

            // Records the pickup time, which later drives the oldest-first eviction.
            holocronsCarried[self.count] = Time;

            // Hide it and mark it held by the toucher.
            self.modelindex = 0;
            self.enemy = EntityRef.Client(other);

            // pos2.x marks the holocron held, and pos2.y is a deadline 30 s ahead.
            self.pos2.x = 1f;
            self.pos2.y = Time + 30000;
        }

        private void HolocronThink(WorldEntity ent) {
            // The timeout only applies when HolocronLeavesCarrier returns false. Because that
            // method pushes the deadline forward while a carrier exists, the reset fires only for
            // a held holocron without a carrier.
            if (!HolocronLeavesCarrier(ent) && ent.pos2.x != 0f && ent.pos2.y < Time) {
                // Reset if held too long.
                HolocronReturnToSpawn(ent);
            }

            ent.nextthink = Time + 50;

            // Physics runs only while the holocron has velocity, for example after a pop-out.
            if (ent.pos.trDelta != Vector3.zero) {
                RunObject(ent);
            }
        }

        /// <summary>
        /// Reconciles a carried holocron with its carrier's state (death, power loss,
        /// or the carrier leaving or falling to death); true when the holocron left the
        /// carrier and the hold timeout should be skipped this think.
        /// </summary>
        private bool HolocronLeavesCarrier(WorldEntity ent) {
            // Checks run in order: dead carrier, no carrier, lost power, then disconnect or
            // falling to death.
            ICombatEntity enemy = ent.enemy.client;
            bool isHeld = ent.pos2.x != 0f;

            // If the carrier is dead, drop it there.
            if (isHeld && enemy != null && enemy.Health < 1) {
                // Returns to view at the dead carrier's origin, flies off, and frees the carrier's
                // slot.
                HolocronRespawn(ent);
                HolocronMoveTo(ent, enemy.ps.origin);
                HolocronPopOut(ent);
                enemy.ps.holocronsCarried[ent.count] = 0f;
                ent.enemy = EntityRef.None;
                return true;
            }

            if (enemy == null) {
                return false;
            }

            if (isHeld) {
                // A live carrier keeps pushing the 30 s deadline forward.
                ent.pos2.y = Time + 30000;
            }

            // Lost the power for it somehow.
            PlayerState ps = enemy.ps;
            // The carrier's slot was cleared elsewhere, for example by eviction at the carry
            // limit.
            if (ps.holocronsCarried[ent.count] == 0f) {
                // He can't touch this!
                ps.holocronCantTouch = ent.number;
                ps.holocronCantTouchTime = Time + 5000;
                HolocronRespawn(ent);
                HolocronMoveTo(ent, ps.origin);
                HolocronPopOut(ent);
                ent.enemy = EntityRef.None;
                return true;
            }

            // The carrier's world slot must still map to this same client; a reused slot counts as
            // gone.
            bool showsInUse = IsClientInUse(enemy);
            if (showsInUse && ps.fallingToDeath == 0) {
                return false; // still carried
            }

            // Only a carrier still in use, which at this point means falling to death, has its
            // bits and slot cleared. A departed carrier's state isn't touched.
            if (showsInUse) {
                ps.holocronBits &= ~(1 << ent.count);
                ps.holocronsCarried[ent.count] = 0f;
            }

            ent.enemy = EntityRef.None;

            // Snap it back.
            HolocronRespawn(ent);
            // Unlike a death drop, this puts the holocron back at home with no pop-out.
            HolocronReturnToSpawn(ent);
            return true;
        }

        /// <summary>
        /// Sends every held or owned holocron home and stops its motion, then resets the saber as
        /// well. Untouched holocrons are skipped.
        /// </summary>
        public void ResetGametypeObjects() {
            for (int i = 0; i < m_Entities.Count; i++) {
                WorldEntity ent = m_Entities[i];
                if (ent == null || !ent.inuse || ent.eType != EntityType.ET_HOLOCRON
                                               || (ent.pos2.x == 0f && ent.enemy.IsNone)) {
                    continue;
                }

                ent.enemy = EntityRef.None;
                // Velocity is cleared here because HolocronReturnToSpawn doesn't clear it.
                ent.pos.trDelta = Vector3.zero;
                HolocronRespawn(ent);
                HolocronReturnToSpawn(ent);
            }

            ResetJMSaber();
        }

        /// <summary>Moves a holocron to the given origin.</summary>
        private static void HolocronMoveTo(WorldEntity ent, Vector3 origin) {
            // The trajectory base, spawn origin and current origin are kept equal, so later moves
            // and links all agree.
            ent.pos.trBase = origin;
            ent.s_origin = origin;
            ent.currentOrigin = origin;
        }

        private void HolocronReturnToSpawn(WorldEntity ent) {
            HolocronMoveTo(ent, ent.s_origin2);
            // The trajectory clock restarts from now, and the held marker is cleared. The entity
            // is relinked at home.
            ent.pos.trTime = Time;
            ent.pos2.x = 0f;
            LinkEntity(ent);
        }

        private bool IsClientInUse(ICombatEntity client) {
            // Also checks that the world still maps this number to this exact object, so a
            // reconnect into the same slot doesn't count.
            return client.IsInUse && m_World.GetEntity(client.EntityNumber) == client;
        }

        private int Irand(int min, int max) {
            // Passes max + 1 so that, with Next's exclusive upper bound, max can come out:
            // Irand(1, 100) yields 1 through 100.
            return m_Random.Next(min, max + 1);
        }
    }
}
