/*
 * Caches prefab lookups. PrefabManager owns a single PrefabRegistry and passes load,
 * cache-clearing and statistics calls to it. PrefabDataFactory builds the records that describe
 * each loaded prefab.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace Synotia.JediArena.Runtime.PrefabManagement
{
    public static class PrefabDataFactory
    {
        /// <summary>
        /// Stamps the record with local time. Handle is left at its default value.
        /// </summary>
        public static PrefabData<T> Create<T>(string key, T prefab, PrefabSource source = PrefabSource.System) where T : Object =>
            new()
            {
                Id = key,
                Prefab = prefab,
                Source = source,
                LoadedAt = System.DateTime.Now
            };
    }

    public class PrefabManager
    {
        private readonly PrefabRegistry m_Registry;

        public PrefabManager() => m_Registry = new PrefabRegistry();

        public T LoadPrefab<T>(string key) where T : Object
        {
            var prefab = m_Registry.GetOrLoadPrefabData<T>(key);
            // If the registry returns no record, the result is null rather than an exception.
            return prefab == null ? null : prefab.Prefab;
        }

        /// <summary>
        /// Runs the synchronous load on the calling thread and wraps its result in an
        /// already-completed task, so awaiting it adds no asynchrony.
        /// </summary>
        public async Task<T> LoadPrefabAsync<T>(string key) where T : Object => await Task.FromResult(LoadPrefab<T>(key));

        public void ClearCache() => m_Registry?.ClearCache();

        public void LogStatistics() => m_Registry?.LogStatistics();
    }

    public class PrefabData<T> where T : Object
    {
        public string Id { get; set; }
        public T Prefab { get; set; }
        public PrefabSource Source { get; set; }
        public System.DateTime LoadedAt { get; set; }
        public AsyncOperationHandle Handle { get; set; }
    }
}
