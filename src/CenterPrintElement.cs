/*
 * Shows a rich-text message on the center-print label and fades it out after a delay. It uses one
 * reusable scheduled item, which each Show reschedules and Clear cancels.
 */
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// A message shown mid-screen for a few seconds, then faded out.
    /// </summary>
    internal sealed class CenterPrintElement
    {
        private const string k_LabelName = "center-print-label";
        private const string k_FadedOutClass = "ja-hud-fade--out";

        internal const float k_CenterTimeSeconds = 3f;
        private const int k_FadeTimeMs = 200;
        private const int k_MillisecondsPerSecond = 1000;

        private readonly Label m_Label;
        private readonly IVisualElementScheduledItem m_Fade;

        internal CenterPrintElement(VisualElement root)
        {
            m_Label = HudQuery.Require<Label>(root, k_LabelName, "MatchView");
            // Created paused, so nothing fades until Show schedules it.
            m_Fade = m_Label.schedule.Execute(FadeOut);
            m_Fade.Pause();
        }

        internal void Show(string message)
        {
            Show(message, k_CenterTimeSeconds);
        }

        internal void Show(string message, float seconds)
        {
            if (string.IsNullOrEmpty(message))
            {
                Clear();
                return;
            }

            m_Label.text = HudRichText.ToRichText(message);
            m_Label.EnableInClassList(k_FadedOutClass, false);
            // The 200 ms fade is taken out of the requested time: the default 3 s gives a 2800 ms
            // hold, and 0.2 s or less fades with no delay.
            int holdMs = (int)(seconds * k_MillisecondsPerSecond) - k_FadeTimeMs;
            // ExecuteLater reschedules the same item, so a new message restarts the hold from
            // zero.
            m_Fade.ExecuteLater(holdMs > 0 ? holdMs : 0);
        }

        internal void Clear()
        {
            m_Fade.Pause();
            FadeOut();
        }

        private void FadeOut()
        {
            m_Label.EnableInClassList(k_FadedOutClass, true);
        }
    }
}
