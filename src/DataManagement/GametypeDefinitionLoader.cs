/*
 * Reads the gametype list once, in the constructor, into a lookup by id and a list of the ids in
 * file order; the parameterless constructor reads from the streaming assets folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>
    /// Laedt die Spielmodi aus Data/Gametypes.json.
    /// </summary>
    public class GametypeDefinitionLoader
    {
        private const string k_GametypesPath = "Data/Gametypes.json";

        /// <summary>
        /// Ignores case, so "FFA" and "ffa" are the same gametype.
        /// </summary>
        private readonly Dictionary<string, GametypeDefinition> m_Gametypes = new Dictionary<string, GametypeDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>File order, which is the order GetAllGametypeIds gives.</summary>
        private readonly List<string> m_GametypeIds = new List<string>();

        public GametypeDefinitionLoader() : this(Path.Combine(Application.streamingAssetsPath, k_GametypesPath))
        {
        }

        public GametypeDefinitionLoader(string filePath)
        {
            // A missing file throws, as for the other data files.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("[GametypeDefinitionLoader] Data/Gametypes.json fehlt.", filePath);
            }

            var file = Newtonsoft.Json.JsonConvert.DeserializeObject<GametypeDefinitionFile>(File.ReadAllText(filePath));
            foreach (GametypeDefinition definition in file.gametypes)
            {
                // A repeated id keeps its first place in the list while the later definition
                // replaces the earlier. For example, "ffa" then "FFA" leave one id, "ffa", which
                // looks up the second entry.
                if (!m_Gametypes.ContainsKey(definition.id))
                {
                    m_GametypeIds.Add(definition.id);
                }
                m_Gametypes[definition.id] = definition;
            }
        }

        public IReadOnlyList<string> GetAllGametypeIds()
        {
            // Returns the loader's own list, not a copy, behind a read-only interface.
            return m_GametypeIds;
        }

        /// <summary>Null for an empty or unknown id.</summary>
        public GametypeDefinition GetByGametypeId(string gametypeId)
        {
            // Checked first, because a null key would make the dictionary lookup throw.
            if (string.IsNullOrEmpty(gametypeId))
            {
                return null;
            }
            m_Gametypes.TryGetValue(gametypeId, out GametypeDefinition definition);
            return definition;
        }
    }
}
