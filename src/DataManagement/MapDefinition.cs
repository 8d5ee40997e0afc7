using System;
using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.DataManagement {
    /// <summary>
    /// Full definition for a single map, matching the JSON structure.
    /// </summary>
    [Serializable]
    public class MapDefinition {
        public string id;
        public string mapName;
        public string levelShotBackgroundTexturePath;
        public string[] gametypes;
        public SpawnPointData[] spawnPoints;
        public SpawnPointData[] redTeamSpawnPoints;
        public SpawnPointData[] blueTeamSpawnPoints;
        [UnityEngine.SerializeField]
        public Dictionary<string, string> worldspawn;
        public MapEntityData[] entities;

        /// <summary>
        /// Gets the arena type string (e.g., "ffa", "tourney", "duel") from the gametypes array.
        /// Returns all gametypes joined by spaces.
        /// </summary>
        public string GetArenaType() {
            if (gametypes != null) {
                return string.Join(" ", gametypes);
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets a worldspawn value by key (case-insensitive), with optional default.
        /// </summary>
        public string GetWorldspawnValue(string key, string defaultValue = "") {
            if (worldspawn == null) return defaultValue;
            // Scans the pairs instead of indexing, so keys that differ only in case still match.
            // If several keys differ only by case, enumeration order decides which one wins.
            foreach (var kvp in worldspawn) {
                if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) {
                    return kvp.Value;
                }
            }
            return defaultValue;
        }
    }

#region Generic Map Types

    /// <summary>
    /// Generic 3D vector data from map definitions.
    /// </summary>
    [Serializable]
    public class MapVectorData {
        public float x;
        public float y;
        public float z;

        public UnityEngine.Vector3 ToVector3() {
            return new UnityEngine.Vector3(x, y, z);
        }
    }

    /// <summary>
    /// A single brush plane: normal + distance.
    /// </summary>
    [Serializable]
    public class MapBrushPlaneData {
        public float x;
        public float y;
        public float z;
        public float d;
    }

    /// <summary>
    /// A brush with its convex-hull planes and content flags.
    /// </summary>
    [Serializable]
    public class MapBrushData {
        public int contents;
        public MapBrushPlaneData[] planes;
    }

    /// <summary>
    /// A generic map entity from the entity lump.
    /// </summary>
    [Serializable]
    public class MapEntityData {
        public const int k_NoModel = -1;

        public string classname;
        public MapVectorData origin = new MapVectorData();
        [UnityEngine.SerializeField]
        public Dictionary<string, string> keys = new Dictionary<string, string>();
        public MapVectorData angles = new MapVectorData();
        /// <summary>
        /// -1 means no sub-model, but HasModel requires a positive index, so 0 also counts as
        /// having none.
        /// </summary>
        public int model = k_NoModel;
        public MapVectorData mins;
        public MapVectorData maxs;
        public int firstLine;
        public float yaw;
        public int spawnflags;
        public MapBrushData[] brushes;

        /// <summary>Whether this entity has a BSP sub-model (physical geometry).</summary>
        public bool HasModel => model > 0;

        /// <summary>Looks up a key (case-insensitive); returns defaultValue when the key is absent.</summary>
        public bool SpawnString(string key, string defaultValue, out string value) {
            if (keys != null) {
                foreach (var kvp in keys) {
                    if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) {
                        value = kvp.Value;
                        return true;
                    }
                }
            }
            // The default goes out as the value, but the result is false, so callers can tell a
            // missing key from a present one.
            value = defaultValue;
            return false;
        }

        /// <summary>Defaults via string, then parses like atof().</summary>
        public bool SpawnFloat(string key, string defaultValue, out float value) {
            // The default is text, so it goes through the same parsing as a real value. The result
            // reports whether the key existed, not whether parsing succeeded.
            bool found = SpawnString(key, defaultValue, out string text);
            value = ParseFloat(text);
            return found;
        }

        /// <summary>Defaults via string, then parses and truncates to an integer.</summary>
        public bool SpawnInt(string key, string defaultValue, out int value) {
            bool found = SpawnString(key, defaultValue, out string text);
            // The cast truncates toward zero: "2.9" gives 2, "-2.9" gives -2.
            value = (int)ParseFloat(text);
            return found;
        }

        /// <summary>C-style atof: parses leading numeric text and ignores trailing garbage (e.g. "1600px" -> 1600).</summary>
        public static float ParseFloat(string text) {
            if (string.IsNullOrEmpty(text)) return 0f;
            string trimmed = text.Trim();
            int end = 0;
            // Scanning stops at the first character that is not a sign, digit or dot. Exponents
            // are not kept, so "1e3" parses as 1.
            while (end < trimmed.Length && IsNumberCharacter(trimmed, end)) {
                end++;
            }
            // An empty or sign-only prefix, as from "abc" or "-", fails to parse and yields 0.
            // Invariant culture keeps '.' as the decimal separator under any locale.
            if (!float.TryParse(trimmed.Substring(0, end), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float result)) {
                return 0f;
            }
            return result;
        }

        static bool IsNumberCharacter(string text, int index) {
            char c = text[index];
            // A sign counts only as the first character of the trimmed text.
            return ((c == '-' || c == '+') && index == 0) || char.IsDigit(c) || c == '.';
        }
    }

#endregion
}
