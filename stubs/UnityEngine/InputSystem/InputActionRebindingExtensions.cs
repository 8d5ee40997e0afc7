// Stand-in for the Input System: binding overrides (applied, removed, saved and loaded as JSON), display strings and interactive rebinding.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var binding = action.m_Bindings[bindingIndex];
            binding.overridePath = path;
            action.m_Bindings[bindingIndex] = binding;
        }

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            foreach (var action in asset.m_Maps.SelectMany(m => m.m_Actions))
                for (int i = 0; i < action.m_Bindings.Count; i++)
                    action.ApplyBindingOverride(i, null);
        }

        /// <summary>{"bindings":[{"action":"Map/Action","id":binding id,"path":override path}]}, one entry per overridden binding.</summary>
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var list = new JArray();
            foreach (var action in asset.m_Maps.SelectMany(m => m.m_Actions))
                foreach (var binding in action.m_Bindings.Where(b => b.overridePath != null))
                    list.Add(new JObject { ["action"] = action.ToString(), ["id"] = binding.m_Id, ["path"] = binding.overridePath });
            return new JObject { ["bindings"] = list }.ToString(Formatting.None);
        }

        /// <summary>Applies the saved overrides in order, each to the binding with its id; ids the asset lacks are skipped. Unreadable JSON throws ArgumentException.</summary>
        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json)
        {
            JArray list;
            try
            {
                list = JObject.Parse(json)["bindings"] as JArray ?? throw new ArgumentException("No 'bindings' list in the binding overrides.", nameof(json));
            }
            catch (JsonException e)
            {
                throw new ArgumentException("Invalid binding overrides JSON: " + e.Message, nameof(json));
            }
            foreach (var entry in list)
            {
                string id = (entry as JObject)?["id"]?.Type == JTokenType.String ? (string)entry["id"] : throw new ArgumentException("A binding override has no id.", nameof(json));
                string path = entry["path"]?.Type == JTokenType.String ? (string)entry["path"] : throw new ArgumentException($"The binding override '{id}' has no path.", nameof(json));
                foreach (var action in asset.m_Maps.SelectMany(m => m.m_Actions))
                {
                    int index = action.m_Bindings.FindIndex(b => b.m_Id == id);
                    if (index >= 0)
                        action.ApplyBindingOverride(index, path);
                }
            }
        }

        /// <summary>The control's name as shown: "W", "Space", "Left Shift", "`", "LMB"; a composite joins its parts with "/".</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, InputBinding.DisplayStringOptions options = default)
        {
            // The options argument is ignored here, while the Input System honors it; names come
            // from the symbol table and the path's own spelling, not from the device's control
            // display names.
            var binding = action.m_Bindings[bindingIndex];
            if (!binding.isComposite)
                return DisplayName(binding.effectivePath);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < action.m_Bindings.Count && action.m_Bindings[i].isPartOfComposite; i++)
                parts.Add(DisplayName(action.m_Bindings[i].effectivePath));
            return string.Join("/", parts);
        }

        static readonly Dictionary<string, string> s_Symbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["backquote"] = "`", ["minus"] = "-", ["equals"] = "=", ["comma"] = ",", ["period"] = ".", ["slash"] = "/",
            ["semicolon"] = ";", ["quote"] = "'", ["backslash"] = "\\", ["leftBracket"] = "[", ["rightBracket"] = "]",
            ["leftButton"] = "LMB", ["rightButton"] = "RMB", ["middleButton"] = "MMB",
        };

        static string DisplayName(string path)
        {
            if (!InputState.Parse(path, out _, out string control))
                return string.Empty;
            if (s_Symbols.TryGetValue(control, out string symbol))
                return symbol;
            var sb = new StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                if (i > 0 && char.IsUpper(control[i]))
                    sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(control[i]) : control[i]);
            }
            return sb.ToString();
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            return new RebindingOperation(action, bindingIndex);
        }

        /// <summary>
        /// Started, it listens to the device for the next key or mouse button pressed (or mouse
        /// movement), leaving out the excluded controls. The canceling control cancels. A match
        /// becomes the binding's override after the wait for another match, then OnComplete runs.
        /// </summary>
        public sealed class RebindingOperation : IDisposable
        {
            readonly InputAction m_Action;
            readonly int m_BindingIndex;
            readonly List<string> m_Excluded = new List<string>();
            readonly List<string> m_Cancel = new List<string>();
            float m_WaitForAnother;
            Action<RebindingOperation> m_OnComplete, m_OnCancel;
            string m_Candidate;
            double m_MatchTime;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                m_Action = action;
                m_BindingIndex = bindingIndex;
            }

            public InputAction action => m_Action;
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithControlsExcluding(string path) { m_Excluded.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string path) { m_Cancel.Add(path); return this; }
            public RebindingOperation OnMatchWaitForAnother(float seconds) { m_WaitForAnother = seconds; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { m_OnComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { m_OnCancel = callback; return this; }

            public RebindingOperation Start()
            {
                // Starting while the action is enabled goes ahead here, unlike the Input System,
                // which throws InvalidOperationException.
                if (started && !completed && !canceled)
                    return this;
                started = true;
                completed = canceled = false;
                m_Candidate = null;
                InputState.SetListening(this, true);
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled)
                    return;
                canceled = true;
                InputState.SetListening(this, false);
                m_OnCancel?.Invoke(this);
            }

            public void Dispose()
            {
                InputState.SetListening(this, false);
                m_OnComplete = m_OnCancel = null;
            }

            /// <summary>The controls one device change actuated, most specific first.</summary>
            internal void OnActuated(string[] paths)
            {
                if (paths.Any(p => m_Cancel.Any(c => InputState.Matches(c, p))))
                {
                    Cancel();
                    return;
                }
                string match = paths.FirstOrDefault(p => !m_Excluded.Any(e => InputState.Matches(e, p)));
                if (match == null || m_Candidate != null)
                    return;
                m_Candidate = match;
                m_MatchTime = Time.unscaledTimeAsDouble;
                OnUpdate();
            }

            internal void OnUpdate()
            {
                if (m_Candidate == null || Time.unscaledTimeAsDouble < m_MatchTime + m_WaitForAnother)
                    return;
                completed = true;
                InputState.SetListening(this, false);
                m_Action.ApplyBindingOverride(m_BindingIndex >= 0 ? m_BindingIndex : 0, m_Candidate);
                m_OnComplete?.Invoke(this);
            }
        }
    }
}
