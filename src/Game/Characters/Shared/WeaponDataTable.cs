/*
 * Loads weapon, ammo and holdable-item data from a JSON document and serves it by index.
 * Newtonsoft.Json fills the WeaponDefinitionFile classes. The constructor checks the weapon count
 * and copies each entry into an immutable WeaponData slot chosen by parsing its name as Jk2Weapon.
 * Holdable entries fill two lookup arrays, one from Holdable tag to item index and one back.
 */
using System;
using Newtonsoft.Json;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    [Serializable]
    public class WeaponDefinition
    {
        public string weapon;
        public int ammoIndex;
        public int ammoLow;
        public int energyPerShot;
        public int fireTime;
        public int range;
        public int altEnergyPerShot;
        public int altFireTime;
        public int altRange;
        public int chargeSubTime;
        public int altChargeSubTime;
        public int chargeSub;
        public int altChargeSub;
        public int maxCharge;
        public int altMaxCharge;
        /// <summary>
        /// WeaponData reads this as x, y, z, so fewer than three values throw when the table is
        /// built.
        /// </summary>
        public float[] muzzlePoint;
    }

    [Serializable]
    public class AmmoDefinition
    {
        public string ammo;
        public int max;
    }

    [Serializable]
    public class HoldableItemDefinition
    {
        public string holdable;
        public int giTag;
        public int itemIndex;
    }

    [Serializable]
    public class WeaponDefinitionFile
    {
        public string source;
        public WeaponDefinition[] weapons;
        public AmmoDefinition[] ammo;
        public HoldableItemDefinition[] holdableItems;
    }

    /// <summary>
    /// Read-only view of one weapon entry from JK2_Weapons.json.
    /// </summary>
    public readonly struct WeaponData
    {
        public readonly int ammoIndex;
        public readonly int ammoLow;
        public readonly int energyPerShot;
        public readonly int fireTime;
        public readonly int range;
        public readonly int altEnergyPerShot;
        public readonly int altFireTime;
        public readonly int altRange;
        public readonly int chargeSubTime;
        public readonly int altChargeSubTime;
        public readonly int chargeSub;
        public readonly int altChargeSub;
        public readonly int maxCharge;
        public readonly int altMaxCharge;
        public readonly UnityEngine.Vector3 muzzlePoint;

        public WeaponData(WeaponDefinition definition)
        {
            ammoIndex = definition.ammoIndex;
            ammoLow = definition.ammoLow;
            energyPerShot = definition.energyPerShot;
            fireTime = definition.fireTime;
            range = definition.range;
            altEnergyPerShot = definition.altEnergyPerShot;
            altFireTime = definition.altFireTime;
            altRange = definition.altRange;
            chargeSubTime = definition.chargeSubTime;
            altChargeSubTime = definition.altChargeSubTime;
            chargeSub = definition.chargeSub;
            altChargeSub = definition.altChargeSub;
            maxCharge = definition.maxCharge;
            altMaxCharge = definition.altMaxCharge;
            muzzlePoint = new UnityEngine.Vector3(
                definition.muzzlePoint[0],
                definition.muzzlePoint[1],
                definition.muzzlePoint[2]);
        }
    }

    public sealed class WeaponDataTable
    {
        /// <summary>
        /// One slot per Jk2Weapon value, indexed by the enum's integer.
        /// </summary>
        private readonly WeaponData[] m_Weapons = new WeaponData[16];
        private readonly int[] m_AmmoMax;
        /// <summary>
        /// Indexed by Holdable tag, so a tag of 7 or more throws while loading.
        /// </summary>
        private readonly int[] m_ItemIndexByHoldableTag = new int[7];
        private readonly int[] m_HoldableTagByItemIndex;

        public WeaponDataTable(WeaponDefinitionFile file)
        {
            // The file must list exactly 16 weapons. A name repeated in the file overwrites the
            // earlier slot and leaves another slot at its default values.
            if (file.weapons.Length != m_Weapons.Length)
            {
                throw new ArgumentException(
                    $"JK2_Weapons.json enthaelt {file.weapons.Length} Waffen, erwartet {m_Weapons.Length}");
            }

            foreach (WeaponDefinition definition in file.weapons)
            {
                // Enum.TryParse here is case-sensitive and also accepts numeric strings. A parsed
                // value outside the 16 slots throws.
                m_Weapons[(int)Parse<Jk2Weapon>(definition.weapon)] = new WeaponData(definition);
            }

            // Ammo maxima are kept in file order, so ammoIndex values in weapon entries refer to
            // positions in the ammo list.
            m_AmmoMax = new int[file.ammo.Length];
            for (int index = 0; index < file.ammo.Length; index++)
            {
                m_AmmoMax[index] = file.ammo[index].max;
            }

            // The reverse table is sized by the largest itemIndex. For example, indices 3, 5 and 9
            // give length 10, with unlisted slots left at 0.
            int maxItemIndex = 0;
            foreach (HoldableItemDefinition holdable in file.holdableItems)
            {
                maxItemIndex = Math.Max(maxItemIndex, holdable.itemIndex);
            }

            m_HoldableTagByItemIndex = new int[maxItemIndex + 1];
            foreach (HoldableItemDefinition holdable in file.holdableItems)
            {
                int tag = (int)Parse<Holdable>(holdable.holdable);
                m_ItemIndexByHoldableTag[tag] = holdable.itemIndex;
                m_HoldableTagByItemIndex[holdable.itemIndex] = tag;
            }
        }

        public static WeaponDataTable FromJson(string json)
        {
            // The constructor dereferences the weapons, ammo and holdableItems arrays, so a
            // document missing any of them fails there.
            return new WeaponDataTable(JsonConvert.DeserializeObject<WeaponDefinitionFile>(json));
        }

        /// <summary>
        /// There is no range check beyond the array's own, so an index outside 0..15 throws.
        /// </summary>
        public WeaponData this[Jk2Weapon weapon] => m_Weapons[(int)weapon];
        public WeaponData this[int weaponIndex] => m_Weapons[weaponIndex];
        public int AmmoTypeCount => m_AmmoMax.Length;
        public int GetAmmoMax(int ammoIndex) => m_AmmoMax[ammoIndex];

        /// <summary>
        /// Returns 0 both for indices outside the table and for slots no holdable filled.
        /// </summary>
        public int GetHoldableTag(int itemIndex)
        {
            return itemIndex >= 0 && itemIndex < m_HoldableTagByItemIndex.Length
                ? m_HoldableTagByItemIndex[itemIndex]
                : 0;
        }

        public int GetItemIndexByTag(int tag)
        {
            return tag >= 0 && tag < m_ItemIndexByHoldableTag.Length
                ? m_ItemIndexByHoldableTag[tag]
                : 0;
        }

        /// <summary>
        /// Turns an unknown name into an ArgumentException that names the enum and the value.
        /// </summary>
        private static TEnum Parse<TEnum>(string value) where TEnum : struct, Enum
        {
            if (!Enum.TryParse(value, out TEnum parsed))
            {
                throw new ArgumentException($"Unbekannter {typeof(TEnum).Name}-Wert in JK2_Weapons.json: '{value}'");
            }

            return parsed;
        }
    }
}
