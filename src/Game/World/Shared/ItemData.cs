/*
 * Loads item definitions into an immutable table and looks items up by class name, or by powerup,
 * holdable or weapon tag. Each lookup scans linearly from index 1 and returns the first match. The
 * value 0 means not found, so entry 0 of the definition file is never returned by a lookup.
 */
using System;
using Synotia.JediArena.Runtime.DataManagement;

namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    public readonly struct ItemData
    {
        public readonly string classname;
        public readonly string pickup_sound;
        public readonly string[] world_model;
        public readonly string icon;
        public readonly int quantity;
        public readonly ItemType giType;
        public readonly int giTag;

        public ItemData(ItemDefinition definition)
        {
            // Null strings and a null model list become empty values, so ItemData fields are never
            // null.
            classname = definition.classname ?? string.Empty;
            pickup_sound = definition.pickup_sound ?? string.Empty;
            world_model = definition.world_model ?? Array.Empty<string>();
            icon = definition.icon ?? string.Empty;
            quantity = definition.quantity;
            // Cast without a range check; an unknown value is kept as is.
            giType = (ItemType)definition.giTypeValue;
            giTag = definition.giTagValue;
        }
    }

    public sealed class ItemTable
    {
        private readonly ItemData[] m_Items;

        /// <summary>Anzahl <c>itemList[]</c>-Einträge.</summary>
        public int NumItems => m_Items.Length;
        public ItemData this[int index] => m_Items[index];

        public ItemTable(ItemDefinitionFile file)
        {
            // At least two entries are required because index 0 is reserved as the not-found
            // result; a null file or item list throws as well.
            if (file?.items == null || file.items.Length < 2)
            {
                throw new ArgumentException("JK2_Items.json enthaelt keine Items.", nameof(file));
            }

            m_Items = new ItemData[file.items.Length];
            for (int itemIndex = 0; itemIndex < m_Items.Length; itemIndex++)
            {
                m_Items[itemIndex] = new ItemData(file.items[itemIndex]);
            }
        }

        /// <summary>Klassenname über die Item-Liste auflösen.</summary>
        public int FindItem(string classname)
        {
            for (int itemIndex = 1; itemIndex < m_Items.Length; itemIndex++)
            {
                // Case-insensitive ordinal compare; with duplicate class names the lowest index
                // wins.
                if (string.Equals(m_Items[itemIndex].classname, classname, StringComparison.OrdinalIgnoreCase))
                {
                    return itemIndex;
                }
            }

            return 0;
        }

        public int FindItemForPowerup(Characters.Shared.Powerup powerup)
        {
            for (int itemIndex = 1; itemIndex < m_Items.Length; itemIndex++)
            {
                // Team items such as the flags share the powerup tag space, so both IT_POWERUP and
                // IT_TEAM entries can match.
                if ((m_Items[itemIndex].giType == ItemType.IT_POWERUP || m_Items[itemIndex].giType == ItemType.IT_TEAM)
                    && m_Items[itemIndex].giTag == (int)powerup)
                {
                    return itemIndex;
                }
            }

            return 0;
        }

        public int FindItemForHoldable(Characters.Shared.Holdable holdable)
        {
            return FindItemByTag(ItemType.IT_HOLDABLE, (int)holdable);
        }

        public int FindItemForWeapon(Characters.Shared.Jk2Weapon weapon)
        {
            return FindItemByTag(ItemType.IT_WEAPON, (int)weapon);
        }

        /// <summary>
        /// Type and tag must both match; holdable and weapon enums are compared as plain ints.
        /// </summary>
        private int FindItemByTag(ItemType type, int tag)
        {
            for (int itemIndex = 1; itemIndex < m_Items.Length; itemIndex++)
            {
                if (m_Items[itemIndex].giType == type && m_Items[itemIndex].giTag == tag)
                {
                    return itemIndex;
                }
            }

            return 0;
        }
    }
}
