// Stand-in for the Unity engine: the player's screen and input device. Prints the shown UI and turns device lines into UI and input events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.UIElements;

namespace UnityEngine.StandIn
{
    public static class Device
    {
        static VisualElement s_Hovered;

        /// <summary>Raised for each key change, with the Input System's control name ("w", "space", "enter", ...).</summary>
        public static event Action<string, bool> KeyChanged;
        /// <summary>Raised for each mouse button change: "left", "right" or "middle".</summary>
        public static event Action<string, bool> MouseButtonChanged;
        /// <summary>Raised for each mouse movement, in pixels.</summary>
        public static event Action<Vector2> MouseMoved;

        static readonly Dictionary<string, (KeyCode code, char character)> s_Keys = BuildKeys();

        static Device()
        {
            Engine.Resetting += () => s_Hovered = null;
            InputSystem.InputState.Attach();
        }

        static Dictionary<string, (KeyCode, char)> BuildKeys()
        {
            var keys = new Dictionary<string, (KeyCode, char)>(StringComparer.OrdinalIgnoreCase)
            {
                ["space"] = (KeyCode.Space, ' '), ["enter"] = (KeyCode.Return, '\n'), ["numpadEnter"] = (KeyCode.KeypadEnter, '\n'),
                ["escape"] = (KeyCode.Escape, '\0'), ["tab"] = (KeyCode.Tab, '\t'), ["backspace"] = (KeyCode.Backspace, '\0'),
                ["backquote"] = (KeyCode.BackQuote, '`'), ["minus"] = (KeyCode.Minus, '-'), ["equals"] = (KeyCode.Equals, '='),
                ["comma"] = (KeyCode.Comma, ','), ["period"] = (KeyCode.Period, '.'), ["slash"] = (KeyCode.Slash, '/'),
                ["semicolon"] = (KeyCode.Semicolon, ';'), ["quote"] = (KeyCode.Quote, '\''), ["backslash"] = (KeyCode.Backslash, '\\'),
                ["leftBracket"] = (KeyCode.LeftBracket, '['), ["rightBracket"] = (KeyCode.RightBracket, ']'), ["delete"] = (KeyCode.Delete, '\0'),
                ["upArrow"] = (KeyCode.UpArrow, '\0'), ["downArrow"] = (KeyCode.DownArrow, '\0'), ["leftArrow"] = (KeyCode.LeftArrow, '\0'),
                ["rightArrow"] = (KeyCode.RightArrow, '\0'), ["home"] = (KeyCode.Home, '\0'), ["end"] = (KeyCode.End, '\0'),
                ["pageUp"] = (KeyCode.PageUp, '\0'), ["pageDown"] = (KeyCode.PageDown, '\0'), ["insert"] = (KeyCode.Insert, '\0'),
                ["capsLock"] = (KeyCode.CapsLock, '\0'), ["leftShift"] = (KeyCode.LeftShift, '\0'), ["rightShift"] = (KeyCode.RightShift, '\0'),
                ["leftCtrl"] = (KeyCode.LeftControl, '\0'), ["rightCtrl"] = (KeyCode.RightControl, '\0'), ["leftAlt"] = (KeyCode.LeftAlt, '\0'),
                ["rightAlt"] = (KeyCode.RightAlt, '\0'),
            };
            for (char c = 'a'; c <= 'z'; c++)
                keys[c.ToString()] = (KeyCode.A + (c - 'a'), c);
            for (int d = 0; d <= 9; d++)
                keys[d.ToString()] = (KeyCode.Alpha0 + d, (char)('0' + d));
            for (int f = 1; f <= 12; f++)
                keys["f" + f] = (KeyCode.F1 + f - 1, '\0');
            return keys;
        }

        internal static bool IsKeyName(string name) => s_Keys.ContainsKey(name);

        /// <summary>The canonical control name of a key ("Enter" gives "enter").</summary>
        internal static string KeyName(string name) => s_Keys.Keys.First(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The displayed UI: one line per shown element, indented by depth: type, #name, then text or value.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var doc in UIDocument.Shown())
                Print(doc.rootVisualElement, 0, sb);
            return sb.ToString();
        }

