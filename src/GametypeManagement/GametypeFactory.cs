using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Factory: Erzeugt den passenden <see cref="IGametype"/>-Handler zu einer
    /// Gametype-ID (etwa "ffa" oder "tffa").
    /// </summary>
    public static class GametypeFactory
    {
        /// <summary>
        /// Uses the default case-sensitive comparer, so "FFA" is unknown. Each lambda returns a
        /// fresh handler on every Create call.
        /// </summary>
        private static readonly Dictionary<string, Func<IGametype>> s_Registry = new Dictionary<string, Func<IGametype>>
        {
            { FreeForAllGametype.k_GametypeId, () => new FreeForAllGametype() },
            { DuelGametype.k_GametypeId, () => new DuelGametype() },
            { TeamFreeForAllGametype.k_GametypeId, () => new TeamFreeForAllGametype() },
            { HolocronGametype.k_GametypeId, () => new HolocronGametype() },
            { JediMasterGametype.k_GametypeId, () => new JediMasterGametype() },
            { CaptureTheFlagGametype.k_GametypeId, () => new CaptureTheFlagGametype() },
            { CaptureTheYsalamiriGametype.k_GametypeId, () => new CaptureTheYsalamiriGametype() },
        };

        /// <summary>
        /// True, wenn eine Gametype-ID einen bekannten Handler hat (nicht leer und in der Registry).
        /// <see cref="Create"/> faellt bei unbekannten IDs auf Free For All zurueck.
        /// </summary>
        public static bool IsKnown(string gametypeId)
        {
            // False for unknown ids even though Create would still return a Free For All handler
            // for them.
            return !string.IsNullOrEmpty(gametypeId) && s_Registry.ContainsKey(gametypeId);
        }

        public static IGametype Create(string gametypeId)
        {
            // Null or empty yields null rather than the fallback, so callers must handle a null
            // result.
            if (string.IsNullOrEmpty(gametypeId))
            {
                Debug.LogError("[GametypeFactory] Gametype-ID ist null oder leer.");
                return null;
            }

            if (s_Registry.TryGetValue(gametypeId, out Func<IGametype> factory))
            {
                return factory();
            }

            Debug.LogWarning($"[GametypeFactory] Unbekannter Gametype: '{gametypeId}'. Fallback auf Free For All.");
            // Unknown ids are logged as a warning and mapped to Free For All.
            return new FreeForAllGametype();
        }
    }
}
