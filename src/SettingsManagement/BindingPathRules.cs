/*
 * Classifies Input System binding path strings by their device layout prefix and control suffix,
 * and decides whether two effective paths collide. Every comparison ignores case, and null or
 * empty input makes each check return false.
 */
using System;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Regeln fuer die Eingabepfade der Tastenbelegung.
    /// </summary>
    public static class BindingPathRules
    {
        private const string k_KeyboardLayout = "<Keyboard>";
        private const string k_MouseLayout = "<Mouse>";
        private const string k_PointerLayout = "<Pointer>";
        private const string k_DeltaControl = "/delta";
        private const string k_PositionControl = "/position";
        private const string k_ModifierComposite = "Modifier";

        public static bool IsKeyboardOrMouse(string path)
        {
            return StartsWith(path, k_KeyboardLayout) || StartsWith(path, k_MouseLayout);
        }

        /// <summary>
        /// A path must have both a mouse or pointer prefix and a delta or position ending.
        /// "&lt;Mouse&gt;/delta" matches, while "&lt;Mouse&gt;/leftButton" and
        /// "&lt;Keyboard&gt;/delta" do not. A null path stops at the prefix test, so EndsWith is
        /// never reached.
        /// </summary>
        public static bool IsPointerMotion(string path)
        {
            return (StartsWith(path, k_MouseLayout) || StartsWith(path, k_PointerLayout)) &&
                   (path.EndsWith(k_DeltaControl, StringComparison.OrdinalIgnoreCase) ||
                    path.EndsWith(k_PositionControl, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This is a substring match, so any composite name that contains the word counts, such as
        /// "OneModifier" or "TwoModifiers".
        /// </summary>
        public static bool IsModifierComposite(string compositeName)
        {
            return !string.IsNullOrEmpty(compositeName) &&
                   compositeName.IndexOf(k_ModifierComposite, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An empty first path never conflicts, even with another empty path, so two unbound
        /// actions are not reported against each other.
        /// </summary>
        public static bool AreConflicting(string effectivePath, string otherEffectivePath)
        {
            return !string.IsNullOrEmpty(effectivePath) &&
                   string.Equals(effectivePath, otherEffectivePath, StringComparison.OrdinalIgnoreCase);
        }

        private static bool StartsWith(string path, string layout)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(layout, StringComparison.OrdinalIgnoreCase);
        }
    }
}
