// Stand-in for the Unity engine: UI Toolkit's scheduled items, run each frame for elements that are on a panel.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps the scheduled items of all elements in one static list, which is ticked before
    /// LateUpdate against unscaled time in milliseconds. An item runs when it is active, its
    /// element is on a panel and its due time has passed. It then either reschedules by its Every
    /// interval or, without one, finishes and is dropped. An Until condition that returns true ends
    /// the item before its action runs.
    /// </summary>
    public struct TimerState
    {
        public long start;
        public long now;
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    sealed class Scheduler : IVisualElementScheduler
    {
        static readonly List<ScheduledItem> s_Items = new List<ScheduledItem>();
        readonly VisualElement m_Element;

        static Scheduler()
        {
            Engine.PreLateUpdate += Tick;
            Engine.Resetting += s_Items.Clear;
        }

        internal Scheduler(VisualElement element) { m_Element = element; }

        internal static long NowMs => (long)(Time.unscaledTimeAsDouble * 1000.0);

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => Add(new ScheduledItem(m_Element, timerUpdateEvent));
        public IVisualElementScheduledItem Execute(Action updateEvent) => Add(new ScheduledItem(m_Element, _ => updateEvent()));

        static ScheduledItem Add(ScheduledItem item)
        {
            s_Items.Add(item);
            item.Resume();
            return item;
        }

        static void Tick()
        {
            long now = NowMs;
            foreach (var item in s_Items.ToArray())
                if (item.isActive && item.element.panel != null && now >= item.m_DueMs)
                    item.Run(now);
            s_Items.RemoveAll(i => i.m_Done);
        }

        sealed class ScheduledItem : IVisualElementScheduledItem
        {
            readonly Action<TimerState> m_Action;
            long m_DelayMs;
            long m_IntervalMs = -1;
            long m_LastRunMs = -1;
            Func<bool> m_Until;
            internal long m_DueMs;
            internal bool m_Done;

            internal ScheduledItem(VisualElement element, Action<TimerState> action)
            {
                this.element = element;
                m_Action = action;
            }

            public VisualElement element { get; }
            public bool isActive { get; private set; }

            public void Resume()
            {
                isActive = true;
                m_Done = false;
                if (!s_Items.Contains(this))
                    s_Items.Add(this);
                m_DueMs = NowMs + m_DelayMs;
            }

            public void Pause() => isActive = false;

            public void ExecuteLater(long delayMs)
            {
                m_DelayMs = delayMs;
                Resume();
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                m_DelayMs = delayMs;
                m_DueMs = NowMs + delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                m_IntervalMs = intervalMs;
                return this;
            }

            public IVisualElementScheduledItem Until(Func<bool> stopCondition)
            {
                m_Until = stopCondition;
                return this;
            }

            internal void Run(long now)
            {
                if (m_Until != null && m_Until())
                {
                    isActive = false;
                    m_Done = true;
                    return;
                }
                var state = new TimerState { start = m_LastRunMs < 0 ? now : m_LastRunMs, now = now };
                m_LastRunMs = now;
                if (m_IntervalMs < 0)
                {
                    isActive = false;
                    m_Done = true;
                }
                else
                    m_DueMs = now + m_IntervalMs;
                m_Action(state);
            }
        }
    }
}
