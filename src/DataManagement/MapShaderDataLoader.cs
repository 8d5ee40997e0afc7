/*
 * Reads converted shader metadata from a JSON file in streaming assets, or from a JSON string
 * passed in, and keeps it in two case-insensitive tables: shader definitions by name and per-map
 * shader data. Lookups go from a surface index through the map's shader index list to a shader
 * name, return a map's sky shader, or match a Unity object name back to one of the map's shaders.
 * GetOrCreate shares one instance through ServiceLocator. When loading fails or the file is
 * missing, the tables stay empty or partly filled, and lookups return null or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Management.MapManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.DataManagement {
    /// <summary>
    /// Loads and provides access to converted JK2 shader metadata.
    /// Registered in ServiceLocator so all systems can resolve surfaceflags, qer_editorimage, etc.
    /// </summary>
    public class MapShaderDataLoader {
        /// <summary>
        /// The path is relative to Application.streamingAssetsPath and is combined with it in the
        /// parameterless constructor.
        /// </summary>
        private const string k_FilePath = "Data/JK2_MapShaders.json";

        private const string k_SurfaceNameSuffix = "_surface";

        /// <summary>
        /// StripObjectNameDecoration removes at most one of these prefixes, whichever matches
        /// first.
        /// </summary>
        private static readonly string[] s_ObjectNamePrefixes = { "worldspawn_", "entities_" };

        /// <summary>
        /// Because both tables ignore case, two keys in the JSON that differ only in case end up as
        /// one entry, and the later one wins.
        /// </summary>
        private readonly Dictionary<string, MapShaderDefinition> m_Shaders = new Dictionary<string, MapShaderDefinition>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MapShaderMap> m_Maps = new Dictionary<string, MapShaderMap>(StringComparer.OrdinalIgnoreCase);

        public int ShaderCount => m_Shaders.Count;

        /// <summary>
        /// A missing file only logs a warning, and a parse error is logged instead of thrown, so
        /// construction never fails here.
        /// </summary>
        public MapShaderDataLoader() {
            string path = Path.Combine(Application.streamingAssetsPath, k_FilePath);
            if (File.Exists(path) == false) {
                Debug.LogWarning($"[MapShaderDataLoader] File not found: {path}");
                return;
            }

            try {
                Load(File.ReadAllText(path));
                Debug.Log($"[MapShaderDataLoader] Loaded {m_Shaders.Count} shaders, {m_Maps.Count} maps.");
            }
            catch (Exception ex) {
                Debug.LogError($"[MapShaderDataLoader] Error parsing {k_FilePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike the file-based constructor, this has no try/catch, so deserialization exceptions
        /// reach the caller.
        /// </summary>
        public MapShaderDataLoader(string json) {
            Load(json);
        }

        /// <summary>
        /// A new loader is built and registered only when ServiceLocator has none, so later calls
        /// get that same instance.
        /// </summary>
        public static MapShaderDataLoader GetOrCreate() {
            MapShaderDataLoader loader = ServiceLocator.Get<MapShaderDataLoader>();
            if (loader == null) {
                loader = new MapShaderDataLoader();
                ServiceLocator.Register<MapShaderDataLoader>(loader);
            }

            return loader;
        }

        public bool TryGetShader(string shaderName, out MapShaderDefinition definition) {
            definition = null;
            if (string.IsNullOrEmpty(shaderName)) return false;
            return m_Shaders.TryGetValue(shaderName, out definition);
        }

        /// <summary>
        /// Returns the shader name applied to a specific surface index (face / patch).
        /// </summary>
        public string GetSurfaceShader(string mapName, int surfaceId) {
            if (string.IsNullOrEmpty(mapName) || !m_Maps.TryGetValue(mapName, out MapShaderMap map)) {
                return null;
            }

            if (map.SurfaceShaders == null || surfaceId < 0 || surfaceId >= map.SurfaceShaders.Length) {
                return null;
            }

            // Example: with SurfaceShaders[5] = 2 and Shaders = ["a","b","c"], surface 5 gives
            // "c". An index out of range at either step gives null, not an exception.
            int shaderIndex = map.SurfaceShaders[surfaceId];
            if (map.Shaders == null || shaderIndex < 0 || shaderIndex >= map.Shaders.Count) {
                return null;
            }

            return map.Shaders[shaderIndex];
        }

        /// <summary>
        /// Returns the global sky/cloud shader for the map, if one exists.
        /// </summary>
        public string GetSkyShader(string mapName) {
            if (string.IsNullOrEmpty(mapName) || !m_Maps.TryGetValue(mapName, out MapShaderMap map)) {
                return null;
            }

            // An empty sky string is reported as null, the same as having no sky.
            return string.IsNullOrEmpty(map.Sky) ? null : map.Sky;
        }

        /// <summary>
        /// Resolves a JK2 shader name from a Unity GameObject name. Prefixes, the
        /// trailing ".NNN" part and the surface-name suffix are stripped, and slashes
        /// in shader names are compared as underscores. Names may also match as
        /// truncated prefixes of a shader name.
        /// </summary>
        public string ResolveShaderFromObjectName(string mapName, string objectName) {
            if (string.IsNullOrEmpty(objectName) || string.IsNullOrEmpty(mapName) || !m_Maps.TryGetValue(mapName, out MapShaderMap map) || map.Shaders == null) {
                return null;
            }

            string baseName = StripObjectNameDecoration(objectName);
            string bestShader = null;
            bool ambiguous = false;

            for (int i = 0; i < map.Shaders.Count; i++) {
                string shader = map.Shaders[i];
                // Slashes are compared as underscores, so shader "textures/x/y" is compared as
                // "textures_x_y".
                string shaderObjectName = shader.Replace('/', '_');

                bool exactMatch = string.Equals(baseName, shaderObjectName, StringComparison.OrdinalIgnoreCase);
                // Only a base name strictly shorter than the shader counts as a truncated prefix,
                // so an equal-length mismatch is skipped.
                bool truncatedPrefix = baseName.Length < shaderObjectName.Length
                    && shaderObjectName.StartsWith(baseName, StringComparison.OrdinalIgnoreCase);
                if (exactMatch == false && truncatedPrefix == false) {
                    continue;
                }

                // An exact match wins at once, even if prefix matches were seen earlier in the
                // list.
                if (exactMatch) {
                    return shader;
                }

                // A truncated name matches a full unique shader; two different full
                // shaders that share the truncated prefix are ambiguous, so no match
                // is returned.
                if (bestShader != null) {
                    ambiguous = true;
                }
                bestShader = shader;
            }

            // Example: base "tex_wa" against shaders "tex/wall" and "tex/water" matches both as
            // prefixes and returns null. Against "tex/wall" alone it returns "tex/wall".
            return ambiguous ? null : bestShader;
        }

        private static string StripObjectNameDecoration(string objectName) {
            string name = objectName;
            for (int i = 0; i < s_ObjectNamePrefixes.Length; i++) {
                if (name.StartsWith(s_ObjectNamePrefixes[i], StringComparison.OrdinalIgnoreCase)) {
                    name = name.Substring(s_ObjectNamePrefixes[i].Length);
                    break;
                }
            }

            // dot > 0 keeps a name that starts with a dot. "worldspawn_tex_a_surface.001" becomes
            // "tex_a_surface" here.
            int dot = name.LastIndexOf('.');
            if (dot > 0) {
                name = name.Substring(0, dot);
            }

            // The last "_surface" and everything after it are cut, so "tex_a_surface" gives
            // "tex_a".
            int suffix = name.LastIndexOf(k_SurfaceNameSuffix, StringComparison.OrdinalIgnoreCase);
            if (suffix > 0) {
                return name.Substring(0, suffix);
            }

            // Handles a cut-off suffix by trying "_surfac" down to "_s", longest first. For
            // example, "tex_a_surf" gives "tex_a".
            for (int i = k_SurfaceNameSuffix.Length - 1; i >= 2; i--) {
                string marker = k_SurfaceNameSuffix.Substring(0, i);
                if (name.EndsWith(marker, StringComparison.OrdinalIgnoreCase)) {
                    return name.Substring(0, name.Length - i);
                }
            }

            return name;
        }

        private void Load(string json) {
            MapShaderFile file = Newtonsoft.Json.JsonConvert.DeserializeObject<MapShaderFile>(json);
            if (file == null) return;

            if (file.Shaders != null) {
                foreach (KeyValuePair<string, MapShaderDefinition> kvp in file.Shaders) {
                    if (kvp.Value == null) continue;
                    // Each definition is initialized before it is stored, so every shader that can
                    // be looked up has had Initialize called.
                    kvp.Value.Initialize();
                    m_Shaders[kvp.Key] = kvp.Value;
                }
            }

            if (file.Maps != null) {
                foreach (KeyValuePair<string, MapShaderMap> kvp in file.Maps) {
                    // Null map entries are skipped, so m_Maps never holds a null value.
                    if (kvp.Value == null) continue;
                    m_Maps[kvp.Key] = kvp.Value;
                }
            }
        }
    }
}
