// Stand-in for the Input System: actions and their bindings, with composites, phases and the started/performed/canceled callbacks.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    /// <summary>
    /// One binding of an action: a control path, or a composite (path names its kind, such as
    /// "2DVector" or "OneModifier") followed by its named parts. An override path, even an empty
    /// one, replaces the path until it is removed.
    /// </summary>
    public struct InputBinding
    {
        /// <summary>
        /// Only DontIncludeInteractions is defined in this stub. The Input System's flags also
        /// include other options, such as DontUseShortDisplayNames, DontOmitDevice and
        /// IgnoreBindingOverrides.
        /// </summary>
        [Flags]
        public enum DisplayStringOptions { DontIncludeInteractions = 4 }

        internal string m_Id;

        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction : IDisposable
    {
        /// <summary>
        /// The press point is fixed at 0.5 in this stub. The Input System takes its default from
        /// InputSystem.settings.defaultButtonPressPoint, which can be changed, and an interaction
        /// can also override it.
        /// </summary>
        const float k_PressPoint = 0.5f;

        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        internal InputActionMap m_Map;
        Vector2 m_Value;
        int m_PressedFrame = -1, m_ReleasedFrame = -1, m_PerformedFrame = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null)
                m_Bindings.Add(new InputBinding { path = binding, m_Id = Guid.NewGuid().ToString() });
        }

        public string name { get; }
        public InputActionType type { get; }
        internal string m_ExpectedControlType;
        public InputActionMap actionMap => m_Map;
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; }
        public bool triggered => enabled && m_PerformedFrame == Time.frameCount;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable()
        {
            if (enabled)
                return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            m_Value = Vector2.zero;
            InputState.SetEnabled(this, true);
        }

        /// <summary>An action in progress is canceled first.</summary>
        public void Disable()
        {
            if (!enabled)
                return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed)
                Fire(InputActionPhase.Canceled);
            enabled = false;
            phase = InputActionPhase.Disabled;
            m_Value = Vector2.zero;
            InputState.SetEnabled(this, false);
        }

        public void Dispose() => Disable();

        /// <summary>The engine's reset: disabled without callbacks, their owners being gone.</summary>
        internal void Drop()
        {
            enabled = false;
            phase = InputActionPhase.Disabled;
            m_Value = Vector2.zero;
        }

        public bool IsPressed() => enabled && m_Value.magnitude >= k_PressPoint;
        public bool WasPressedThisFrame() => enabled && m_PressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => enabled && m_ReleasedFrame == Time.frameCount;

        /// <summary>A float (a button's actuation, or the x of a 2D value) or a Vector2.</summary>
        public T ReadValue<T>() where T : struct
        {
            // Here a float read returns the x of whatever value the action holds. The Input System
            // throws InvalidOperationException when T does not match the active control's value
            // type, such as reading a float from a 2D vector binding. It also supports other value
            // types.
            if (typeof(T) == typeof(Vector2))
                return (T)(object)m_Value;
            if (typeof(T) == typeof(float))
                return (T)(object)m_Value.x;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(T).Name}' from action '{name}'.");
        }

        public override string ToString() => m_Map != null ? $"{m_Map.name}/{name}" : name;

        /// <summary>Once a frame: the strongest binding gives the value; its changes move the phase.</summary>
        internal void Update()
        {
            Vector2 value = Vector2.zero;
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                InputBinding binding = m_Bindings[i];
                Vector2 v;
                if (binding.isComposite)
                {
                    int end = i + 1;
                    while (end < m_Bindings.Count && m_Bindings[end].isPartOfComposite)
                        end++;
                    v = Composite(binding.effectivePath, i + 1, end);
                    i = end - 1;
                }
                else if (binding.isPartOfComposite)
                    continue;
                else
                    v = InputState.Read(binding.effectivePath);
                if (v.sqrMagnitude > value.sqrMagnitude)
                    value = v;
            }

            Vector2 old = m_Value;
            m_Value = value;
            bool was = old.magnitude >= k_PressPoint, now = value.magnitude >= k_PressPoint;
            if (now && !was)
                m_PressedFrame = Time.frameCount;
            // Release here happens at the same 0.5 point as press. The Input System releases a
            // button only below the press point times buttonReleaseThreshold, which is 0.375 with
            // the default settings.
            if (was && !now)
                m_ReleasedFrame = Time.frameCount;
            bool actuated = value.sqrMagnitude > 0f, wasActuated = old.sqrMagnitude > 0f;
            switch (type)
            {
                case InputActionType.Button:
                    if (now && !was)
                    {
                        Fire(InputActionPhase.Started);
                        Fire(InputActionPhase.Performed);
                    }
                    else if (was && !now)
                        Cancel();
                    break;
                case InputActionType.Value:
                    if (actuated && !wasActuated)
                        Fire(InputActionPhase.Started);
                    if (actuated && !value.Equals(old))
                        Fire(InputActionPhase.Performed);
                    else if (!actuated && wasActuated)
                        Cancel();
                    break;
                default:
                    if (!value.Equals(old))
                        Fire(InputActionPhase.Performed);
                    break;
            }
        }

        void Cancel()
        {
            Fire(InputActionPhase.Canceled);
            phase = InputActionPhase.Waiting;
        }

        void Fire(InputActionPhase newPhase)
        {
            phase = newPhase;
            if (newPhase == InputActionPhase.Performed)
                m_PerformedFrame = Time.frameCount;
            var handler = newPhase == InputActionPhase.Started ? started : newPhase == InputActionPhase.Performed ? performed : canceled;
            if (handler == null)
                return;
            foreach (Action<CallbackContext> h in handler.GetInvocationList())
            {
                try
                {
                    h(new CallbackContext(this, newPhase));
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>2DVector: (right - left, up - down), normalized; OneModifier: the binding part while the modifier is held.</summary>
        Vector2 Composite(string kind, int from, int to)
        {
            Vector2 Part(string part)
            {
                Vector2 best = Vector2.zero;
                for (int i = from; i < to; i++)
                    if (InputState.Is(m_Bindings[i].name, part))
                    {
                        Vector2 v = InputState.Read(m_Bindings[i].effectivePath);
                        if (v.sqrMagnitude > best.sqrMagnitude)
                            best = v;
                    }
                return best;
            }

            // Composite parameters in parentheses are dropped here, so a 2DVector always gives a
            // normalized vector. The Input System honours its mode parameter, for example
            // mode=Analog, which keeps the unnormalized value.
            int paren = kind.IndexOf('(');
            kind = paren >= 0 ? kind.Substring(0, paren) : kind;
            if (InputState.Is(kind, "2DVector"))
                return new Vector2(Part("right").magnitude - Part("left").magnitude, Part("up").magnitude - Part("down").magnitude).normalized;
            if (InputState.Is(kind, "OneModifier"))
                return Part("modifier").magnitude >= k_PressPoint ? Part("binding") : Vector2.zero;
            return Vector2.zero;
        }

        public readonly struct CallbackContext
        {
            public CallbackContext(InputAction action, InputActionPhase phase)
            {
                this.action = action;
                this.phase = phase;
            }

            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public T ReadValue<T>() where T : struct => action.ReadValue<T>();
        }
    }
}
