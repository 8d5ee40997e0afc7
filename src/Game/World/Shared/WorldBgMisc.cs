/*
 * Decides whether a player may pick up an item and whether the player is within touch range of it.
 * It also applies a jump pad's launch velocity. CanItemBeGrabbed validates the item index and
 * applies the blocks that hold for every item. It then dispatches by item type, and private
 * helpers handle weapons and flags. The caller passes in the item table, the ammo limits and the
 * entity state.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    /// <summary>
    /// <c>bg_misc.c</c>-Teile der Gegenstandsverwaltung, die kein Netcode-Objekt
    /// voraussetzen: die Aufnahmeprüfung, die Berührungsprüfung
    /// <c>BG_PlayerTouchesItem</c> und <c>BG_TouchJumpPad</c>.
    /// </summary>
    public static class WorldBgMisc
    {
        private const float k_TouchForward = 1.1176f;
        private const float k_TouchBackward = 1.27f;
        private const float k_TouchSide = 0.9144f;
        private const float k_TouchHeight = 0.9144f;
        private const int k_SmallHealthQuantity = 5;
        private const int k_MegaHealthQuantity = 100;
        private const int k_OverMaxHealthFactor = 2;

        /// <summary>
        /// <c>BG_CanItemBeGrabbed</c> (<c>bg_misc.c</c>). <paramref name="items"/>
        /// ist <c>bg_itemlist</c>, <paramref name="weapons"/> liefert die
        /// Munitions-Obergrenzen.
        /// Item-Index ist der <c>itemList[]</c>-Index (1 … <c>NumItems</c> − 1).
        /// </summary>
        public static bool CanItemBeGrabbed(Jk2Gametype gametype, ItemTable items,
            WeaponDataTable weapons, in ItemEntityState ent, PlayerState ps)
        {
            // Index 0, the table's not-found entry, is rejected along with out-of-range values by
            // throwing, not by returning false.
            if (ent.modelindex < 1 || ent.modelindex >= items.NumItems)
            {
                throw new ArgumentOutOfRangeException(nameof(ent), ent.modelindex,
                    "BG_CanItemBeGrabbed: index out of range");
            }

            ItemData item = items[ent.modelindex];
            int[] stats = ps.stats;
            int maxHealth = stats[(int)StatIndex.STAT_MAX_HEALTH];

            // A Jedi master may not take weapons or ammo; an active duel blocks every pickup.
            if (ps.isJediMaster)
            {
                if (item.giType == ItemType.IT_WEAPON || item.giType == ItemType.IT_AMMO)
                {
                    return false;
                }
            }

            if (ps.duelInProgress)
            {
                return false;
            }

            switch (item.giType)
            {
                case ItemType.IT_WEAPON:
                    return CanWeaponBeGrabbed(in item, in ent, ps);

                case ItemType.IT_AMMO:
                    // Here giTag is the ammo index; pickup is allowed only while below that ammo
                    // type's maximum.
                    return ps.ammo[item.giTag] < weapons.GetAmmoMax(item.giTag);

                case ItemType.IT_ARMOR:
                    // Here giTag is a multiplier: with max health 100 and giTag 1, armor must be
                    // below 100.
                    return stats[(int)StatIndex.STAT_ARMOR] < maxHealth * item.giTag;

                case ItemType.IT_HEALTH:
                    if ((ps.fd.forcePowersActive & 1 << (int)ForcePower.FP_RAGE) != 0)
                    {
                        return false;
                    }

                    // Quantities 5 and 100 may heal up to twice max health, for example while
                    // health is at most 199 with max 100, since the test is strict. Other health
                    // items stop at max health.
                    return item.quantity == k_SmallHealthQuantity || item.quantity == k_MegaHealthQuantity
                        ? stats[(int)StatIndex.STAT_HEALTH] < maxHealth * k_OverMaxHealthFactor
                        : stats[(int)StatIndex.STAT_HEALTH] < maxHealth;

                case ItemType.IT_POWERUP:
                    // überlappende Powerups sind nicht unterstützt
                    return ps.powerups[(int)Powerup.PW_YSALAMIRI] == 0
                           || item.giTag == (int)Powerup.PW_YSALAMIRI;

                case ItemType.IT_TEAM:
                    return CanFlagBeGrabbed(gametype, in item, in ent, ps);

                case ItemType.IT_HOLDABLE:
                    // Refused if the bit for this holdable is already set in STAT_HOLDABLE_ITEMS.
                    return (stats[(int)StatIndex.STAT_HOLDABLE_ITEMS] & 1 << item.giTag) == 0;

                default:
                    return false;
            }
        }

        /// <summary>Analog <c>BG_PlayerTouchesItem</c> (<c>bg_misc.c</c>).</summary>
        public static bool PlayerTouchesItem(PlayerState ps, Vector3 itemOrigin)
        {
            Vector3 relative = ps.origin - itemOrigin;
            // forwardDistance is item x minus player x, so the range is asymmetric. The player may
            // stand up to k_TouchForward below the item's x and up to k_TouchBackward above it. z
            // is checked against k_TouchHeight and y against k_TouchSide, and all bounds are
            // inclusive.
            float forwardDistance = -relative.x;
            return forwardDistance <= k_TouchForward
                   && forwardDistance >= -k_TouchBackward
                   && Mathf.Abs(relative.z) <= k_TouchHeight
                   && Mathf.Abs(relative.y) <= k_TouchSide;
        }

        /// <summary>
        /// <c>BG_TouchJumpPad</c> (<c>bg_misc.c</c>): merkt den Pad für den
        /// Folge-Frame und ersetzt die Geschwindigkeit.
        /// </summary>
        public static void TouchJumpPad(PlayerState ps, int jumppadNumber, Vector3 origin2)
        {
            // Only normal and floating movement types are launched; any other type leaves the
            // state untouched.
            if (ps.pm_type != (int)PlayerMoveType.PM_NORMAL && ps.pm_type != (int)PlayerMoveType.PM_FLOAT)
            {
                return;
            }

            ps.jumppad_ent = jumppadNumber;
            ps.jumppad_frame = ps.pmove_framecount;
            // origin2 replaces the velocity outright rather than being added to it.
            ps.velocity = origin2;
        }

        private static bool CanWeaponBeGrabbed(in ItemData item, in ItemEntityState ent, PlayerState ps)
        {
            // An entity whose generic1 is this client and whose powerups are nonzero is refused.
            if (ent.generic1 == ps.clientNum && ent.powerups != 0)
            {
                return false;
            }

            bool dropped = (ent.eFlags & (int)EntityFlags.EF_DROPPEDWEAPON) != 0;
            bool owned = (ps.stats[(int)StatIndex.STAT_WEAPONS] & 1 << item.giTag) != 0;
            bool isExplosive = item.giTag == (int)Jk2Weapon.WP_THERMAL
                               || item.giTag == (int)Jk2Weapon.WP_TRIP_MINE
                               || item.giTag == (int)Jk2Weapon.WP_DET_PACK;
            // Owned weapons are refused unless the entity was dropped or the weapon is thermal,
            // trip mine or det pack.
            return dropped || !owned || isExplosive;
        }

        private static bool CanFlagBeGrabbed(Jk2Gametype gametype, in ItemData item,
            in ItemEntityState ent, PlayerState ps)
        {
            // Flags exist only in CTF and CTY; any other gametype, or a team other than red or
            // blue, returns false.
            if (gametype != Jk2Gametype.GT_CTF && gametype != Jk2Gametype.GT_CTY)
            {
                return false;
            }

            // The persistent team decides which flag is the player's own; a nonzero modelindex2
            // lets a player take their own flag.
            int team = ps.persistant[(int)PersistantIndex.PERS_TEAM];
            if (team == (int)Jk2Team.TEAM_RED)
            {
                // gegnerische Flagge, eigene fallengelassene oder Rückkehr mit gegnerischer
                return item.giTag == (int)Powerup.PW_BLUEFLAG
                       || (item.giTag == (int)Powerup.PW_REDFLAG && ent.modelindex2 != 0)
                       || (item.giTag == (int)Powerup.PW_REDFLAG && ps.powerups[(int)Powerup.PW_BLUEFLAG] != 0);
            }

            if (team == (int)Jk2Team.TEAM_BLUE)
            {
                // gegnerische Flagge, eigene fallengelassene oder Rückkehr mit gegnerischer
                return item.giTag == (int)Powerup.PW_REDFLAG
                       || (item.giTag == (int)Powerup.PW_BLUEFLAG && ent.modelindex2 != 0)
                       || (item.giTag == (int)Powerup.PW_BLUEFLAG && ps.powerups[(int)Powerup.PW_REDFLAG] != 0);
            }

            return false;
        }
    }
}
