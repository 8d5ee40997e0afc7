// Stand-in for the Unity engine: Resources.Load, reading Assets/Resources/<path>.<ext>; a missing asset gives null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_Loaded = new Dictionary<(Type, string), Object>();
        static GameObject s_PrefabHolder;

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            if (s_Loaded.TryGetValue((type, path), out var cached) && cached != null)
                return cached;
            string basePath = Path.Combine(Application.dataPath, "Resources", path);
            Object asset = null;
            if (type == typeof(VisualTreeAsset) && File.Exists(basePath + ".uxml"))
                asset = new VisualTreeAsset(basePath + ".uxml");
            else if (type == typeof(StyleSheet) && File.Exists(basePath + ".uss"))
                asset = StyleSheet.Load(basePath + ".uss");
            else if (type == typeof(AudioClip))
                asset = LoadClip(basePath, Path.GetFileName(path));
            else if (type == typeof(AudioMixer) && File.Exists(basePath + ".mixer"))
            {
                var json = JObject.Parse(File.ReadAllText(basePath + ".mixer"));
                asset = new AudioMixer(json["groups"].ToObject<string[]>(), json["exposedParameters"].ToObject<string[]>()) { name = Path.GetFileName(path) };
            }
            else if (type == typeof(InputActionAsset) && File.Exists(basePath + ".inputactions"))
                asset = InputActionAsset.FromJson(File.ReadAllText(basePath + ".inputactions"));
            else if (type == typeof(GameObject) && File.Exists(basePath + ".prefab"))
                asset = BlankPrefab(Path.GetFileName(path), File.ReadAllLines(basePath + ".prefab"));
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && File.Exists(basePath + ".asset"))
            {
                // A JSON object of the asset's serialized fields by name.
                asset = (ScriptableObject)Activator.CreateInstance(type, true);
                Fill(asset, JObject.Parse(File.ReadAllText(basePath + ".asset")));
                asset.name = Path.GetFileName(path);
            }
            if (asset != null)
                s_Loaded[(type, path)] = asset;
            return asset;
        }

        /// <summary>Sets the object's serialized fields from a JSON object of their values by name.</summary>
        static void Fill(object target, JObject fields)
        {
            foreach (var property in fields.Properties())
            {
                FieldInfo field = target.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                field?.SetValue(target, property.Value.ToObject(field.FieldType));
            }
        }

        /// <summary>
        /// The model art is missing: a .prefab file gives a blank placeholder model, an empty object under an
        /// inactive holder, so that it neither wakes nor shows while its clones do. Its lines
        /// `bone NAME x y z pitch yaw roll` add the named bones (empty children, position in metres, angles in degrees);
        /// `surface NAME x y z sx sy sz` a box surface (a cube's mesh and renderer with a box collider, centre and size
        /// in metres); `component TYPE {fields}` a component of that full type name on the last surface, its
        /// serialized fields from the JSON object.
        /// </summary>
        static GameObject BlankPrefab(string name, string[] lines)
        {
            if (s_PrefabHolder == null)
            {
                s_PrefabHolder = new GameObject("Resources") { hideFlags = HideFlags.HideAndDontSave };
                s_PrefabHolder.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(s_PrefabHolder.transform, false);
            GameObject surface = prefab;
            foreach (var line in lines)
            {
                var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "component")
                {
                    Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(words[1])).First(t => t != null);
                    Fill(surface.AddComponent(type), JObject.Parse(words[2]));
                    continue;
                }
                words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 8 || words[0] != "bone" && words[0] != "surface")
                    continue;
                var v = words.Skip(2).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                if (words[0] == "surface")
                {
                    surface = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    surface.name = words[1];
                    surface.transform.SetParent(prefab.transform, false);
                    surface.transform.localPosition = new Vector3(v[0], v[1], v[2]);
                    surface.transform.localScale = new Vector3(v[3], v[4], v[5]);
                    surface.AddComponent<BoxCollider>();
                    continue;
                }
                var bone = new GameObject(words[1]).transform;
                bone.SetParent(prefab.transform, false);
                bone.SetLocalPositionAndRotation(new Vector3(v[0], v[1], v[2]), Quaternion.Euler(v[3], v[4], v[5]));
            }
            return prefab;
        }

        /// <summary>A .wav file gives a clip of its length; .mp3 and .ogg are kept without length.</summary>
        static AudioClip LoadClip(string basePath, string clipName)
        {
            if (File.Exists(basePath + ".wav"))
            {
                using var reader = new BinaryReader(File.OpenRead(basePath + ".wav"));
                reader.ReadBytes(12);
                int channels = 1, frequency = 0, bits = 16;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (id == "fmt ")
                    {
                        reader.ReadInt16();
                        channels = reader.ReadInt16();
                        frequency = reader.ReadInt32();
                        reader.ReadBytes(6);
                        bits = reader.ReadInt16();
                        reader.ReadBytes(size - 16);
                    }
                    else if (id == "data")
                        return AudioClip.Create(clipName, size / (channels * bits / 8), channels, frequency, false);
                    else
                        reader.ReadBytes(size);
                }
            }
            foreach (var ext in new[] { ".mp3", ".ogg" })
                if (File.Exists(basePath + ext))
                    return AudioClip.Create(clipName, 0, 1, 0, false);
            return null;
        }
    }
}
