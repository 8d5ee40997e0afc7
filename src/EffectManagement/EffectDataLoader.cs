using System;
using System.Collections.Generic;
using System.IO;
using Synotia.JediArena.Runtime.Game.Effects;
using UnityEngine;

namespace Synotia.JediArena.Runtime.EffectManagement
{
    /// <summary>
    /// Reads the effect definitions from Data/JK2_Effects.json, {"effects": {name: definition}}.
    /// Names are kept as FxScheduler.NormalizeEffectName gives them ("saber/spark").
    /// </summary>
    public class EffectDataLoader
    {
        private const string k_EffectsPath = "Data/JK2_Effects.json";

        private readonly Dictionary<string, EffectDefinition> m_Effects = new Dictionary<string, EffectDefinition>(StringComparer.OrdinalIgnoreCase);

        public EffectDataLoader()
        {
            string path = Path.Combine(Application.streamingAssetsPath, k_EffectsPath);
            // A missing file leaves the table empty: every effect then fails to load and plays
            // nothing.
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[EffectDataLoader] File not found: {path}");
                return;
            }

            var file = Newtonsoft.Json.JsonConvert.DeserializeObject<EffectDefinitionFile>(File.ReadAllText(path));
            foreach (KeyValuePair<string, EffectDefinition> effect in file.Effects)
            {
                m_Effects[FxScheduler.NormalizeEffectName(effect.Key)] = effect.Value;
            }
        }

        /// <summary>
        /// "Effects\Saber\Spark.efx" finds "saber/spark". Null for an empty or unknown name.
        /// </summary>
        public EffectDefinition GetById(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            m_Effects.TryGetValue(FxScheduler.NormalizeEffectName(name), out EffectDefinition definition);
            return definition;
        }

        private class EffectDefinitionFile
        {
            public Dictionary<string, EffectDefinition> Effects;
        }
    }
}
