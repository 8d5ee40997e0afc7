// Stand-in for the Unity engine: Resources.Load, reading Assets/Resources/<path>.<ext>; a missing asset gives null.
using System;
using System.Collections.Generic;
using System.IO;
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
                asset = BlankPrefab(Path.GetFileName(path));
            if (asset != null)
                s_Loaded[(type, path)] = asset;
            return asset;
        }

        /// <summary>
        /// The model art is missing: a .prefab file gives a blank placeholder model, an empty object under an
        /// inactive holder, so that it neither wakes nor shows while its clones do.
        /// </summary>
        static GameObject BlankPrefab(string name)
        {
            if (s_PrefabHolder == null)
            {
                s_PrefabHolder = new GameObject("Resources") { hideFlags = HideFlags.HideAndDontSave };
                s_PrefabHolder.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(s_PrefabHolder.transform, false);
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
