using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.Core
{
    /// <summary>
    /// Shared focused-caret implementation for UI Toolkit text fields.
    /// The blink timer runs only while the field owns UI focus and the caret
    /// shapes themselves live in the theme style sheet.
    /// </summary>
    public sealed class UICaretBlinker
    {
        const long k_BlinkIntervalMs = 512;
        const string k_CaretClass = "sof2-caret";
        const string k_CaretHiddenClass = "sof2-caret--hidden";

        readonly TextField m_Field;
        IVisualElementScheduledItem m_Blink;
        bool m_Visible;

        public UICaretBlinker(TextField field)
        {
            m_Field = field;
            field.AddToClassList(k_CaretClass);
            field.RegisterCallback<FocusInEvent>(OnFocusIn);
            field.RegisterCallback<FocusOutEvent>(OnFocusOut);
        }

        /// <summary>
        /// Pauses the timer and removes the focus handlers. The caret class stays on the field.
        /// </summary>
        public void Detach()
        {
            m_Blink?.Pause();
            m_Field.UnregisterCallback<FocusInEvent>(OnFocusIn);
            m_Field.UnregisterCallback<FocusOutEvent>(OnFocusOut);
        }

        void OnFocusIn(FocusInEvent evt)
        {
            // Each focus starts with the caret shown, so the first tick hides it after 512 ms.
            SetCaretVisible(true);
            // The timer is created only once and then paused or resumed, so repeated focus never
            // stacks timers.
            if (m_Blink == null)
                m_Blink = m_Field.schedule.Execute(Tick).Every(k_BlinkIntervalMs);
            m_Blink.Resume();
        }

        void OnFocusOut(FocusOutEvent evt)
        {
            m_Blink?.Pause();
            // Leaves the caret class visible, so the field never stays in the hidden state after
            // losing focus.
            SetCaretVisible(true);
        }

        void Tick(TimerState timer) => SetCaretVisible(!m_Visible);

        void SetCaretVisible(bool visible)
        {
            m_Visible = visible;
            m_Field.EnableInClassList(k_CaretHiddenClass, !visible);
        }
    }
}
