/*
 * Drives the force-power selection bar. Show asks ForcePowerHud for the icons on each side of the
 * selected power, fills three slots per side plus a centre slot and a name label, and makes the
 * bar visible. It then arms a timer that fades the bar out 1400 ms later. While the bar is shown,
 * the left and right prongs use an "on" texture and an active class, and fading switches them
 * back. Icon textures for power ids 0 to 17 and the prong textures are looked up once in the
 * constructor. Each Show call only applies textures already loaded.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    internal sealed class ForceSelectElement
    {
        private const string k_RootName             = "force-select";
        private const string k_LeftName             = "force-select-left";
        private const string k_RightName            = "force-select-right";
        private const string k_CenterName           = "force-select-center";
        private const string k_NameLabelName        = "force-select-name";
        private const string k_BackgroundTopName    = "force-select-background-top";
        private const string k_BackgroundBottomName = "force-select-background-bottom";
        private const string k_ProngLeftName        = "prong-left";
        private const string k_ProngRightName       = "prong-right";
        private const string k_FadedOutClass        = "ja-hud-fade--out";
        private const string k_HiddenClass          = "ja-hidden";
        private const string k_ProngActiveClass     = "hud-prong--active";
        internal const int   k_WeaponSelectTimeMs = 1400;
        private readonly VisualElement        m_Root;
        private readonly VisualElement        m_Center;
        private readonly VisualElement        m_ProngLeft;
        private readonly VisualElement        m_ProngRight;
        private readonly Label                m_NameLabel;
        private readonly Texture2D            m_ProngOffTexture;
        private readonly Texture2D            m_ProngOnTexture;
        /// <summary>
        /// Each side array holds k_SideMax entries, so it can take the most icons DrawForceSelect
        /// puts on a side.
        /// </summary>
        private readonly VisualElement[]      m_LeftSlots  = new VisualElement[ForcePowerHud.k_SideMax];
        private readonly VisualElement[]      m_RightSlots = new VisualElement[ForcePowerHud.k_SideMax];
        private readonly int[]                m_LeftIcons  = new int[ForcePowerHud.k_SideMax];
        private readonly int[]                m_RightIcons = new int[ForcePowerHud.k_SideMax];
        /// <summary>
        /// Indexed by power id. The size of 18 matches the shown-power limit in ForcePowerHud.
        /// </summary>
        private readonly Texture2D[]          m_IconTextures = new Texture2D[18];
        private readonly IVisualElementScheduledItem m_HideTimer;

        internal ForceSelectElement(VisualElement root)
        {
            m_Root       = HudQuery.Require<VisualElement>(root, k_RootName, "MatchView");
            m_Center     = HudQuery.Require<VisualElement>(root, k_CenterName, "MatchView");
            m_NameLabel  = HudQuery.Require<Label>(root, k_NameLabelName, "MatchView");
            m_ProngLeft  = HudQuery.Require<VisualElement>(root, k_ProngLeftName, "MatchView");
            m_ProngRight = HudQuery.Require<VisualElement>(root, k_ProngRightName, "MatchView");
            CollectSlots(HudQuery.Require<VisualElement>(root, k_LeftName, "MatchView"), m_LeftSlots, k_LeftName);
            CollectSlots(HudQuery.Require<VisualElement>(root, k_RightName, "MatchView"), m_RightSlots, k_RightName);
            for (int i = 0; i < m_IconTextures.Length; i++)
                m_IconTextures[i] = HudTextures.Find(HudArt.HolocronIcons(i));
            Texture2D bar = HudTextures.Find("gfx/hud/background_f");
            HudTextures.Apply(HudQuery.Require<VisualElement>(root, k_BackgroundTopName, "MatchView"), bar);
            HudTextures.Apply(HudQuery.Require<VisualElement>(root, k_BackgroundBottomName, "MatchView"), bar);
            m_ProngOffTexture = HudTextures.Find("gfx/hud/prong_off");
            m_ProngOnTexture  = HudTextures.Find("gfx/hud/prong_on_f");
            // Sets the prongs to the "off" texture from the start, matching the state of the
            // paused timer.
            SetProngsActive(false);
            // The hide timer is paused until Show arms it, so the bar does not fade at
            // construction.
            m_HideTimer = m_Root.schedule.Execute(FadeOut);
            m_HideTimer.Pause();
        }

        internal void Show(int forcePowersKnown, int forceSelect)
        {
            // DrawForceSelect returns false when no power is known or none is valid. The bar is
            // then hidden instead of showing stale icons.
            if (!ForcePowerHud.DrawForceSelect(
                    forcePowersKnown, forceSelect,
                    m_LeftIcons, out int leftCount,
                    m_RightIcons, out int rightCount))
            {
                Hide();
                return;
            }
            ApplySlots(m_LeftSlots, m_LeftIcons, leftCount);
            ApplySlots(m_RightSlots, m_RightIcons, rightCount);
            bool isValid = ForcePowerHud.ForcePowerValid(forceSelect, forcePowersKnown);
            // An invalid selection clears the centre texture but does not hide the centre slot,
            // unlike the side slots.
            ApplyIcon(m_Center, isValid ? forceSelect : -1);
            // The name comes from the raw selection, whether or not it passed the check above.
            m_NameLabel.text = PlayerHudText.GetForcePowerName(forceSelect);
            m_Root.EnableInClassList(k_FadedOutClass, false);
            SetProngsActive(true);
            // Each Show calls ExecuteLater again, so the fade is scheduled 1400 ms after the
            // latest call.
            m_HideTimer.ExecuteLater(k_WeaponSelectTimeMs);
        }

        internal void Hide()
        {
            // Cancels the pending fade and fades the bar now, so the timer cannot fire again
            // afterwards.
            m_HideTimer.Pause();
            FadeOut();
        }

        internal void SetProngsVisible(bool isVisible)
        {
            // Hiding the prongs is separate from their on/off state, which is set by
            // SetProngsActive.
            m_ProngLeft.EnableInClassList(k_HiddenClass, !isVisible);
            m_ProngRight.EnableInClassList(k_HiddenClass, !isVisible);
        }

        private void FadeOut()
        {
            m_Root.EnableInClassList(k_FadedOutClass, true);
            SetProngsActive(false);
        }

        private void SetProngsActive(bool isActive)
        {
            Texture2D texture = isActive ? m_ProngOnTexture : m_ProngOffTexture;
            HudTextures.Apply(m_ProngLeft, texture);
            HudTextures.Apply(m_ProngRight, texture);
            m_ProngLeft.EnableInClassList(k_ProngActiveClass, isActive);
            m_ProngRight.EnableInClassList(k_ProngActiveClass, isActive);
        }

        private void ApplySlots(VisualElement[] slots, int[] icons, int count)
        {
            for (int i = 0; i < slots.Length; i++)
                ApplyIcon(slots[i], i < count ? icons[i] : -1);
        }

        private void ApplyIcon(VisualElement slot, int forcePower)
        {
            // Ids outside 0 to 17 get a null texture instead of an array index error.
            Texture2D texture = forcePower >= 0 && forcePower < m_IconTextures.Length
                ? m_IconTextures[forcePower]
                : null;
            bool hasIcon = HudTextures.Apply(slot, texture);
            // A slot is hidden when it has no icon, except the centre, which always stays in the
            // layout.
            slot.EnableInClassList(k_HiddenClass, !hasIcon && slot != m_Center);
        }

        private static void CollectSlots(VisualElement side, VisualElement[] slots, string sideName)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                // Takes the side element's children in order as the slots.
                if (i < side.childCount)
                {
                    slots[i] = side[i];
                    continue;
                }

                Debug.LogError($"[MatchView] '{sideName}' braucht {slots.Length} Icon-Elemente, hat aber {side.childCount}.");
                // If there are too few children, a detached element fills the gap after logging
                // the error, so later code never meets a null slot.
                slots[i] = new VisualElement();
            }
        }
    }
}