        static void Print(VisualElement e, int depth, StringBuilder sb)
        {
            if (!e.IsShown())
                return;
            sb.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name))
                sb.Append(" #").Append(e.name);
            if (e.GetType().GetProperty("label")?.GetValue(e) is string label && label.Length > 0)
                sb.Append(" [").Append(label).Append(']');
            string content = Content(e);
            if (content != null)
                sb.Append(' ').Append(content);
            if (!e.enabledInHierarchy)
                sb.Append(" (disabled)");
            if (e.panel is Panel p && p.focusController.focusedElement == e)
                sb.Append(" (focused)");
            sb.Append('\n');
            foreach (var c in e.HierarchyChildren)
                Print(c, depth + 1, sb);
        }

        static string Content(VisualElement e)
        {
            switch (e)
            {
                case TextField tf:
                    return "value=\"" + (tf.isPasswordField ? new string(tf.maskChar, tf.value.Length) : tf.value) + "\"";
                case TextElement te:
                    return string.IsNullOrEmpty(te.text) ? null : "\"" + te.text + "\"";
                case ListView list:
                    return list.selectedIndex >= 0 ? "selected=" + list.selectedIndex : null;
                default:
                    var valueProp = e.GetType().GetProperty("value");
                    if (valueProp == null || valueProp.GetIndexParameters().Length > 0)
                        return null;
                    return "value=" + Convert.ToString(valueProp.GetValue(e), CultureInfo.InvariantCulture);
            }
        }

        static VisualElement FindShown(string name)
        {
            // Documents are searched from the last shown backwards, so an element in a later
            // document hides one of the same name in an earlier one.
            foreach (var doc in UIDocument.Shown().Reverse())
            {
                var found = doc.rootVisualElement.DescendantsAndSelf().FirstOrDefault(e => e.name == name && e.IsShown());
                if (found != null)
                    return found;
            }
            Debug.LogWarning($"[Player] no shown element named '{name}'");
            return null;
        }

        /// <summary>A left click on the first shown element with that name (with text: on the first shown element inside it showing that text): the pointer moves over it, presses and releases.</summary>
        public static bool Click(string name, string text = null)
        {
            var e = FindShown(name);
            if (e != null && !string.IsNullOrEmpty(text))
            {
                e = e.DescendantsAndSelf().FirstOrDefault(d => d is TextElement t && t.text == text && d.IsShown());
                if (e == null)
                    Debug.LogWarning($"[Player] nothing in '{name}' shows '{text}'");
            }
            if (e == null)
                return false;
            Hover(e);
            // A disabled element is hovered but not focused or pressed, and the call still reports
            // success.
            if (!e.enabledInHierarchy)
                return true;
            if (e.focusable)
                e.Focus();
            SendPointer(e, 0);
            using (var click = ClickEvent.GetPooled())
            {
                click.target = e;
                e.SendEvent(click);
            }
            return true;
        }

        static void Hover(VisualElement e)
        {
            if (s_Hovered == e)
                return;
            s_Hovered = e;
            // Every ancestor gets a PointerEnterEvent on each new hover and the element left gets
            // no PointerLeaveEvent, whereas UI Toolkit sends leave events to elements exited and
            // enter events only to those newly entered.
            for (var a = e; a != null; a = a.parent)
                using (var enter = PointerEnterEvent.GetPooled())
                {
                    enter.target = a;
                    a.SendEvent(enter);
                }
        }

        static void SendPointer(VisualElement e, int button)
        {
            using (var down = PointerDownEvent.GetPooled())
            {
                down.button = button;
                down.target = e;
                e.SendEvent(down);
            }
            using (var up = PointerUpEvent.GetPooled())
            {
                up.button = button;
                up.target = e;
                e.SendEvent(up);
            }
        }

        /// <summary>Sets a text field's value as typing would, with its change event; a slider's value as typing the number into its input field would (clamped into its range).</summary>
        public static bool Type(string name, string text)
        {
            var e = FindShown(name);
            if (!(e is TextField || e is Slider || e is SliderInt))
                return false;
            if (!e.enabledInHierarchy)
                return true;
            e.Focus();
            // The whole text is assigned at once, with no key events for its characters; text that
            // does not parse as an invariant-culture number leaves a slider unchanged, yet Type
            // still returns true.
            if (e is TextField field)
                field.value = text;
            else if (e is Slider slider && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                slider.value = number;
            else if (e is SliderInt sliderInt && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole))
                sliderInt.value = whole;
            return true;
        }

        /// <summary>A key by its Input System name; null for a press and release.</summary>
        public static bool Key(string keyName, bool? down)
        {
            if (!s_Keys.TryGetValue(keyName, out var key))
            {
                Debug.LogWarning($"[Player] unknown key '{keyName}'");
                return false;
            }
            keyName = KeyName(keyName);
            if (down != false)
            {
                KeyChanged?.Invoke(keyName, true);
                SendKey<KeyDownEvent>(key.code, key.character);
            }
            if (down != true)
            {
                KeyChanged?.Invoke(keyName, false);
                SendKey<KeyUpEvent>(key.code, key.character);
            }
            return true;
        }

        static void SendKey<T>(KeyCode code, char character) where T : KeyboardEventBase<T>, new()
        {
            var doc = UIDocument.Shown().LastOrDefault();
            if (doc == null)
                return;
            // The focused element of any shown document, else the top document's root.
            var focused = (doc.rootVisualElement.panel as Panel)?.focusController.focusedElement as VisualElement;
            var target = focused != null && focused.panel != null && focused.IsShown() ? focused : doc.rootVisualElement;
            using (var evt = KeyboardEventBase<T>.GetPooled(character, code, EventModifiers.None))
            {
                evt.target = target;
                target.SendEvent(evt);
            }
        }

        /// <summary>A mouse button ("left", "right", "middle"); null for a press and release. A right click reaches the element under the pointer.</summary>
        public static void MouseButton(string button, bool? down)
        {
            if (down != false)
                MouseButtonChanged?.Invoke(button, true);
            if (down != true)
                MouseButtonChanged?.Invoke(button, false);
            // Only a full click of a button other than "left" sends pointer events, to the element
            // last hovered by Click; any name but "right" becomes button 2, and a lone press or
            // release reaches only the MouseButtonChanged listeners.
            if (down == null && button != "left" && s_Hovered != null && s_Hovered.panel != null && s_Hovered.enabledInHierarchy)
                SendPointer(s_Hovered, button == "right" ? 1 : 2);
        }

        public static void Look(float dx, float dy) => MouseMoved?.Invoke(new Vector2(dx, dy));

        /// <summary>Chooses a row of a ListView, as a single click on it does.</summary>
        public static bool Select(string name, int index)
        {
            if (!(FindShown(name) is ListView list))
                return false;
            if (list.itemsSource == null || index < 0 || index >= list.itemsSource.Count)
            {
                Debug.LogWarning($"[Player] '{name}' has no row {index}");
                return false;
            }
            if (list.enabledInHierarchy)
                list.selectedIndex = index;
            return true;
        }
    }
}
