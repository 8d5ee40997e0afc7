// Stand-in for the Unity engine: UI Toolkit events and their dispatch (trickle-down, target, bubble-up).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Runs UI Toolkit events along an element's parent chain: EventDispatch.Dispatch trickles down
    /// from the root, runs the target's callbacks, bubbles back up and then runs the target's
    /// default action unless it was prevented, while SendDirect reaches only the target; events
    /// whose Bubbles and TricklesDown are false skip both passes.
    /// </summary>
    public abstract class EventBase : IDisposable
    {
        public VisualElement target { get; set; }
        public VisualElement currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        internal virtual bool Bubbles => true;
        internal virtual bool TricklesDown => true;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void PreventDefault() => isDefaultPrevented = true;

        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Unlike Unity, which takes events from a pool and returns them on Dispose, GetPooled here
        /// makes a new event on each call and Dispose does nothing.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public class ClickEvent : EventBase<ClickEvent>
    {
        public int button { get; internal set; }
        public int clickCount { get; internal set; } = 1;
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int button { get; internal set; }
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }

        /// <summary>
        /// The modifiers argument is dropped and the event has no modifiers property, unlike
        /// Unity's keyboard events, which carry them.
        /// </summary>
        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            var e = new T();
            e.character = c;
            e.keyCode = keyCode;
            return e;
        }
    }

    public class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public interface IChangeEvent { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public class FocusInEvent : EventBase<FocusInEvent> { }
    public class FocusOutEvent : EventBase<FocusOutEvent> { }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
        public Rect oldRect { get; internal set; }
        public Rect newRect { get; internal set; }
    }

    public class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    internal static class EventDispatch
    {
        /// <summary>Trickle-down from the root to the target's parent, then the target, then bubble-up, then the target's default action.</summary>
        internal static void Dispatch(VisualElement target, EventBase evt)
        {
            evt.target ??= target;
            var path = new List<VisualElement>();
            for (var e = target.parent; e != null; e = e.parent)
                path.Add(e);
            if (evt.TricklesDown)
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                    path[i].Invoke(evt, TrickleDown.TrickleDown);
            if (!evt.isPropagationStopped)
            {
                // At the target both kinds of callback run; stopping propagation there only keeps the event from other elements.
                target.Invoke(evt, TrickleDown.TrickleDown);
                if (!evt.isImmediatePropagationStopped)
                    target.Invoke(evt, TrickleDown.NoTrickleDown);
            }
            if (evt.Bubbles)
                foreach (var e in path)
                {
                    if (evt.isPropagationStopped)
                        break;
                    e.Invoke(evt, TrickleDown.NoTrickleDown);
                }
            if (!evt.isDefaultPrevented)
                target.ExecuteDefaultAction(evt);
        }

        /// <summary>Only the element's own callbacks (panel attach and detach, geometry).</summary>
        internal static void SendDirect(VisualElement target, EventBase evt)
        {
            target.Invoke(evt, TrickleDown.TrickleDown);
            target.Invoke(evt, TrickleDown.NoTrickleDown);
        }
    }
}
