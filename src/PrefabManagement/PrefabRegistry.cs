using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Synotia.JediArena.Runtime.PrefabManagement
{
    /// <summary>
    /// Loads prefabs by key through the engine's Resources and keeps each one found, per key and
    /// asset type.
    /// </summary>
    public class PrefabRegistry
    {
        private readonly Dictionary<(Type, string), object> m_Prefabs = new Dictionary<(Type, string), object>();
        private int m_MissCount;

        /// <summary>
        /// Returns the cached data, else loads the asset. A missing asset gives null and is not
        /// cached, so it is asked again next time.
        /// </summary>
        public PrefabData<T> GetOrLoadPrefabData<T>(string key) where T : Object
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            if (m_Prefabs.TryGetValue((typeof(T), key), out object cached))
            {
                return (PrefabData<T>)cached;
            }

            T prefab = Resources.Load<T>(key);
            if (prefab == null)
            {
                m_MissCount++;
                return null;
            }

            PrefabData<T> data = PrefabDataFactory.Create(key, prefab);
            m_Prefabs[(typeof(T), key)] = data;
            return data;
        }

        public void ClearCache()
        {
            m_Prefabs.Clear();
            m_MissCount = 0;
        }

        public void LogStatistics()
        {
            Debug.Log($"[PrefabRegistry] {m_Prefabs.Count} Prefabs geladen, {m_MissCount} fehlgeschlagene Ladeversuche.");
        }
    }
}
