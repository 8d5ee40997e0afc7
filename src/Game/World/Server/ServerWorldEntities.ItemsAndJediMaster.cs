/*
 * Runs map items and the Jedi Master saber on the server. SpawnItem stores spawn keys and
 * schedules FinishSpawningItem, which excludes items the gametype or rules forbid, places them,
 * and links them as triggers. TouchItem checks whether a living client may grab an item, sends it
 * to a per-type Pickup method that returns a respawn delay in seconds, then hides the item and
 * schedules RespawnItem, or frees it if it was dropped. RunItem and RunJMSaberMissile move loose
 * entities along their trajectories and reflect them off surfaces. The saber entity is kept in
 * m_JMSaberEnt; it moves between resting, held and returning states through the pos2 fields,
 * JMSaberTouch, JMSaberThink and ThrowSaberToAttacker. TryPushingEntity moves a client with a
 * mover and records the client in m_Pushed.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public sealed partial class ServerWorldEntities : IGametypeWorldEntities, IServerWorldEntities
    {
        /// <summary>
        /// Returns a respawn delay in whole seconds. Thermals, trip mines and det packs always
        /// start from 40 s whatever base they are given. With the adaptive rule on, the delay
        /// shrinks as more clients play.
        /// </summary>
        int AdjustRespawnTime(float preRespawnTime, ItemType itemType, int itemTag)
        {
            float respawn = preRespawnTime;
            if (itemType == ItemType.IT_WEAPON &&
                (itemTag == (int)Jk2Weapon.WP_THERMAL || itemTag == (int)Jk2Weapon.WP_TRIP_MINE ||
                 itemTag == (int)Jk2Weapon.WP_DET_PACK))
                respawn = 40;

            // With the adaptive rule off, the value is only truncated and gets no floor.
            if (!m_Rules.AdaptRespawn) return (int)respawn;

            int clients = m_Host.NumPlayingClients;

            // Example: 20 clients scale by 20/28, so 30 s becomes 21 s; 8 clients scale by 8/12,
            // so 40 s becomes 26 s; 4 or fewer are left unscaled, and more than 32 get a quarter.
            if (clients > 32)
                respawn *= 0.25f;
            else if (clients > 12)
                respawn *= 20.0f / (clients + 8);
            else if (clients > 4)
                respawn *= 8.0f / (clients + 4);

            // The adaptive path never returns less than 1 s.
            return (int)Mathf.Max(respawn, 1);
        }

        // ref items/bg_misc.cpp:884 entity->count default value
        int ItemQuantity(WorldEntity ent) => ent.count == 0 ? m_Items[ent.item].quantity : ent.count;

        /// <summary>
        /// powerups[t] holds the time in ms at which the powerup ends, so a second pickup extends
        /// the current end time instead of starting over.
        /// </summary>
        int PickupPowerup(WorldEntity ent, ICombatEntity other) // ref items/g_items.cpp:126 Pickup_Powerup
        {
            int[] powerups = other.ps.powerups;
            int t = m_Items[ent.item].giTag;

            // An inactive powerup starts from the current time rounded down to a whole second.
            // Example: Time 12345 and quantity 30 give 12000 + 30000 = 42000.
            if (powerups[t] == 0)
                powerups[t] = Time - Time % (int)k_MillisecondsPerSecond;
            powerups[t] += ItemQuantity(ent) * (int)k_MillisecondsPerSecond;

            // Ysalamiri cancels Force Boon and both Enlightenment powerups the client holds.
            if (t == (int)Powerup.PW_YSALAMIRI)
                powerups[(int)Powerup.PW_FORCE_BOON] = powerups[(int)Powerup.PW_FORCE_ENLIGHTENED_LIGHT] =
                    powerups[(int)Powerup.PW_FORCE_ENLIGHTENED_DARK] = 0;

            // Powerups always use a fixed 120 s, which bypasses AdjustRespawnTime.
            return 120;
        }

        /// <summary>
        /// Makes the item the client's current holdable and adds it to the owned set. Respawn
        /// starts from a 60 s base.
        /// </summary>
        int PickupHoldable(WorldEntity ent, ICombatEntity other) // ref items/g_items.cpp:155 Pickup_Holdable
        {
            ItemData item = m_Items[ent.item];
            int[] stats = other.ps.stats;
            // The current slot stores the item table index, while the owned mask is keyed by
            // giTag.
            stats[(int)StatIndex.STAT_HOLDABLE_ITEM] = ent.item;
            stats[(int)StatIndex.STAT_HOLDABLE_ITEMS] |= 1 << item.giTag;
            return AdjustRespawnTime(60, item.giType, item.giTag);
        }

        // ref items/g_items.cpp:171 Pickup_Ammo adds count, capped at max ammo
        void AddAmmo(ICombatEntity ent, int ammoIndex, int count)
        {
            int[] ammo = ent.ps.ammo;
            // The sum is capped at the weapon table's maximum for this ammo index.
            ammo[ammoIndex] = Mathf.Min(ammo[ammoIndex] + count, m_Weapons.GetAmmoMax(ammoIndex));
        }

        int PickupAmmo(WorldEntity ent, ICombatEntity other) // ref items/g_items.cpp:171 Pickup_Ammo
        {
            ItemData item = m_Items[ent.item];
            // For ammo items, giTag is used directly as the ammo index.
            AddAmmo(other, item.giTag, ItemQuantity(ent));
            return AdjustRespawnTime(40, item.giType, item.giTag);
        }

        int PickupWeapon(WorldEntity ent, ICombatEntity other) // ref items/g_items.cpp:196 Pickup_Weapon
        {
            ItemData item = m_Items[ent.item];
            int ammoIndex = m_Weapons[item.giTag].ammoIndex;
            int quantity = 0;

            // A negative count gives the weapon with no ammo, and the quantity stays 0.
            if (ent.count >= 0)
            {
                quantity = ItemQuantity(ent);
                // Flag 4096 is the one TouchItem treats as a dropped item. Outside team games, a
                // non-dropped weapon only tops ammo up. Example with quantity 100: holding 20
                // gives 80 then 60; holding 60 gives 50 then 1; holding 0 gives 100.
                if ((ent.flags & 4096) == 0 && m_World.Gametype != Jk2Gametype.GT_TEAM)
                {
                    int current = other.ps.ammo[ammoIndex];
                    quantity = current < quantity * 0.5f ? quantity - current : (int)(quantity * 0.5f);
                    quantity = current < quantity ? quantity - current : 1;
                }
            }

            // The weapon bit is granted even when no ammo comes with it.
            other.ps.stats[(int)StatIndex.STAT_WEAPONS] |= 1 << item.giTag;
            AddAmmo(other, ammoIndex, quantity);

            // Team games use a fixed 30 s base; other gametypes use the configured weapon respawn.
            if (m_World.Gametype == Jk2Gametype.GT_TEAM)
                return AdjustRespawnTime(30, item.giType, item.giTag);
            return AdjustRespawnTime(m_Rules.WeaponRespawn, item.giType, item.giTag);
        }

        int PickupHealth(WorldEntity ent, ICombatEntity other) // ref items/g_items.cpp:233 Pickup_Health
        {
            ItemData item = m_Items[ent.item];
            int max = other.ps.stats[(int)StatIndex.STAT_MAX_HEALTH];
            // Items with quantity 5 or 100 may raise health to twice the maximum. Example: max 100
            // and quantity 5 cap health at 200.
            if (item.quantity == 5 || item.quantity == 100) max *= 2;

            m_Host.SetHealth(other, Mathf.Min(other.Health + ItemQuantity(ent), max));
            // The quantity-100 item uses a fixed 120 s respawn; others start from 30 s.
            return item.quantity == 100
                ? 120
                : AdjustRespawnTime(30, item.giType, item.giTag);
        }

        int PickupArmor(WorldEntity ent, ICombatEntity other) // ref items/g_items.cpp:257 Pickup_Armor
        {
            ItemData item = m_Items[ent.item];
            int[] stats = other.ps.stats;
            // The armor cap is max health times giTag. Example: max health 100 and giTag 1 cap
            // armor at 100.
            int max = stats[(int)StatIndex.STAT_MAX_HEALTH] * item.giTag;
            stats[(int)StatIndex.STAT_ARMOR] =
                Mathf.Min(stats[(int)StatIndex.STAT_ARMOR] + item.quantity, max);
            return AdjustRespawnTime(20, item.giType, item.giTag);
        }

        void RespawnItem(WorldEntity ent) // ref items/g_items.cpp:897 RespawnItem
        {
            // For a team of items, one member is picked at random to appear. Members start from
            // the master and follow teamchain, and the count includes the master.
            if (ent.team != null && ent.teammaster != null)
            {
                WorldEntity master = ent.teammaster;
                int count = 0;
                for (ent = master; ent != null; ent = ent.teamchain)
                    count++;

                int choice = m_Random.Next(count);
                ent = master;
                // The chosen member is found by stepping choice links from the master. The picked
                // entity replaces ent for the rest of the method.
                for (int i = 0; i < choice; i++) ent = ent.teamchain;
            }

            // Restores touchability and visibility and re-links the entity so clients see it
            // again.
            ent.contents = ContentFlags.CONTENTS_TRIGGER;
            ent.eFlags &= ~(EntityFlags.EF_NODRAW | EntityFlags.EF_ITEMPLACEHOLDER);
            ent.svFlags &= ~ServerFlags.SVF_NOCLIENT;
            LinkEntity(ent);

            if (m_Items[ent.item].giType == ItemType.IT_POWERUP)
            {
                // speed holds the noglobalsound spawn key read in SpawnItem. Nonzero plays the
                // sound at the item, and zero plays it to everyone.
                if (ent.speed != 0)
                    m_Events.PlaySound(ent.pos.trBase, k_PowerupRespawnSound);
                else
                    m_Events.PlayGlobalSound(k_PowerupRespawnSound);
            }

            m_Events.ItemRespawn(ent.number);
            // Clearing nextthink stops this respawn think from running again.
            ent.nextthink = 0;
        }

        void TouchItem(WorldEntity ent, EntityRef other)
        {
            // Hidden items and placeholders waiting to respawn ignore touches.
            if ((ent.eFlags & (EntityFlags.EF_NODRAW | EntityFlags.EF_ITEMPLACEHOLDER)) != 0)
                return;

            ItemData item = m_Items[ent.item];

            // When the time stored in powerups has passed on a weapon item, generic1 and powerups
            // are cleared before they go into the grab check below.
            if (item.giType == ItemType.IT_WEAPON && ent.powerups != 0 && ent.powerups < Time)
            {
                ent.generic1 = 0;
                ent.powerups = 0;
            }

            // ref items/bg_misc.cpp:874 checkClient for toss pickup
            ICombatEntity client = other.client;
            // Only living clients can pick anything up.
            if (client == null || client.Health < 1) return;
            PlayerState ps = client.ps;

            if (item.giType == ItemType.IT_POWERUP)
            {
                // Enlightenment powerups are only taken by a client whose forceSide matches: 1 for
                // the light item, 2 for the dark one.
                if (item.giTag == (int)Powerup.PW_FORCE_ENLIGHTENED_LIGHT && ps.fd.forceSide != 1) return;
                if (item.giTag == (int)Powerup.PW_FORCE_ENLIGHTENED_DARK && ps.fd.forceSide != 2) return;
            }

            // The dropped flag (4096) is passed to the shared grab rules as 1 or 0.
            var state = new ItemEntityState(ent.item, (ent.flags & 4096) != 0 ? 1 : 0,
                ent.eFlags, ent.generic1, ent.powerups);
            if (!WorldBgMisc.CanItemBeGrabbed(m_World.Gametype, m_Items, m_Weapons, state, ps)) return;

            // g_items.cpp:370 Touch_Item forwards val from Pickup_*; 0 skips RemoveTouchPickupModel
            int respawn;
            // Each Pickup method applies its effect and returns the respawn delay in seconds. Any
            // other item type leaves without any effect.
            switch (item.giType)
            {
                case ItemType.IT_WEAPON: respawn = PickupWeapon(ent, client); break;
                // Runs after ammo is added, so GrantThrowableForAmmo sees the new ammo count.
                case ItemType.IT_AMMO: respawn = PickupAmmo(ent, client); GrantThrowableForAmmo(client, item.giTag); break;
                case ItemType.IT_ARMOR: respawn = PickupArmor(ent, client); break;
                case ItemType.IT_HEALTH: respawn = PickupHealth(ent, client); break;
                case ItemType.IT_POWERUP: respawn = PickupPowerup(ent, client); break;
                case ItemType.IT_TEAM: respawn = PickupTeam(ent, client); break;
                case ItemType.IT_HOLDABLE: respawn = PickupHoldable(ent, client); break;
                default: return;
            }

            if (respawn == 0) return;

            // The pickup event and target firing happen before the item is hidden or freed.
            m_Events.ItemPickup(ent.number, client.EntityNumber, ent.item);
            UseTargets(ent, other);

            // A wait of -1 makes the item a one-shot. It is hidden, made non-solid and unlinked
            // with no respawn think.
            if (ent.wait == -1)
            {
                ent.svFlags |= ServerFlags.SVF_NOCLIENT;
                ent.eFlags |= EntityFlags.EF_NODRAW;
                ent.contents = 0;
                UnlinkEntity(ent);
                return;
            }

            // A nonzero wait replaces the delay the Pickup method computed.
            if (ent.wait != 0)
                respawn = (int)ent.wait;

            // random adds CRandom() times random seconds, with a floor of 1. Example: delay 30,
            // random 10 and CRandom() 0.5 give 35.
            if (ent.random != 0)
            {
                respawn += (int)(CRandom() * ent.random);
                if (respawn < 1) respawn = 1;
            }

            bool dropped = (ent.flags & 4096) != 0;
            // Placed weapons and powerups stay drawn as placeholders. Everything else, including
            // all dropped items, is hidden and not sent to clients.
            if (!dropped && (item.giType == ItemType.IT_WEAPON || item.giType == ItemType.IT_POWERUP))
            {
                ent.eFlags |= EntityFlags.EF_ITEMPLACEHOLDER;
                ent.eFlags &= ~EntityFlags.EF_NODRAW;
            }
            else
            {
                // g_items.cpp:422 segment setup only applies to preplaced items (NotFree); dropped items FreeEntity immediately
                ent.eFlags |= EntityFlags.EF_NODRAW;
                ent.svFlags |= ServerFlags.SVF_NOCLIENT;
            }

            // Zero contents keep the item from being touched again until RespawnItem restores the
            // trigger.
            ent.contents = 0;

            // ref items/g_items.cpp:435 g_sp_noSmallhealth instant respawn not used in multiplayer
            if (respawn <= 0)
            {
                ent.nextthink = 0;
                ent.think = EntityThink.None;
            }
            else
            {
                // The delay is in seconds and nextthink is in ms, so 30 gives Time + 30000.
                ent.nextthink = Time + respawn * 1000;
                ent.think = EntityThink.RespawnItem;
            }

            // Re-linking publishes the new flags and contents.
            LinkEntity(ent);

            // A dropped item is freed after its respawn fields are set, so it never respawns.
            if (dropped)
                FreeEntity(ent);
        }

        // ref items/g_items.cpp:72 Pickup_Ammo; thrown takes fall through to ping alert (monster-only)
        void GrantThrowableForAmmo(ICombatEntity client, int ammoIndex)
        {
            // Maps the ammo index back to a throwable weapon. The checks run in the order thermal,
            // trip mine, det pack, and other ammo grants nothing.
            Jk2Weapon weapon;
            if (ammoIndex == m_Weapons[Jk2Weapon.WP_THERMAL].ammoIndex) weapon = Jk2Weapon.WP_THERMAL;
            else if (ammoIndex == m_Weapons[Jk2Weapon.WP_TRIP_MINE].ammoIndex) weapon = Jk2Weapon.WP_TRIP_MINE;
            else if (ammoIndex == m_Weapons[Jk2Weapon.WP_DET_PACK].ammoIndex) weapon = Jk2Weapon.WP_DET_PACK;
            else return;

            // The weapon bit is only given while the client holds some of that ammo.
            if (client.ps.ammo[ammoIndex] > 0)
                client.ps.stats[(int)StatIndex.STAT_WEAPONS] |= 1 << (int)weapon;
        }

        /// <summary>
        /// Using an item through a target respawns it; the other and activator arguments are
        /// ignored.
        /// </summary>
        void UseItem(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            RespawnItem(ent);
        }

        void FinishSpawningItem(WorldEntity ent) // ref items/g_items.cpp:495
        {
            // Items excluded by gametype or rules are freed before they ever appear.
            if (IsItemExcluded(m_Items[ent.item]))
            {
                FreeEntity(ent);
                return;
            }

            // ref items/g_items.cpp:508 mins/maxs
            float half = WorldMath.Units(8f);
            // The box is 16 units wide with its bottom at the origin, and it extends up the y axis
            // by k_ItemHeightUnits.
            ent.mins = new Vector3(-half, 0, -half);
            ent.maxs = new Vector3(half, WorldMath.Units(k_ItemHeightUnits), half);

            ent.eType = EntityType.ET_ITEM;
            ent.isReplicated = true;
            ent.contents = ContentFlags.CONTENTS_TRIGGER;
            ent.touch = EntityTouch.Touch_Item;
            ent.use = EntityUse.Use_Item;

            // Spawnflag 1 keeps the item floating at its spawn origin. Otherwise it is dropped to
            // the floor, and an item that starts inside solid is freed.
            if ((ent.spawnflags & 1) != 0)
                SetOrigin(ent, ent.s_origin);
            else if (!DropToFloor(ent))
            {
                Printf($"FinishSpawningItem: {ent.classname} startsolid at {ent.s_origin}");
                FreeEntity(ent);
                return;
            }

            // ref items/g_items.cpp:565 team master chooses one slave; mode-based team items unused server-side
            if (ent.IsTeamSlave || ent.targetname != null)
            {
                ent.eFlags |= EntityFlags.EF_NODRAW;
                ent.contents = 0;
            }
            else if (m_Items[ent.item].giType == ItemType.IT_POWERUP)
            {
                // Powerups first appear 45 s plus CRandom() times 15 s after spawning. Example:
                // CRandom() 0.2 gives 48 s. Until then they stay hidden, and RespawnItem makes
                // them appear.
                float respawn = 45f + CRandom() * 15f;

                ent.eFlags |= EntityFlags.EF_NODRAW;
                ent.contents = 0;
                ent.nextthink = Time + (int)(respawn * k_MillisecondsPerSecond);
                ent.think = EntityThink.RespawnItem;
            }
            else
            {
                // Every other item is linked and can be picked up at once.
                LinkEntity(ent);
            }
        }

        /// <summary>
        /// Returns true when the current gametype and rules forbid the item, and FinishSpawningItem
        /// then frees it.
        /// </summary>
        bool IsItemExcluded(ItemData item) // ref items/g_items.cpp:531 gametype check in CheckItemCanBeGotByMe/CanItemBeGrabbed
        {
            Jk2Gametype gametype = m_World.Gametype;
            ItemType giType = item.giType;
            var powerup = (Powerup)item.giTag;

            bool enlightenment = giType == ItemType.IT_POWERUP &&
                (powerup == Powerup.PW_FORCE_ENLIGHTENED_LIGHT || powerup == Powerup.PW_FORCE_ENLIGHTENED_DARK);

            // Duels read their own weapon-disable mask.
            int weaponDisable = gametype == Jk2Gametype.GT_TOURNAMENT
                ? m_Rules.DuelWeaponDisable
                : m_Rules.WeaponDisable;
            // A weapon is excluded when bit giTag is set in the mask, but never in Jedi Master,
            // where this mask is ignored.
            if (giType == ItemType.IT_WEAPON &&
                (weaponDisable & (1 << item.giTag)) != 0 &&
                gametype != Jk2Gametype.GT_JEDIMASTER)
                return true;

            // Jedi Master removes all powerups. The saber-only checks are in an else branch, so
            // they only run outside Jedi Master.
            if (gametype == Jk2Gametype.GT_JEDIMASTER)
            {
                // ref items/g_items.cpp:538+559 JM + disable all powerups
                if (giType == ItemType.IT_POWERUP) return true;
            }
            else if (m_Host.IsSaberOnly)
            {
                // ref items/g_items.cpp:559 saber-only excludes ammo and some holdables
                if (giType == ItemType.IT_AMMO) return true;
                if (giType == ItemType.IT_HOLDABLE &&
                    (item.giTag == (int)Holdable.HI_SEEKER || item.giTag == (int)Holdable.HI_BINOCULARS
                                                              || item.giTag == (int)Holdable.HI_SENTRY_GUN))
                    return true;
            }

            // Holocron games drop both Enlightenment powerups.
            if (gametype == Jk2Gametype.GT_HOLOCRON && enlightenment) return true;

            // Flags only exist in CTF and CTY.
            if (giType == ItemType.IT_TEAM && (item.giTag == (int)Powerup.PW_REDFLAG ||
                    item.giTag == (int)Powerup.PW_BLUEFLAG || item.giTag == (int)Powerup.PW_NEUTRALFLAG) &&
                gametype != Jk2Gametype.GT_CTF && gametype != Jk2Gametype.GT_CTY) return true;

            // ref items/g_items.cpp:515 disable all force powers (includes Enlightenment/Boon)
            if (m_Rules.ForcePowerDisable != 0)
            {
                // Any nonzero force-disable setting removes Enlightenment and Boon.
                if (enlightenment ||
                    (giType == ItemType.IT_POWERUP && item.giTag == (int)Powerup.PW_FORCE_BOON)) return true;
            }

            // ref items/g_items.cpp:557 GT_TOURNAMENT weapons/force only
            if (gametype == Jk2Gametype.GT_TOURNAMENT)
            {
                // Duels remove armor, health and the medpac holdable.
                if (giType == ItemType.IT_ARMOR || giType == ItemType.IT_HEALTH ||
                    (giType == ItemType.IT_HOLDABLE && item.giTag == (int)Holdable.HI_MEDPAC))
                    return true;
            }

            // Anything not caught above is allowed.
            return false;
        }

        void SpawnItem(WorldEntity ent, int item) // ref items/g_items.cpp:677 G_SpawnItem
        {
            // Both keys default to 0, which means TouchItem uses the pickup's own delay and adds
            // no jitter.
            ent.spawnData.SpawnFloat("random", "0", out ent.random);
            ent.spawnData.SpawnFloat("wait", "0", out ent.wait);

            ent.item = item;
            // Placement is deferred by 200 ms to FinishSpawningItem.
            ent.nextthink = Time + 200;
            ent.think = EntityThink.FinishSpawningItem;

            // BounceItem scales reflected velocity by this value, so each bounce keeps half the
            // speed.
            ent.physicsBounce = 0.5f;

            if (m_Items[item].giType == ItemType.IT_POWERUP)
            {
                // The noglobalsound key is stored in speed, and RespawnItem reads it from there.
                ent.spawnData.SpawnFloat("noglobalsound", "0", out ent.speed);
            }
        }

        void BounceItem(WorldEntity ent, PmoveTrace trace) // ref items/g_items.cpp:222 G_BounceItem
        {
            // The impact time is interpolated across the last frame by the trace fraction.
            // Example: times 1000 and 1050 with fraction 0.4 give 1020.
            int time = m_PreviousTime + (int)((m_FrameTime - m_PreviousTime) * trace.fraction);

            Vector3 velocity = ent.pos.EvaluateTrajectoryDelta(time);
            float dot = Vector3.Dot(velocity, trace.planeNormal);
            // Reflects velocity about the surface normal (v − 2(v·n)n) and scales it by
            // physicsBounce.
            ent.pos.trDelta = (velocity - 2 * dot * trace.planeNormal) * ent.physicsBounce;

            // On an upward-facing surface with little upward speed left, the item settles 1 unit
            // above the hit point and records what it rests on.
            if (trace.planeNormal.y > 0 && ent.pos.trDelta.y < WorldMath.Units(40))
            {
                SetOrigin(ent, trace.endpos + Vector3.up * WorldMath.Units(1f));
                ent.groundEntityNum = trace.entityNum;
                return;
            }
            else
            {
                // Otherwise the item is nudged 1 unit off the surface and its trajectory restarts
                // from now, so the next trace does not start inside the plane.
                ent.currentOrigin += trace.planeNormal * WorldMath.Units(1f);
                ent.pos.trBase = ent.currentOrigin;
                ent.pos.trTime = Time;
            }

            // The && terms group before the ||, so a holocron touches regardless of shouldtarget
            // or physicsObject. This only runs when the item did not come to rest.
            if (ent.shouldtarget && ent.eType == EntityType.ET_GENERAL && ent.physicsObject ||
                ent.eType == EntityType.ET_HOLOCRON)
            {
                if (ent.touch != EntityTouch.None)
                    Touch(ent, EntityRefOf(trace.entityNum));
            }
        }

        void RunItem(WorldEntity ent) // ref g_items.cpp:742 G_RunItem
        {
            // An item that has lost its ground starts falling from the current time.
            if (ent.groundEntityNum == -1 &&
                ent.pos.trType != TrajectoryType.TR_GRAVITY)
            {
                ent.pos.trType = TrajectoryType.TR_GRAVITY;
                ent.pos.trTime = Time;
            }

            // Stationary items skip tracing and only run their think.
            if (ent.pos.trType == TrajectoryType.TR_STATIONARY)
            {
                RunThink(ent);
                return;
            }

            Vector3 origin = ent.pos.EvaluateTrajectory(Time);
            // An entity with no clipmask of its own collides with solid and player-clip contents.
            int mask = ent.clipmask != 0 ? ent.clipmask : (ContentFlags.CONTENTS_SOLID | ContentFlags.CONTENTS_PLAYERCLIP);
            PmoveTrace trace = m_World.Trace(ent.currentOrigin, ent.mins, ent.maxs, origin, ent.number, mask);

            ent.currentOrigin = trace.endpos;

            // Starting inside solid forces a fraction of 0, so the item is treated as blocked and
            // bounces.
            if (trace.startsolid)
                trace.fraction = 0;

            LinkEntity(ent);

            // The think runs before the bounce, and may free the entity, which is why inuse is
            // checked next.
            RunThink(ent);

            if (trace.fraction != 1 && ent.inuse)
            {
                // If FreeItemInNoDrop reports true, the item gets no bounce.
                if (FreeItemInNoDrop(ent)) return;
                BounceItem(ent, trace);
            }
        }

        void SP_info_jedimaster_start(WorldEntity ent) // ref items/g_items.cpp:87 SP_info_jedimaster_start
        {
            // Outside Jedi Master the marker is freed and the saber reference is cleared.
            if (m_World.Gametype != Jk2Gametype.GT_JEDIMASTER)
            {
                m_JMSaberEnt = null;
                FreeEntity(ent);
                return;
            }

            // Sets the saber up as a visible, ownerless bouncing missile that falls under gravity
            // and is touched as a trigger.
            ent.enemy = EntityRef.None;
            ent.eFlags = EntityFlags.EF_BOUNCE;
            ent.modelindex = 1; // ref g_items.cpp:93 playerSaber holdable
            ent.eType = EntityType.ET_MISSILE;
            ent.pos.trType = TrajectoryType.TR_GRAVITY;
            ent.pos.trTime = Time;

            float radius = WorldMath.Units(3f);
            ent.maxs = new Vector3(radius, radius, radius);
            ent.mins = -ent.maxs;
            // ref g_items.cpp:98 CONTENTS_TRIGGER
            ent.contents = ContentFlags.CONTENTS_TRIGGER;
            ent.clipmask = 1;
            ent.bounceCount = -5;
            ent.isReplicated = true; // saber is a playerState saberIndex; q3 model render ref not applied
            // s_origin2 keeps the spawn position, and JMSaberReturnToSpawn sends the saber back
            // there.
            ent.s_origin2 = ent.pos.trBase;
            ent.touch = EntityTouch.JMSaberTouch;

            LinkEntity(ent);

            ent.think = EntityThink.JMSaberThink;
            // The first think runs 50 ms later, and JMSaberThink keeps that interval.
            ent.nextthink = Time + 50;

            m_JMSaberEnt = ent;
        }

        /// <summary>
        /// pos2.x is nonzero while the saber is away from its spawn, and pos2.y is the time by
        /// which an unheld saber is sent back.
        /// </summary>
        void JMSaberThink(WorldEntity ent) // ref items/g_items.cpp:137 JM_SaberThink
        {
            m_JMSaberEnt = ent; // ref items/g_items.cpp:139 always re-init on spawn
            ICombatEntity owner = ent.enemy.client;

            if (owner != null)
            {
                // ref items/g_items.cpp:154 trail player until absent
                if (!IsClientInUse(owner))
                {
                    // When the holder is no longer in use, the saber appears at the holder's
                    // position without an owner. pos2.y of 0 is already past, so the next think
                    // with no owner returns it to spawn.
                    JMSaberMoveTo(ent, owner.ps.origin);
                    JMSaberAppear(ent);
                    ent.pos2.x = 1f;
                    ent.pos2.y = 0;
                    LinkEntity(ent);
                }
                else if (!owner.ps.isJediMaster)
                {
                    // ref items/g_items.cpp:170 grace (pos2.y) then free
                    JMSaberAppear(ent);
                    // A holder who lost Jedi Master status releases the saber, and it goes
                    // straight back to spawn.
                    JMSaberReturnToSpawn(ent);
                }
                else
                {
                    // While the holder stays Jedi Master, the return deadline keeps moving 20 s
                    // ahead.
                    ent.pos2.y = Time + 20000;
                }
            }
            else if (ent.pos2.x != 0 && ent.pos2.y < Time)
            {
                // ref items/g_items.cpp:186 return to spawn after 20s
                JMSaberReturnToSpawn(ent);
            }

            ent.nextthink = Time + 50; // ref g_items.cpp:190 think every 50ms
        }

        // ref items/g_missile.cpp:152 G_RunMissile for flying saber (physics in RunStationaryMissile)
        void RunMissile(WorldEntity ent)
        {
            // Only an unowned saber that is still moving runs physics; a held or resting one only
            // thinks.
            if (ent.enemy.IsNone && ent.pos.trType != TrajectoryType.TR_STATIONARY)
                RunJMSaberMissile(ent);

            RunThink(ent);
        }

        // ref items/g_items.cpp:210 JMSaberTouch
        void JMSaberTouch(WorldEntity self, EntityRef otherRef)
        {
            ICombatEntity other = otherRef.client;
            if (other == null || other.Health < 1) return;

            // A saber that already has a holder cannot be taken.
            if (!self.enemy.IsNone)
                return;

            // modelindex 0 marks the hidden, held state, which JMSaberAppear undoes by setting 1.
            if (self.modelindex == 0) return; // ref g_items.cpp:222 in-flight missile

            PlayerState ps = other.ps;
            int saberBit = 1 << (int)Jk2Weapon.WP_SABER;
            // Clients who already have the saber weapon, or are already Jedi Master, are skipped.
            if ((ps.stats[(int)StatIndex.STAT_WEAPONS] & saberBit) != 0 || ps.isJediMaster)
                return; // ref g_items.cpp:227 already has a saber

            // ref g_items.cpp:235 JM grant
            self.enemy = EntityRef.Client(other);
            // The weapon set is replaced with the saber alone, not added to.
            ps.stats[(int)StatIndex.STAT_WEAPONS] = saberBit;
            ps.weapon = (int)Jk2Weapon.WP_SABER;

            m_World.AddEvent(other, EntityEvent.EV_BECOME_JEDIMASTER, 0);

            // Invulnerability and the announcement are only sent when a gametype host is present.
            IGametypeWorldHost gametype = GametypeHost;
            if (gametype != null)
            {
                gametype.GiveSpawnInvulnerability(other);
                gametype.SendServerCommand(-1, gametype.GetNetname(other) + " has become the Jedi Master!", true);
            }

            ps.isJediMaster = true;
            // saberIndex links the player back to this entity, and ThrowSaberToAttacker looks the
            // saber up through it.
            ps.saberIndex = self.number;

            // ref g_items.cpp:254 JedimasterHealth + spawnpoints.cpp:374 give all force powers
            if (other.Health < 200)
                m_Host.SetHealth(other, 200);

            ForceData fd = ps.fd;
            if (fd.forcePower < 100)
                fd.forcePower = 100;
            // Every one of the 18 force powers is marked known at level 3.
            for (int i = 0; i < 18; i++)
            {
                fd.forcePowersKnown |= 1 << i;
                fd.forcePowerLevel[i] = 3;
            }

            // Starts the 20 s deadline that JMSaberThink keeps extending while the holder stays
            // Jedi Master.
            self.pos2.x = 1f;
            self.pos2.y = Time + 20000; // ref g_items.cpp:260 20s grace

            // Hides the world saber while it is held.
            self.modelindex = 0;
            self.eFlags |= k_HolocronModelOffset; // hide flying saber for non-holder
            self.eType = EntityType.ET_GENERAL;
        }

        // ref log_missile.cpp:684 JM_ThrowSaberToAttacker; PlayerSaber holdable not ported
        public void ThrowSaberToAttacker(ICombatEntity self, ICombatEntity attacker)
        {
            // Looks the saber up through saberIndex. If that entity is missing or held by someone
            // else, m_JMSaberEnt is used instead and bound to this player.
            WorldEntity saber = GetEntity(self.ps.saberIndex);
            if (saber == null || ReferenceEquals(saber.enemy.client, self) == false)
            {
                saber = m_JMSaberEnt;
                if (saber == null || !saber.inuse) return;
                saber.enemy = EntityRef.Client(self);
                self.ps.saberIndex = saber.number;
            }

            bool haveFlight = false;
            IGametypeWorldHost gametype = GametypeHost;
            // When the host reports a saber in flight for this player, the thrown saber keeps that
            // position and velocity.
            if (attacker != null && self.ps.saberInFlight && gametype != null &&
                gametype.TryGetFlyingSaber(self, out Vector3 flyingPos, out Vector3 flyingDelta, out Vector3 flyingOrigin))
            {
                // ref log_missile.cpp:731 continue from saberTrail origin/velocity
                saber.pos.trBase = flyingPos;
                saber.pos.trDelta = flyingDelta;
                saber.currentOrigin = flyingOrigin;
                haveFlight = true;
            }

            self.ps.saberInFlight = true;
            // JMSaberAppear clears the owner, so from here the saber is an unowned missile that
            // anyone can touch.
            JMSaberAppear(saber);

            if (attacker == null)
            {
                // With no attacker, the saber goes straight back to spawn.
                JMSaberReturnToSpawn(saber);
                return;
            }

            if (!haveFlight)
            {
                // Without flight data, the saber starts at the holder's position and flies toward
                // the attacker horizontally. It also rises at the same speed: a direction of (0.6,
                // 0, 0.8) gives (0.6s, s, 0.8s), and the vertical part of the direction is
                // dropped.
                JMSaberMoveTo(saber, self.ps.origin);

                // ref log_missile.cpp:740 thrown up and toward attacker
                Vector3 throwDir = (attacker.ps.origin - saber.pos.trBase).normalized;
                float speed = WorldMath.Units(k_JMSaberThrowSpeedUnits);
                saber.pos.trDelta = new Vector3(throwDir.x * speed, speed, throwDir.z * speed);
            }

            // Both launch paths restart a gravity trajectory from now.
            saber.pos.trType = TrajectoryType.TR_GRAVITY;
            saber.pos.trTime = Time;
            LinkEntity(saber);
        }

        void RunJMSaberMissile(WorldEntity ent) // ref items/g_missile.cpp:23 G_RunStationaryMissile
        {
            Vector3 origin = ent.pos.EvaluateTrajectory(Time);
            PmoveTrace trace = m_World.Trace(ent.currentOrigin, ent.mins, ent.maxs, origin, ent.number, ent.clipmask);

            // A start inside solid leaves the origin unchanged and forces a bounce.
            if (trace.startsolid || trace.allsolid)
                trace.fraction = 0;
            else
                ent.currentOrigin = trace.endpos;

            LinkEntity(ent);

            // Any blocked move bounces.
            if (trace.fraction != 1)
                BounceMissile(ent, trace);
        }

        void BounceMissile(WorldEntity ent, PmoveTrace trace) // ref items/g_missile.cpp:16 G_BounceMissile
        {
            // ref items/g_missile.cpp:45 SnapVectorTowardsInternal of time
            int time = m_PreviousTime + (int)((m_FrameTime - m_PreviousTime) * trace.fraction);

            // ref items/g_missile.cpp:46,50 reflect velocity * bounce
            Vector3 velocity = ent.pos.EvaluateTrajectoryDelta(time);
            float dot = Vector3.Dot(velocity, trace.planeNormal);
            // The reflection uses the fixed k_MissileBounceHalf factor rather than physicsBounce.
            ent.pos.trDelta = (velocity - 2 * dot * trace.planeNormal) * k_MissileBounceHalf;

            // The saber rests when the surface normal's up part exceeds k_MissileRestNormal and
            // the whole reflected speed, not just its vertical part, is small. It settles at the
            // hit point with no lift.
            if (trace.planeNormal.y > k_MissileRestNormal && ent.pos.trDelta.magnitude < WorldMath.Units(40))
            {
                SetOrigin(ent, trace.endpos);
                return;
            }

            // Each bounce that does not end in rest plays one of several saber bounce sounds
            // chosen by Irand.
            m_Events.PlaySound(ent.currentOrigin,
                string.Format(k_SaberBounceSoundFormat, Irand(1, 3)));

            // Nudged 1 unit off the surface, with the trajectory restarted from now.
            ent.currentOrigin += trace.planeNormal * WorldMath.Units(1f);
            ent.pos.trBase = ent.currentOrigin;
            ent.pos.trTime = Time;
        }

        static void JMSaberMoveTo(WorldEntity ent, Vector3 origin)
        {
            // Sets base, spawn origin and current origin together. Return-to-spawn reads
            // s_origin2, which only SP_info_jedimaster_start sets.
            ent.pos.trBase = origin;
            ent.s_origin = origin; // spawn point for return
            ent.currentOrigin = origin;
        }

        static void JMSaberAppear(WorldEntity ent)
        {
            // Makes the saber a visible, ownerless missile, which is the state JMSaberTouch needs
            // before it grants the saber.
            ent.modelindex = 1;
            ent.eFlags &= ~EntityFlags.EF_NODRAW;
            ent.eType = EntityType.ET_MISSILE;
            ent.enemy = EntityRef.None;
        }

        void ResetJMSaber() // ref log_argv.cpp:671 Svcmd_ResetJMModel_f
        {
            WorldEntity ent = m_JMSaberEnt;
            // Only a saber that is held, or away from its spawn, is reset.
            if (ent != null && ent.inuse && (ent.pos2.x != 0 || !ent.enemy.IsNone))
            {
                JMSaberAppear(ent);
                // Velocity is cleared so the saber falls straight down from its spawn point.
                ent.pos.trDelta = Vector3.zero;
                JMSaberReturnToSpawn(ent);
            }
        }

        void JMSaberReturnToSpawn(WorldEntity ent) // ref items/g_items.cpp:32 JM_SaberGoBack
        {
            // Clearing pos2.x marks the saber as home, so JMSaberThink stops counting down. It
            // then falls from the spawn point.
            JMSaberMoveTo(ent, ent.s_origin2);
            ent.pos2.x = 0;
            ent.pos.trType = TrajectoryType.TR_GRAVITY;
            ent.pos.trTime = Time;
            LinkEntity(ent);
        }

        bool TestClientPosition(ICombatEntity ent)
        {
            // Returns true when the client's box at its current origin starts inside solid, player
            // clip or another body. A zero-length trace is enough to test this.
            m_Host.GetBounds(ent, out Vector3 mins, out Vector3 maxs);

            float minHeight = WorldMath.Units(1f);
            // The box is given a height of at least 1 unit so that the test always covers some
            // volume.
            if (maxs.y < minHeight) maxs.y = minHeight;

            Vector3 point = ent.ps.origin;
            PmoveTrace trace = m_World.Trace(point, mins, maxs, point, ent.EntityNumber,
                ContentFlags.CONTENTS_SOLID | ContentFlags.CONTENTS_PLAYERCLIP | ContentFlags.CONTENTS_BODY);

            return trace.startsolid;
        }

        bool TestEntityPosition(WorldEntity ent)
        {
            // Returns true as soon as any pushable client's world-space box touches ent.
            IReadOnlyList<ICombatEntity> clients = m_World.Entities;
            int count = clients.Count;

            for (int i = 0; i < count; i++)
            {
                ICombatEntity client = clients[i];
                if (!IsPushable(client)) continue;

                m_Host.GetBounds(client, out Vector3 worldMins, out Vector3 worldMaxs);

                if (EntityContact(client.ps.origin + worldMins, client.ps.origin + worldMaxs, ent))
                    return true;
            }

            return false;
        }

        // ref g_active.c:7 ClientInActiveState
        static bool IsPushable(ICombatEntity client)
            => client != null && client.IsInUse && client.Team != Jk2Team.TEAM_SPECTATOR;

        // ref g_mover.c:801 TryPushingEntity
        bool TryPushingEntity(ICombatEntity check, WorldEntity pusher, Vector3 move, Vector3 amove)
        {
            // Moves a client with the pusher, including the offset that rotation by amove causes.
            // Returns false only when the client is stuck both after the move and at its old
            // position.
            PlayerState ps = check.ps;

            // ref g_mover.c:808 RESPAWNING clients (origin at spawn, invisible upstream)
            if ((pusher.eFlags & EntityFlags.EF_TELEPORT_BIT) != 0 && ps.groundEntityNum != pusher.number)
                return false;

            // ref g_mover.c:820 save so pusher scan continues on failure
            var pushed = new PushedClient { ent = check, origin = ps.origin, deltayaw = ps.delta_angles[k_YawIndex] };
            // The record keeps the client's origin and yaw delta from before the move.
            m_Pushed.Add(pushed);

            // ref g_mover.c:829 R_ConcatRotations as point rotation for trackChange
            Vector3 local = ps.origin - pusher.currentOrigin;
            // The client's position relative to the pusher is rotated, and the change is added to
            // the straight move.
            Vector3 rotatedLocal = WorldMath.RotatePoint(local, amove);
            Vector3 offset = rotatedLocal - local;

            ps.origin += move + offset;
            // Yaw delta is adjusted so the client's view turns with the pusher.
            ps.delta_angles[k_YawIndex] -= PmoveMath.AngleToShort(amove.y);

            // ref g_mover.c:841 G_DropClientAllTheWayToGround
            if (ps.groundEntityNum != pusher.number)
                ps.groundEntityNum = Jk2Constants.ENTITYNUM_NONE;

            // ref g_mover.c:843 + g_utils.cpp:1026 unlink has no effect here
            if (!TestClientPosition(check))
            {
                // ref g_mover.c:844 unstick
                m_Host.LinkEntity(check);
                // If the new position is free, the push succeeds and the client is re-linked.
                return true;
            }

            // Otherwise the client goes back to its old origin. If that spot is free, the client
            // is treated as not pushed: its record is removed and its ground is cleared.
            ps.origin = pushed.origin;
            if (!TestClientPosition(check))
            {
                ps.groundEntityNum = Jk2Constants.ENTITYNUM_NONE;
                m_Pushed.RemoveAt(m_Pushed.Count - 1);
                return true;
            }

            // Stuck both ways returns false, and the record stays in m_Pushed.
            return false;
        }
    }
}
