using System.Collections.Generic;
using Synotia.JediArena.Runtime.Core;
using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>Labels and helpers shared by the option tabs.</summary>
    internal static class OptionsLabels
    {
        /// <summary>
        /// These indices are the positions of "Off" and "On" in s_OnOff. The handlers compare a
        /// stepper index with k_OnIndex, so the array and these constants must keep the same order.
        /// </summary>
        public const int k_OffIndex = 0;
        public const int k_OnIndex = 1;

        static readonly string[] s_OnOff = { "Off", "On" };

        const string k_PercentFormat = "{0} %";

        /// <summary>The shared "Off / On" stepper choices.</summary>
        public static IReadOnlyList<string> OnOff => s_OnOff;

        /// <summary>Maps a flag to its "Off / On" choice index.</summary>
        public static int ToIndex(bool isOn)
            => isOn ? k_OnIndex : k_OffIndex;

        /// <summary>Formats a percentage value for the on-screen label.</summary>
        public static string FormatPercent(int percent)
            => string.Format(k_PercentFormat, percent);
    }
}
