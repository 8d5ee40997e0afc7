using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The holdable items (UXML #inventory-select): the selected one's name with up to three held
    /// neighbours per side, laid out by <see cref="InventoryHud"/>; hidden while none is held.
    /// </summary>
    internal sealed class InventorySelectElement
    {
        private const string k_RootName = "inventory-select";
        private const string k_LeftName = "inventory-select-left";
        private const string k_RightName = "inventory-select-right";
        private const string k_NameLabelName = "inventory-select-name";
        private const string k_HiddenClass = "ja-hidden";
        private const string k_ViewName = "MatchView";

        private readonly VisualElement m_Root;
        private readonly Label m_NameLabel;
        private readonly Label[] m_LeftSlots = new Label[InventoryHud.k_SideMax];
        private readonly Label[] m_RightSlots = new Label[InventoryHud.k_SideMax];
        private readonly int[] m_LeftItems = new int[InventoryHud.k_SideMax];
        private readonly int[] m_RightItems = new int[InventoryHud.k_SideMax];
        private readonly int m_NamedMask;

        internal InventorySelectElement(VisualElement root)
        {
            m_Root = HudQuery.Require<VisualElement>(root, k_RootName, k_ViewName);
            m_NameLabel = HudQuery.Require<Label>(root, k_NameLabelName, k_ViewName);
            CollectSlots(HudQuery.Require<VisualElement>(root, k_LeftName, k_ViewName), m_LeftSlots);
            CollectSlots(HudQuery.Require<VisualElement>(root, k_RightName, k_ViewName), m_RightSlots);
            // The item art is missing, so a name stands for an item's graphic; holdable 0 is none.
            for (int holdable = 1; InventoryHud.GetItemName(holdable).Length > 0; holdable++)
                m_NamedMask |= 1 << holdable;
        }

        /// <param name="holdableItems">The held items' mask, bit n for holdable n.</param>
        /// <param name="selected">The selected holdable (0 for none).</param>
        internal void Show(int holdableItems, int selected)
        {
            // The selection holds the centre even when it is none (0, after its item was used), so
            // every held item still shows beside it.
            int shown = holdableItems != 0 ? holdableItems | 1 << selected : 0;
            bool hasItems = InventoryHud.DrawInvenSelect(shown, selected, m_NamedMask,
                m_LeftItems, out int leftCount, m_RightItems, out int rightCount);
            m_Root.EnableInClassList(k_HiddenClass, !hasItems);
            if (!hasItems)
                return;
            ApplySlots(m_LeftSlots, m_LeftItems, leftCount);
            ApplySlots(m_RightSlots, m_RightItems, rightCount);
            m_NameLabel.text = InventoryHud.GetItemName(selected);
        }

        private static void ApplySlots(Label[] slots, int[] items, int count)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i].text = i < count ? InventoryHud.GetItemName(items[i]) : string.Empty;
                slots[i].EnableInClassList(k_HiddenClass, i >= count);
            }
        }

        private static void CollectSlots(VisualElement side, Label[] slots)
        {
            for (int i = 0; i < slots.Length; i++)
                slots[i] = i < side.childCount && side[i] is Label label ? label : new Label();
        }
    }
}
