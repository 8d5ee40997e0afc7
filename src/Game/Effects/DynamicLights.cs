using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// Process-wide toggle for dynamic lights.
    /// </summary>
    public static class DynamicLights
    {
        /// <summary>
        /// Whether dynamic lights are enabled; reset to enabled on startup.
        /// </summary>
        public static bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Runs at every play start, so a value set in an earlier session does not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsEnabled = true;
        }
    }
}
