/*
 * Controls the CTF flag indicator. It looks up a root element and two flag elements, and shows
 * each flag only while that flag is taken. SetVisible hides or shows the whole block, and SetState
 * toggles each flag on its own, so a flag shows only when both the root and that flag are shown.
 * Icons are cached, and an element's texture is set only when its path changes.
 */
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    ///     HUD-Flaggenanzeige einer CTF-Karte: die gegnerische und die eigene Flagge, jeweils sichtbar, solange sie
    ///     genommen ist.
    /// </summary>
    internal sealed class HudFlagStatusElement
    {
        /// <summary>
        /// Names that must exist in the HUD tree; MatchView's name is passed to the lookup as the
        /// owner.
        /// </summary>
        private const string k_RootName = "flag-status";
        private const string k_TheirFlagName = "flag-status-theirs";
        private const string k_OurFlagName = "flag-status-ours";
        private const string k_HiddenClass = "ja-hidden";

        private readonly VisualElement m_Root;
        private readonly VisualElement m_TheirFlag;
        private readonly VisualElement m_OurFlag;

        /// <summary>
        /// The last applied icon paths. Both start null, so a first SetIcons call with null for an
        /// icon applies nothing for it.
        /// </summary>
        private string m_TheirFlagIcon;
        private string m_OurFlagIcon;

        internal HudFlagStatusElement(VisualElement root)
        {
            m_Root = HudQuery.Require<VisualElement>(root, k_RootName, nameof(MatchView));
            m_TheirFlag = HudQuery.Require<VisualElement>(root, k_TheirFlagName, nameof(MatchView));
            m_OurFlag = HudQuery.Require<VisualElement>(root, k_OurFlagName, nameof(MatchView));
        }

        internal void SetVisible(bool isVisible)
        {
            m_Root.EnableInClassList(k_HiddenClass, !isVisible);
        }

        /// <summary>
        ///     Das Flaggenbild je Teamfarbe - nur bei einer Aenderung neu gesetzt.
        /// </summary>
        internal void SetIcons(string theirFlagIcon, string ourFlagTakenIcon)
        {
            // Strings are compared by value, so passing the same path each frame causes no new
            // texture work.
            if (m_TheirFlagIcon != theirFlagIcon)
            {
                m_TheirFlagIcon = theirFlagIcon;
                HudTextures.Apply(m_TheirFlag, theirFlagIcon);
            }
            if (m_OurFlagIcon != ourFlagTakenIcon)
            {
                m_OurFlagIcon = ourFlagTakenIcon;
                HudTextures.Apply(m_OurFlag, ourFlagTakenIcon);
            }
        }

        /// <summary>
        ///     Zeigt die Flaggen, die genommen sind.
        /// </summary>
        internal void SetState(bool isTheirFlagTaken, bool isOurFlagTaken)
        {
            // The two flags are independent; for example (true, false) shows only the enemy flag.
            m_TheirFlag.EnableInClassList(k_HiddenClass, !isTheirFlagTaken);
            m_OurFlag.EnableInClassList(k_HiddenClass, !isOurFlagTaken);
        }
    }
}
