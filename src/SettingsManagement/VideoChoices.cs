/*
 * Bundles the resolution list, quality names, display names and the current display index that the
 * Video tab builds its controls from into one read-only value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>The choice lists the Video tab's controls are built from.</summary>
    internal readonly struct VideoChoices
    {
        public readonly IReadOnlyList<Vector2Int> Resolutions;
        public readonly IReadOnlyList<string> QualityNames;
        public readonly IReadOnlyList<string> DisplayNames;
        /// <summary>
        /// An index into DisplayNames; the constructor does not check it against the list length.
        /// </summary>
        public readonly int CurrentDisplayIndex;

        public VideoChoices(IReadOnlyList<Vector2Int> resolutions, IReadOnlyList<string> qualityNames,
            IReadOnlyList<string> displayNames, int currentDisplayIndex)
        {
            Resolutions = resolutions;
            QualityNames = qualityNames;
            DisplayNames = displayNames;
            CurrentDisplayIndex = currentDisplayIndex;
        }
    }
}
