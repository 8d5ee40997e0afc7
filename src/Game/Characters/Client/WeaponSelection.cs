using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Pure weapon-selection decisions for FN_NextWeapon / FN_Weapon.
    /// </summary>
    internal static class WeaponSelection
    {
        /// <summary>
        /// Pass this as autoswitch to OutOfAmmoChange to keep it from falling back to slots 10 to
        /// 13.
        /// </summary>
        public const int k_AutoSwitchSafe = 1;
        public const int k_NoSelection = -1;

        /// <summary>
        /// Slots run from 0 to 15. Slot 0 is never selectable because WeaponSelectable rejects it.
        /// </summary>
        private const int k_WeaponSlots = 16;
        private const int k_HighestSlotNumber = 15;

        public static bool WeaponCheck(PlayerState ps, WeaponDataTable weapons, int weap)
        {
            var data = weapons[weap];
            var ammo = ps.ammo[data.ammoIndex];
            // Either fire mode is enough. With ammo 5, primary cost 8 and alt cost 4, the weapon
            // still counts as usable.
            return ammo >= data.energyPerShot || ammo >= data.altEnergyPerShot;
        }

        public static bool WeaponSelectable(PlayerState ps, WeaponDataTable weapons, int i)
        {
            // This guards the ammo and bit lookups below. Without it, 1 << i would wrap for i of
            // 32 or more.
            if (i <= 0 || i >= k_WeaponSlots)
            {
                return false;
            }

            if (!WeaponCheck(ps, weapons, i))
            {
                return false;
            }

            if (i == 13 && ps.ammo[weapons[i].ammoIndex] < 1 && !ps.hasDetPackPlanted)
            {
                // Don't have the detonator out unless there is something to blow up.
                return false;
            }

            // HOLDABLE is a bitmask with bit i set for each held slot. Shift binds tighter than &,
            // so this tests stats & (1 << i).
            return (ps.stats[(int)StatIndex.STAT_WEAPONS] & 1 << i) != 0;
        }

        /// <summary>
        /// Walks one step at a time in the given direction until a selectable weapon is found.
        /// </summary>
        public static int NextWeapon(
            PlayerState ps,
            WeaponDataTable weapons,
            int weaponSelect,
            int direction)
        {
            // While weapons are disabled or an emplacement is in use, the selection never changes.
            if ((ps.pm_flags & PmFlags.PMF_NOWEAPON) != 0 || ps.emplacedIndex != 0)
            {
                return weaponSelect;
            }

            var i = weaponSelect;
            // Sixteen steps make one full lap, with the last step landing on weaponSelect itself,
            // so the loop always ends.
            for (var count = 0; count < k_WeaponSlots; count++)
            {
                i += direction > 0 ? 1 : -1;
                // Going up wraps 15 to 0, and going down wraps 0 to 15.
                if (i >= k_WeaponSlots)
                {
                    i = 0;
                }
                else if (i < 0)
                {
                    i = k_HighestSlotNumber;
                }

                if (WeaponSelectable(ps, weapons, i))
                {
                    return i;
                }
            }

            return weaponSelect;
        }

        /// <summary>
        /// Maps an input slot to a weapon.
        /// <paramref name="num"/> 1 means "melee": the saber if held, otherwise slot 1.
        /// <paramref name="isSaberSwitch"/> is set when slot 1 toggles sabers rather than selecting a weapon.
        /// </summary>
        public static int Weapon(
            PlayerState ps,
            WeaponDataTable weapons,
            int num,
            out bool isSaberSwitch)
        {
            isSaberSwitch = false;
            if ((ps.pm_flags & PmFlags.PMF_NOWEAPON) != 0 || ps.emplacedIndex != 0)
            {
                return k_NoSelection;
            }

            if (num is < 1 or > k_HighestSlotNumber)
            {
                return k_NoSelection;
            }

            // Pressing key 1 while slot 2 is out never selects anything. It only flags a saber
            // switch, and only when weaponTime is below 1.
            if (num == 1 && ps.weapon == 2)
            {
                isSaberSwitch = ps.weaponTime < 1;
                return k_NoSelection;
            }

            // Keys above 1 are shifted up one slot, so slot 2 is reachable only through key 1. Key
            // 3 gives slot 4, and key 15 gives 16.
            if (num > 1)
            {
                num++;
            }
            else
            {
                num = (ps.stats[(int)StatIndex.STAT_WEAPONS] & 1 << 2) != 0 ? 2 : 1;
            }

            // Keys 14 and 15 land past slot 14 and are rejected here.
            if (num > 14)
            {
                return k_NoSelection;
            }

            // CycleExplosives always returns a slot from 11 to 13, and that slot must still pass
            // the check below.
            if (num >= 11 && num <= 13)
            {
                num = CycleExplosives(ps, weapons, num);
            }

            if (!WeaponSelectable(ps, weapons, num))
            {
                return k_NoSelection;
            }

            return num;
        }

        /// <summary>
        /// Picks a new weapon after the current one is out of ammo.
        /// When <paramref name="autoswitch"/> is <see cref="k_AutoSwitchSafe"/>, explosives are skipped.
        /// </summary>
        public static int OutOfAmmoChange(
            PlayerState ps,
            WeaponDataTable weapons,
            int weaponSelect,
            int oldWeapon,
            int autoswitch)
        {
            // The search counts down, so higher slots are preferred. Slots 14 and 15 are never
            // picked here.
            for (var i = 13; i > 0; i--)
            {
                if (WeaponSelectable(ps, weapons, i))
                {
                    var isExplosive = i == 12 || i == 13 || i == 11 || i == 10;
                    if (autoswitch == k_AutoSwitchSafe && isExplosive)
                    {
                        continue;
                    }

                    // The emptied weapon is skipped. If nothing else qualifies, the current
                    // selection is kept.
                    if (i != oldWeapon)
                    {
                        return i;
                    }
                }
            }

            return weaponSelect;
        }

        /// <summary>
        /// Cycles to the next selectable explosive among slots 11 to 13.
        /// </summary>
        private static int CycleExplosives(PlayerState ps, WeaponDataTable weapons, int num)
        {
            int weaponCommited;

            var loopAround = false;

            if (ps.weapon >= 11 && ps.weapon <= 13)
            {
                // if we already have an explosive in hand, use it as the starting point
                num = ps.weapon;
                weaponCommited = num;
                num++;
            }
            else
            {
                weaponCommited = num;
            }

            if (num > 13)
            {
                num = 11;
            }

            // The count cap bounds the walk. It stops on the first selectable slot, or when it
            // comes back around to weaponCommited. With 12 held, 13 unusable and 11 held, the walk
            // goes 13, then wraps to 11 and returns 11.
            for (var count = 0; count < 7 && (weaponCommited != num || !loopAround); num++, count++)
            {
                if (num > 13)
                {
                    num = 11;
                    loopAround = true;
                }

                if (WeaponSelectable(ps, weapons, num) || num == weaponCommited)
                {
                    break;
                }
            }

            // If the loop ran out by its condition, num was incremented past 13, and it is mapped
            // back to 11.
            if (num <= 13)
            {
                return num;
            }

            num = 11;
            return num;
        }
    }
}
