/*
 * Shows or hides the HUD line with the title and name of the followed player. Both labels are
 * looked up once by name, and Show and Hide always toggle them together.
 */
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    ///     HUD-Verfolgungszeile: Titel und Name des verfolgten Spielers.
    /// </summary>
    internal sealed class HudFollowElement
    {
        private const string k_TitleLabelName = "follow-title-label";
        private const string k_NameLabelName = "follow-name-label";
        private const string k_HiddenClass = "ja-hidden";

        private readonly Label m_TitleLabel;
        private readonly Label m_NameLabel;

        internal HudFollowElement(VisualElement root)
        {
            m_TitleLabel = HudQuery.Require<Label>(root, k_TitleLabelName, nameof(MatchView));
            m_NameLabel = HudQuery.Require<Label>(root, k_NameLabelName, nameof(MatchView));
        }

        internal void Show(string playerName)
        {
            // The name goes through rich-text conversion before it is shown.
            m_NameLabel.text = HudRichText.ToRichText(playerName);
            m_TitleLabel.EnableInClassList(k_HiddenClass, false);
            m_NameLabel.EnableInClassList(k_HiddenClass, false);
        }

        internal void Hide()
        {
            // Hide only adds the hidden class and keeps the old name, so the next Show overwrites
            // it.
            m_TitleLabel.EnableInClassList(k_HiddenClass, true);
            m_NameLabel.EnableInClassList(k_HiddenClass, true);
        }
    }
}
