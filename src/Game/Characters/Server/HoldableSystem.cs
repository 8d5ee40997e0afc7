/*
 * Handles the use of holdable items by a player entity. Generic commands enter through
 * ExecuteGenericCommand, which maps each command to a holdable. The direct-use path checks that
 * the item's bit is set in the holdable stat and that ItemUsable agrees, then dispatches through
 * ItemUse, raises a use event and clears the bit. ItemUsable also emits failure events and sweeps
 * boxes through the world to test for room for a sentry or shield. Spawning a shield or sentry is
 * handed to the world-entity service, which is fetched at call time.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class HoldableSystem
    {
        private const int k_DroneExistMs = 30000;
        private const int k_DroneFirstFireMs = 1500;
        private const int k_MaxMedpackHealAmount = 100;
        private const int k_ZoomModeBinoculars = 2;
        private const float k_BinocularsZoomFov = 40f;
        private const int k_BinocularsEventOff = 1;
        private const int k_BinocularsEventOn = 2;
        /// <summary>
        /// This is the half width of the placement box, and the same value also serves as the
        /// height of the shield box.
        /// </summary>
        private const float k_PlacementHalfWidth = 0.2032f;

        private const int STAT_HEALTH = 0;
        private const int STAT_HOLDABLE_ITEMS = 2;
        private const int STAT_MAX_HEALTH = 8;
        private const int EF_DEAD = 1;
        private const int EF_SEEKERDRONE = 1 << 20;
        private const int PM_FORCEJUMPCHARGE = 1 << 10;
        private const int k_UseItemEventBase = 40;
        private const int CONTENTS_SOLID = 1;
        private const int MASK_PLAYERSOLID = 273;
        private const int MASK_SHOT = 769;

        private static readonly Vector3 s_PlacementMins = new(-k_PlacementHalfWidth, 0f, -k_PlacementHalfWidth);
        /// <summary>
        /// These readonly fields use consts declared further down; const values are fixed at
        /// compile time, so the order of declaration does not matter.
        /// </summary>
        private static readonly Vector3 s_SentryPlacementMaxs = new(k_PlacementHalfWidth, k_SentryPlacementHeight, k_PlacementHalfWidth);
        private static readonly Vector3 s_ShieldPlacementMaxs = new(k_PlacementHalfWidth, k_PlacementHalfWidth, k_PlacementHalfWidth);

        private const float k_SentryPlacementHeight = 0.6096f;
        private const float k_ShieldPlacementHeight = k_PlacementHalfWidth;
        private const float k_SentryPlacementDistance = 2.032f;
        private const float k_ShieldPlacementDistance = 1.6256f;
        /// <summary>
        /// The shield sweep must travel more than 90% of its distance, which means 0.9 × 1.6256 =
        /// 1.46304 must be free before any hit.
        /// </summary>
        private const float k_ShieldMinFreeFraction = .9f;
        private const float k_ShieldGroundProbeDistance = 104.0384f;

        private readonly ICombatWorld m_World;
        private readonly IWorldEntityHost m_Host;
        private readonly WeaponDataTable m_Weapons;
        private readonly Func<IServerWorldEntities> m_GetWorldEntities;

        public HoldableSystem(
            ICombatWorld world,
            IWorldEntityHost host,
            WeaponDataTable weapons,
            Func<IServerWorldEntities> getWorldEntities)
        {
            m_World = world ?? throw new ArgumentNullException(nameof(world));
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
            m_Weapons = weapons ?? throw new ArgumentNullException(nameof(weapons));
            m_GetWorldEntities = getWorldEntities ?? throw new ArgumentNullException(nameof(getWorldEntities));
        }

        public void ItemUse(ICombatEntity ent, Holdable holdable)
        {
            switch (holdable)
            {
                case Holdable.HI_SEEKER:
                    this.ItemUseSeeker(ent);
                    break;
                case Holdable.HI_SHIELD:
                    // The service is fetched on each use; if the delegate returns null, no shield
                    // or sentry is placed.
                    this.m_GetWorldEntities()?.ItemUseShield(ent);
                    break;
                case Holdable.HI_MEDPAC:
                    this.ItemUseMedPack(ent);
                    break;
                case Holdable.HI_BINOCULARS:
                    this.ItemUseBinoculars(ent);
                    break;
                case Holdable.HI_SENTRY_GUN:
                    this.m_GetWorldEntities()?.ItemUseSentry(ent);
                    break;
            }
        }

        public bool ExecuteGenericCommand(ICombatEntity ent, GenericCommand command)
        {
            switch (command)
            {
                case GenericCommand.GENCMD_USE_SEEKER:
                    this.UseHoldableDirectly(ent, Holdable.HI_SEEKER);
                    return true;
                case GenericCommand.GENCMD_USE_FIELD:
                    this.UseHoldableDirectly(ent, Holdable.HI_SHIELD);
                    return true;
                case GenericCommand.GENCMD_USE_BACTA:
                    this.UseHoldableDirectly(ent, Holdable.HI_MEDPAC);
                    return true;
                case GenericCommand.GENCMD_USE_ELECTROBINOCULARS:
                // Both commands toggle the binoculars through the same path.
                case GenericCommand.GENCMD_ZOOM:
                    this.UseBinocularsDirectly(ent);
                    return true;
                case GenericCommand.GENCMD_USE_SENTRY:
                    this.UseHoldableDirectly(ent, Holdable.HI_SENTRY_GUN);
                    return true;
                default:
                    return false;
            }
        }

        public void ItemUseSeeker(ICombatEntity ent)
        {
            PlayerState state = ent.ps;
            state.eFlags |= EF_SEEKERDRONE;
            // Example: if used at time 10000, the drone lasts until 40000 and first fires at
            // 11500.
            state.droneExistTime = m_World.Time + k_DroneExistMs;
            state.droneFireTime = m_World.Time + k_DroneFirstFireMs;
        }

        public void ItemUseBinoculars(ICombatEntity ent)
        {
            PlayerState state = ent.ps;
            // Zoom changes only while the weapon state is 0.
            if (state.weaponstate != 0)
            {
                return;
            }

            if (state.weapon == (int)Jk2Weapon.WP_SABER)
            {
                // "sorry, no sniping with the saber!"
                return;
            }

            // Only modes 0 and 2 toggle, and any other zoom mode is left as it is.
            if (state.zoomMode == 0)
            {
                state.zoomMode = k_ZoomModeBinoculars;
                state.zoomLocked = false;
                state.zoomFov = k_BinocularsZoomFov;
            }
            else if (state.zoomMode == k_ZoomModeBinoculars)
            {
                state.zoomMode = 0;
                // Leaving zoom records the time it ended.
                state.zoomTime = m_World.Time;
            }
        }

        public void ItemUseMedPack(ICombatEntity ent)
        {
            PlayerState state = ent.ps;
            // Both the entity's health and the health stat must be positive, and the dead flag
            // must be clear.
            if (ent.Health <= 0 || state.stats[STAT_HEALTH] <= 0 || (state.eFlags & EF_DEAD) != 0)
            {
                return;
            }

            int maxHealth = state.stats[STAT_MAX_HEALTH];
            if (ent.Health >= maxHealth)
            {
                return;
            }

            // Heals by at most 100, capped at the maximum: health 30 with maximum 150 becomes 130,
            // and health 90 with maximum 100 becomes 100.
            m_Host.SetHealth(ent, Mathf.Min(ent.Health + k_MaxMedpackHealAmount, maxHealth));
        }

        public bool ItemUsable(ICombatEntity ent, int forcedUse)
        {
            PlayerState state = ent.ps;
            if (state.usingATST || (state.pm_flags & PM_FORCEJUMPCHARGE) != 0)
            {
                return false;
            }

            // A forcedUse of 0 means no item was named, so the selected item index in stats[1] is
            // turned into a holdable value through the weapon table.
            if (forcedUse == 0)
            {
                int itemIndex = state.stats[1];
                forcedUse = m_Weapons.GetHoldableTag(itemIndex);
            }

            switch ((Holdable)forcedUse)
            {
                // Refusing a medpac raises no failure event, unlike the cases below.
                case Holdable.HI_MEDPAC:
                    int health = state.stats[STAT_HEALTH];
                    return health < state.stats[STAT_MAX_HEALTH] && health > 0;
                case Holdable.HI_SEEKER:
                    return this.CheckItemUse(
                        (state.eFlags & EF_SEEKERDRONE) == 0,
                        ent,
                        ItemUseFail.SEEKER_ALREADYDEPLOYED);
                case Holdable.HI_SENTRY_GUN:
                    // The && stops early, so an already deployed sentry skips the room trace and
                    // only one failure event is sent.
                    return this.CheckItemUse(!state.fd.sentryDeployed, ent, ItemUseFail.SENTRY_ALREADYPLACED)
                           && this.CheckItemUse(this.HasRoomForSentry(state), ent, ItemUseFail.SENTRY_NOROOM);
                case Holdable.HI_SHIELD:
                    return this.CheckItemUse(this.HasRoomForShield(state), ent, ItemUseFail.SHIELD_NOROOM);
                default:
                    // Binoculars and any unlisted value pass here.
                    return true;
            }
        }

        private void UseHoldableDirectly(ICombatEntity ent, Holdable holdable)
        {
            PlayerState state = ent.ps;
            int holdableBit = 1 << (int)holdable;
            // Using a holdable needs bit 1 << holdable set in the holdable stat; for example, a
            // holdable with value 3 needs bit 8.
            if ((state.stats[STAT_HOLDABLE_ITEMS] & holdableBit) == 0 || !this.ItemUsable(ent, (int)holdable))
            {
                return;
            }

            this.ItemUse(ent, holdable);
            // The event number is the base 40 plus the holdable's value, and clearing the bit
            // afterwards consumes the item.
            m_World.AddEvent(ent, (EntityEvent)(k_UseItemEventBase + (int)holdable), 0);
            state.stats[STAT_HOLDABLE_ITEMS] &= ~holdableBit;
        }

        private void UseBinocularsDirectly(ICombatEntity ent)
        {
            PlayerState state = ent.ps;
            int holdableBit = 1 << (int)Holdable.HI_BINOCULARS;
            if ((state.stats[STAT_HOLDABLE_ITEMS] & holdableBit) == 0
                || !this.ItemUsable(ent, (int)Holdable.HI_BINOCULARS))
            {
                return;
            }

            // Binoculars are toggled without clearing their bit, so they stay available.
            this.ItemUseBinoculars(ent);
            // The event parameter reports the zoom state after the toggle attempt: 1 when zoom is
            // off, 2 when it is on.
            m_World.AddEvent(
                ent,
                EntityEvent.EV_USE_ITEM5,
                state.zoomMode == 0 ? k_BinocularsEventOff : k_BinocularsEventOn);
        }

        private bool CheckItemUse(bool isPossible, ICombatEntity ent, ItemUseFail failReason)
        {
            if (!isPossible)
            {
                m_World.AddEvent(ent, EntityEvent.EV_ITEMUSEFAIL, (int)failReason);
            }

            return isPossible;
        }

        private bool HasRoomForSentry(PlayerState ps)
        {
            // The sentry box is swept from origin to 2.032 ahead along the yaw direction, and it
            // spans from origin height up to 0.6096.
            PmoveMath.YawVectors(ps.viewangles.y, out Vector3 forward, out _);
            Vector3 end = ps.origin + (forward * k_SentryPlacementDistance);
            PmoveTrace trace = m_World.Trace(
                ps.origin,
                s_PlacementMins,
                s_SentryPlacementMaxs,
                end,
                ps.clientNum,
                MASK_PLAYERSOLID);
            // There is room when the sweep is unblocked or hits the player's own entity, and the
            // box did not start inside solid.
            return (trace.fraction == 1f || trace.entityNum == ps.clientNum) && !trace.startsolid && !trace.allsolid;
        }

        private bool HasRoomForShield(PlayerState ps)
        {
            PmoveMath.AngleVectors(ps.viewangles, out Vector3 forward, out _, out _);
            // Zeroing y flattens the forward vector without renormalizing it, so a pitched view
            // shortens the horizontal sweep.
            forward.y = 0f;
            Vector3 end = ps.origin + (forward * k_ShieldPlacementDistance);
            PmoveTrace trace = m_World.Trace(
                ps.origin,
                s_PlacementMins,
                s_ShieldPlacementMaxs,
                end,
                ps.clientNum,
                MASK_SHOT);
            if (trace.fraction <= k_ShieldMinFreeFraction || trace.startsolid || trace.allsolid)
            {
                return false;
            }

            Vector3 start = trace.endpos;
            // The second sweep drops the box 104.0384 straight down from where the forward sweep
            // ended. Only starting in solid fails, so finding no ground still counts as room.
            end = start + (Vector3.down * k_ShieldGroundProbeDistance);
            trace = m_World.Trace(
                start,
                s_PlacementMins,
                s_ShieldPlacementMaxs,
                end,
                ps.clientNum,
                CONTENTS_SOLID);
            return !trace.startsolid && !trace.allsolid;
        }
    }
}
