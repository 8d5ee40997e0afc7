/*
 * Keeps one shared instance per registered type in a static map that the whole process sees.
 * Register stores the service and Get reads it back. ClearAll lets each stored service drop its
 * caches, then empties the map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Synotia.JediArena.Runtime.ApplicationLifecycle
{
    public static class ServiceLocator
    {
        private static readonly Dictionary<Type, object> s_Services = new Dictionary<Type, object>();

        public static void Register<T>(T service) where T : class
        {
            // Keyed by T rather than the runtime type, so lookup needs the same T; registering
            // again replaces the earlier service.
            s_Services[typeof(T)] = service;
        }

        public static T Get<T>() where T : class
        {
            return s_Services.TryGetValue(typeof(T), out var service) ? service as T : null;
        }

        public static void ClearAll()
        {
            foreach (var service in s_Services.Values)
            {
                TryClearCache(service);
            }

            s_Services.Clear();
        }

        private static void TryClearCache(object service)
        {
            if (service == null)
            {
                return;
            }

            // Found by name through reflection, so services need no shared interface; services
            // without the method are skipped.
            var method = service.GetType().GetMethod("ClearCache", BindingFlags.Public | BindingFlags.Instance);
            if (method == null)
            {
                return;
            }

            method.Invoke(service, null);
        }
    }
}
