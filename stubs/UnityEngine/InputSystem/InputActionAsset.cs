// Stand-in for the Input System: action maps and the action asset, read from and written to .inputactions JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap
    {
        internal readonly List<InputAction> m_Actions = new List<InputAction>();

        internal InputActionMap(string name, InputActionAsset asset)
        {
            this.name = name;
            this.asset = asset;
        }

        public string name { get; }
        public InputActionAsset asset { get; }
        public IReadOnlyList<InputAction> actions => m_Actions;

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            // Actions are matched by name only, ignoring case; the Input System's map also finds
            // an action by its id.
            var action = m_Actions.FirstOrDefault(a => InputState.Is(a.name, actionName));
            if (action == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionName}' in map '{name}'.", nameof(actionName));
            return action;
        }

        public void Enable() => m_Actions.ForEach(a => a.Enable());
        public void Disable() => m_Actions.ForEach(a => a.Disable());
    }

    public sealed class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_Maps;

        public InputActionMap FindActionMap(string mapName, bool throwIfNotFound = false)
        {
            // Maps are matched by name only, ignoring case; the Input System's FindActionMap also
            // accepts a map's id.
            var map = m_Maps.FirstOrDefault(m => InputState.Is(m.name, mapName));
            if (map == null && throwIfNotFound)
                throw new ArgumentException($"No action map '{mapName}' in asset '{name}'.", nameof(mapName));
            return map;
        }

        /// <summary>"Map/Action", or an action name looked up in every map.</summary>
        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            int slash = actionName.IndexOf('/');
            var action = slash >= 0
                ? FindActionMap(actionName.Substring(0, slash))?.FindAction(actionName.Substring(slash + 1))
                : m_Maps.Select(m => m.FindAction(actionName)).FirstOrDefault(a => a != null);
            if (action == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionName}' in asset '{name}'.", nameof(actionName));
            return action;
        }

        public void Enable() => m_Maps.ForEach(m => m.Enable());
        public void Disable() => m_Maps.ForEach(m => m.Disable());

        /// <summary>Reads an .inputactions document: maps with their actions, and bindings naming their action.</summary>
        public static InputActionAsset FromJson(string json)
        {
            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("Invalid input actions JSON: " + e.Message, nameof(json));
            }
            var asset = CreateInstance<InputActionAsset>();
            asset.name = (string)root["name"] ?? string.Empty;
            // Only names, action types, expected control types and the binding fields below are
            // read; control schemes, and the bindings' interactions, processors and groups, are
            // dropped, unlike in the Input System.
            foreach (JObject m in root["maps"] ?? new JArray())
            {
                var map = new InputActionMap((string)m["name"], asset);
                asset.m_Maps.Add(map);
                foreach (JObject a in m["actions"] ?? new JArray())
                {
                    var type = Enum.TryParse((string)a["type"], out InputActionType t) ? t : InputActionType.Value;
                    map.m_Actions.Add(new InputAction((string)a["name"], type) { m_Map = map, m_ExpectedControlType = (string)a["expectedControlType"] });
                }
                foreach (JObject b in m["bindings"] ?? new JArray())
                {
                    var action = map.FindAction((string)b["action"], throwIfNotFound: true);
                    action.m_Bindings.Add(new InputBinding
                    {
                        m_Id = (string)b["id"] ?? Guid.NewGuid().ToString(),
                        name = (string)b["name"] ?? string.Empty,
                        path = (string)b["path"] ?? string.Empty,
                        isComposite = (bool?)b["isComposite"] ?? false,
                        isPartOfComposite = (bool?)b["isPartOfComposite"] ?? false,
                    });
                }
            }
            return asset;
        }

        /// <summary>The asset as FromJson reads it, without binding overrides.</summary>
        public string ToJson()
        {
            return new JObject
            {
                ["name"] = name,
                ["maps"] = new JArray(m_Maps.Select(m => new JObject
                {
                    ["name"] = m.name,
                    ["actions"] = new JArray(m.m_Actions.Select(a => new JObject { ["name"] = a.name, ["type"] = a.type.ToString(), ["expectedControlType"] = a.m_ExpectedControlType })),
                    ["bindings"] = new JArray(m.m_Actions.SelectMany(a => a.m_Bindings.Select(b => new JObject
                    {
                        ["name"] = b.name, ["id"] = b.m_Id, ["path"] = b.path, ["action"] = a.name,
                        ["isComposite"] = b.isComposite, ["isPartOfComposite"] = b.isPartOfComposite,
                    }))),
                })),
            }.ToString();
        }
    }
}
