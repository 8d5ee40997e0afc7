/*
 * Builds a fixed row of eight hidden icon slots under the active-powers container. Each Set call
 * fills the slots from the left: first the powers reported by ForcePowerHud.DrawActivePowers, then
 * the rage-recovery icon. Every slot after the last one filled is hidden. Textures are looked up
 * once in the constructor and reused on every call.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The active-powers strip: icons of the active duration powers, then rage recovery; unused slots are hidden.
    /// </summary>
    internal sealed class ActiveForcePowersElement
    {
        private const string k_ContainerName = "active-powers";
        private const string k_IconClass = "hud-active-powers__icon";
        private const string k_HiddenClass = "ja-hidden";

        // Up to seven power icons plus the rage-recovery icon.
        private const int k_SlotCount = 8;

        private readonly VisualElement[] m_Slots = new VisualElement[k_SlotCount];
        /// <summary>
        /// Indexed by the values DrawActivePowers writes into m_Icons, so those values must lie in
        /// 0..17. Entries for which IsDurationPower is false stay null and are skipped when shown.
        /// </summary>
        private readonly Texture2D[] m_IconTextures = new Texture2D[18];
        private readonly Texture2D m_RageRecoveryTexture;
        private readonly int[] m_Icons = new int[7];

        internal ActiveForcePowersElement(VisualElement root)
        {
            VisualElement container = HudQuery.Require<VisualElement>(root, k_ContainerName, "MatchView");
            for (int i = 0; i < m_IconTextures.Length; i++)
            {
                if (global::Synotia.JediArena.Runtime.ForcePowerHud.IsDurationPower(i))
                    m_IconTextures[i] = HudTextures.Find(HudArt.HolocronIcons(i));
            }

            m_RageRecoveryTexture = HudTextures.Find("gfx/mp/f_icon_ragerec");

            for (int i = 0; i < m_Slots.Length; i++)
            {
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList(k_IconClass);
                icon.AddToClassList(k_HiddenClass);
                container.Add(icon);
                m_Slots[i] = icon;
            }
        }

        internal void Set(int forcePowersActive, bool isRageRecovering)
        {
            int visibleIcons = global::Synotia.JediArena.Runtime.ForcePowerHud.DrawActivePowers(forcePowersActive, m_Icons);
            int count = 0;
            // count is the next free slot, so a power with no texture takes no slot. For example,
            // with two reported powers where the second has no texture, and rage recovery on: slot
            // 0 gets the first power, slot 1 the rage icon, and slots 2 to 7 are hidden.
            for (int i = 0; i < visibleIcons; i++)
                count = ShowIcon(count, m_IconTextures[m_Icons[i]]);

            if (isRageRecovering)
                count = ShowIcon(count, m_RageRecoveryTexture);

            // Hides every slot past the last one filled, including slots that a previous call had
            // shown.
            for (int i = count; i < m_Slots.Length; i++)
            {
                m_Slots[i].EnableInClassList(k_HiddenClass, true);
            }
        }

        private int ShowIcon(int slotIndex, Texture2D texture)
        {
            if (texture == null)
                return slotIndex;

            VisualElement slot = m_Slots[slotIndex];
            HudTextures.Apply(slot, texture);
            slot.EnableInClassList(k_HiddenClass, false);
            return slotIndex + 1;
        }
    }
}
