using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>
    /// Laedt die Map-Definitionen aus Data/Maps/*.json, eine Datei je Map.
    /// </summary>
    public class MapDataLoader
    {
        private const string k_MapsPath = "Data/Maps";
        private const string k_MapFilePattern = "*.json";

        /// <summary>
        /// Keyed by the definition's id, ignoring case; a later file with the same id replaces
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<string, MapDefinition> m_Maps = new Dictionary<string, MapDefinition>(StringComparer.OrdinalIgnoreCase);

        public MapDataLoader() : this(Path.Combine(Application.streamingAssetsPath, k_MapsPath))
        {
        }

        public MapDataLoader(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Debug.LogWarning($"[MapDataLoader] Ordner fehlt: {directory}");
                return;
            }

            string[] files = Directory.GetFiles(directory, k_MapFilePattern);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                MapDefinition map = Newtonsoft.Json.JsonConvert.DeserializeObject<MapDefinition>(File.ReadAllText(file));
                // A file without an id is known by its file name.
                if (string.IsNullOrEmpty(map.id))
                {
                    map.id = Path.GetFileNameWithoutExtension(file);
                }
                m_Maps[map.id] = map;
            }
            Debug.Log($"[MapDataLoader] {m_Maps.Count} Maps geladen.");
        }

        /// <summary>Null for an empty or unknown id.</summary>
        public MapDefinition GetByMapId(string mapId)
        {
            if (string.IsNullOrEmpty(mapId))
            {
                return null;
            }
            m_Maps.TryGetValue(mapId, out MapDefinition map);
            return map;
        }
    }
}
