// Stand-in for the Input System: the keyboard and mouse state fed by the player's device lines, updated once per frame.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Device changes are queued as they come and applied in order at the start of the next frame.
    /// A second change of the same control waits for the following frame, so a press and release
    /// sent between two frames is seen as held for one frame. Mouse movement adds up per frame.
    /// </summary>
    internal static class InputState
    {
        static readonly Queue<(string control, bool down, Vector2 delta)> s_Queue = new Queue<(string, bool, Vector2)>();
        static readonly HashSet<string> s_Pressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly List<InputAction> s_Enabled = new List<InputAction>();
        static readonly List<InputActionRebindingExtensions.RebindingOperation> s_Rebinds = new List<InputActionRebindingExtensions.RebindingOperation>();
        static Vector2 s_Delta;
        static bool s_Attached;

        /// <summary>Listens to the device and the frame loop; the device calls it first thing.</summary>
        internal static void Attach()
        {
            if (s_Attached)
                return;
            s_Attached = true;
            Device.KeyChanged += (key, down) => s_Queue.Enqueue(("<Keyboard>/" + key, down, Vector2.zero));
            Device.MouseButtonChanged += (button, down) => s_Queue.Enqueue(("<Mouse>/" + button + "Button", down, Vector2.zero));
            Device.MouseMoved += delta => s_Queue.Enqueue((null, false, delta));
            Engine.EarlyUpdate += Update;
            Engine.Resetting += () =>
            {
                foreach (var action in s_Enabled)
                    action.Drop();
                s_Enabled.Clear();
                s_Queue.Clear();
                s_Pressed.Clear();
                s_Rebinds.Clear();
                s_Delta = Vector2.zero;
            };
        }

        internal static void SetEnabled(InputAction action, bool enabled)
        {
            Attach();
            if (enabled)
                s_Enabled.Add(action);
            else
                s_Enabled.Remove(action);
        }

        internal static void SetListening(InputActionRebindingExtensions.RebindingOperation op, bool listening)
        {
            Attach();
            s_Rebinds.Remove(op);
            if (listening)
                s_Rebinds.Add(op);
        }

        static void Update()
        {
            s_Delta = Vector2.zero;
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (s_Queue.Count > 0)
            {
                var (control, down, delta) = s_Queue.Peek();
                if (control != null && !changed.Add(control))
                    break;
                s_Queue.Dequeue();
                if (control == null)
                    s_Delta += delta;
                else if (down)
                    s_Pressed.Add(control);
                else
                    s_Pressed.Remove(control);
                if (control == null || down)
                {
                    // The controls this change actuates, most specific first: a key also actuates anyKey.
                    var actuated = control == null ? new[] { "<Mouse>/delta" }
                        : control.StartsWith("<Keyboard>") ? new[] { control, "<Keyboard>/anyKey" } : new[] { control };
                    foreach (var op in s_Rebinds.ToArray())
                        op.OnActuated(actuated);
                }
            }
            foreach (var op in s_Rebinds.ToArray())
                op.OnUpdate();
            foreach (var action in s_Enabled.ToArray())
                if (action.actionMap != null && action.actionMap.asset == null)
                    action.Disable(); // its asset was destroyed
                else if (action.enabled)
                    action.Update();
        }

        /// <summary>The value of one control path: 1 for a held key or button, the frame's movement for a delta.</summary>
        internal static Vector2 Read(string path)
        {
            if (!Parse(path, out string layout, out string control))
                return Vector2.zero;
            if (Is(layout, "Keyboard") && Is(control, "anyKey"))
            {
                foreach (var pressed in s_Pressed)
                    if (pressed.StartsWith("<Keyboard>"))
                        return new Vector2(1f, 0f);
                return Vector2.zero;
            }
            if ((Is(layout, "Mouse") || Is(layout, "Pointer")) && Is(control, "delta"))
                return s_Delta;
            return s_Pressed.Contains("<" + layout + ">/" + control) ? new Vector2(1f, 0f) : Vector2.zero;
        }

        /// <summary>Splits "&lt;Keyboard&gt;/space" into its layout and control.</summary>
        internal static bool Parse(string path, out string layout, out string control)
        {
            layout = control = null;
            if (string.IsNullOrEmpty(path) || path[0] != '<')
                return false;
            int close = path.IndexOf(">/", StringComparison.Ordinal);
            if (close < 0)
                return false;
            layout = path.Substring(1, close - 1);
            control = path.Substring(close + 2);
            return true;
        }

        /// <summary>Whether a path names a control: same control, and the layout itself or Pointer for the mouse.</summary>
        internal static bool Matches(string pattern, string path)
        {
            return Parse(pattern, out string pl, out string pc) && Parse(path, out string l, out string c)
                && Is(pc, c) && (Is(pl, l) || Is(pl, "Pointer") && Is(l, "Mouse"));
        }

        internal static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
