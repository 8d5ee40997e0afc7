using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Rotates a spinner element on a scheduled timer. Start schedules or resumes the timer, Stop pauses it.
    /// </summary>
    sealed class UISpinner
    {
        const float k_DegreesPerSecond = 360f;

        // Roughly one tick per frame at 60 Hz.
        const long k_TickIntervalMs = 16;

        readonly VisualElement m_Element;
        IVisualElementScheduledItem m_Rotation;
        float m_Angle;

        public UISpinner(VisualElement element)
        {
            m_Element = element;
        }

        public void Start()
        {
            if (m_Element == null)
            {
                return;
            }

            // Each Start begins again from zero degrees.
            m_Angle = 0f;

            if (m_Rotation == null)
            {
                // The scheduled item is created once and then paused and resumed.
                m_Rotation = m_Element.schedule.Execute(Tick).Every(k_TickIntervalMs);
            }

            m_Rotation.Resume();
        }

        public void Stop()
        {
            m_Rotation?.Pause();
        }

        void Tick(TimerState timer)
        {
            // deltaTime is in milliseconds. A 16 ms tick adds 5.76 degrees, and the modulo keeps
            // the angle below 360.
            m_Angle = (m_Angle + (k_DegreesPerSecond * (timer.deltaTime / 1000f))) % k_DegreesPerSecond;
            m_Element.style.rotate = new Rotate(new Angle(m_Angle));
        }
    }
}
