/*
 * Builds the fixed, ordered list of rebindable actions that the controls menu shows, grouped by
 * ControlGroup. A single action may appear in several rows that differ only in Part. Callers can
 * read the list through Entries, check whether an action is listed with ContainsAction, or check
 * whether it is on a separate ignore list with IsUnused. For an action that is not listed,
 * CreateFallback builds a row in the Misc group whose label is derived from the action name.
 * GetGroupTitle supplies the upper-case section headings.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// One row of the controls menu. <see cref="Part"/> distincts the bindings that belong to the
    /// same action, like <c>ToggleConsole:modifier</c> and <c>ToggleConsole:binding</c>.
    /// </summary>
    public readonly struct ControlBindingEntry
    {
        public readonly string ActionName;
        /// <summary>
        /// Never null after construction: the constructor turns a null part into an empty string,
        /// so callers can compare Part without a null check.
        /// </summary>
        public readonly string Part;
        public readonly ControlGroup Group;
        public readonly string Label;

        public ControlBindingEntry(string actionName, string part, ControlGroup group, string label)
        {
            ActionName = actionName;
            // A null part is treated the same as the empty string that single-binding rows use.
            Part = part ?? string.Empty;
            Group = group;
            Label = label;
        }
    }

    public static class ControlBindingCatalog
    {
        /// <summary>
        /// Entries hands this array out in this order, with rows of the same group kept together.
        /// ToggleConsole is the one action with two rows, told apart by the parts "modifier" and
        /// "binding".
        /// </summary>
        private static readonly ControlBindingEntry[] s_Entries =
        {
            new ControlBindingEntry("Move", "up", ControlGroup.Movement, "Walk forward"),
            new ControlBindingEntry("Move", "down", ControlGroup.Movement, "Backpedal"),
            new ControlBindingEntry("Move", "left", ControlGroup.Movement, "Step left"),
            new ControlBindingEntry("Move", "right", ControlGroup.Movement, "Step right"),
            new ControlBindingEntry("Jump", "", ControlGroup.Movement, "Jump"),
            new ControlBindingEntry("Crouch", "", ControlGroup.Movement, "Crouch"),
            new ControlBindingEntry("Walk", "", ControlGroup.Movement, "Run / walk"),
            new ControlBindingEntry("Use", "", ControlGroup.Movement, "Use (switches, panels)"),

            new ControlBindingEntry("Look", "", ControlGroup.Look, "Look"),
            new ControlBindingEntry("SwitchShoulder", "", ControlGroup.Look, "Switch shoulder"),
            new ControlBindingEntry("SwitchCamera", "", ControlGroup.Look, "First / third person"),

            new ControlBindingEntry("Attack", "", ControlGroup.Attack, "Attack"),
            new ControlBindingEntry("SecondAttack", "", ControlGroup.Attack, "Alt attack"),
            new ControlBindingEntry("NextWeapon", "", ControlGroup.Attack, "Next weapon"),
            new ControlBindingEntry("PreviousWeapon", "", ControlGroup.Attack, "Previous weapon"),
            new ControlBindingEntry("Weapon1", "", ControlGroup.Attack, "Lightsaber / stun baton"),
            new ControlBindingEntry("Weapon2", "", ControlGroup.Attack, "Bryar pistol"),
            new ControlBindingEntry("Weapon3", "", ControlGroup.Attack, "E-11 blaster"),
            new ControlBindingEntry("Weapon4", "", ControlGroup.Attack, "Disruptor"),
            new ControlBindingEntry("Weapon5", "", ControlGroup.Attack, "Bowcaster"),
            new ControlBindingEntry("Weapon6", "", ControlGroup.Attack, "Heavy repeater"),
            new ControlBindingEntry("Weapon7", "", ControlGroup.Attack, "DEMP 2"),
            new ControlBindingEntry("Weapon8", "", ControlGroup.Attack, "Golan Arms FC-1"),
            new ControlBindingEntry("Weapon9", "", ControlGroup.Attack, "Merr-Sonn rocket launcher"),
            new ControlBindingEntry("Weapon10", "", ControlGroup.Attack, "Explosives (detonator, mine, det pack)"),

            new ControlBindingEntry("SaberStance", "", ControlGroup.Saber, "Lightsaber style"),
            new ControlBindingEntry("ToggleSaber", "", ControlGroup.Saber, "Lightsaber on / off"),
            new ControlBindingEntry("EngageDuel", "", ControlGroup.Saber, "Challenge to duel"),
            new ControlBindingEntry("Taunt", "", ControlGroup.Saber, "Taunt"),

            new ControlBindingEntry("UseHoldable", "", ControlGroup.Items, "Use item"),
            new ControlBindingEntry("InventoryNext", "", ControlGroup.Items, "Next item"),
            new ControlBindingEntry("InventoryPrevious", "", ControlGroup.Items, "Previous item"),
            new ControlBindingEntry("UseBacta", "", ControlGroup.Items, "Use bacta"),
            new ControlBindingEntry("UseSentry", "", ControlGroup.Items, "Place sentry gun"),
            new ControlBindingEntry("UseSeeker", "", ControlGroup.Items, "Launch seeker drone"),
            new ControlBindingEntry("UseShield", "", ControlGroup.Items, "Place force field"),

            new ControlBindingEntry("UseForce", "", ControlGroup.ForcePowers, "Use force power"),
            new ControlBindingEntry("ForceNext", "", ControlGroup.ForcePowers, "Next force power"),
            new ControlBindingEntry("ForcePrevious", "", ControlGroup.ForcePowers, "Previous force power"),
            new ControlBindingEntry("ForcePush", "", ControlGroup.ForcePowers, "Push"),
            new ControlBindingEntry("ForcePull", "", ControlGroup.ForcePowers, "Pull"),
            new ControlBindingEntry("ForceSpeed", "", ControlGroup.ForcePowers, "Speed"),
            new ControlBindingEntry("ForceSeeing", "", ControlGroup.ForcePowers, "Sight"),
            new ControlBindingEntry("ForceHeal", "", ControlGroup.ForcePowers, "Heal"),
            new ControlBindingEntry("ForceMindTrick", "", ControlGroup.ForcePowers, "Mind trick"),
            new ControlBindingEntry("ForceProtect", "", ControlGroup.ForcePowers, "Protect"),
            new ControlBindingEntry("ForceAbsorb", "", ControlGroup.ForcePowers, "Absorb"),
            new ControlBindingEntry("ForceTeamHeal", "", ControlGroup.ForcePowers, "Team heal"),
            new ControlBindingEntry("ForceGrip", "", ControlGroup.ForcePowers, "Grip"),
            new ControlBindingEntry("ForceLightning", "", ControlGroup.ForcePowers, "Lightning"),
            new ControlBindingEntry("ForceDrain", "", ControlGroup.ForcePowers, "Drain"),
            new ControlBindingEntry("ForceRage", "", ControlGroup.ForcePowers, "Dark rage"),
            new ControlBindingEntry("ForceTeamEnergize", "", ControlGroup.ForcePowers, "Team energize"),

            new ControlBindingEntry("TogglePauseMenu", "", ControlGroup.Misc, "Menu"),
            new ControlBindingEntry("ShowScoreboard", "", ControlGroup.Misc, "Scoreboard"),
            new ControlBindingEntry("ToggleChat", "", ControlGroup.Misc, "Chat"),
            new ControlBindingEntry("ToggleConsole", "modifier", ControlGroup.Misc, "Console (modifier)"),
            new ControlBindingEntry("ToggleConsole", "binding", ControlGroup.Misc, "Console (key)"),
        };

        /// <summary>
        /// IsUnused checks names against this list. None of these names appear in s_Entries.
        /// </summary>
        private static readonly string[] s_UnusedActions =
        {
            "Aim",
            "Rotate",
            "Zoom",
            "ToggleCamera",
            "ToggleSwitchTeamMenu",
            "ToggleNetworkStats",
        };

        /// <summary>
        /// Returns the backing array itself through the read-only interface, so no copy is made on
        /// each access.
        /// </summary>
        public static IReadOnlyList<ControlBindingEntry> Entries
        {
            get { return s_Entries; }
        }

        public static bool IsUnused(string actionName)
        {
            // Array.IndexOf on a string array uses default string equality, which is ordinal and
            // case-sensitive. A null name matches nothing and returns false.
            return Array.IndexOf(s_UnusedActions, actionName) >= 0;
        }

        /// <summary>
        /// Does a linear, ordinal, case-sensitive scan over the action names and ignores Part.
        /// "ToggleConsole" matches on its first row, and a null name returns false.
        /// </summary>
        public static bool ContainsAction(string actionName)
        {
            ControlBindingEntry[] entries = s_Entries;
            for (int i = 0; i < entries.Length; i++)
            {
                if (string.Equals(entries[i].ActionName, actionName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Example: ("SwitchShoulder", "alt") gives the label "Switch Shoulder (alt)" in group
        /// Misc. A null or empty part adds no suffix, and the constructor then stores the part as
        /// an empty string.
        /// </summary>
        public static ControlBindingEntry CreateFallback(string actionName, string part)
        {
            string label = SplitWords(actionName);
            if (!string.IsNullOrEmpty(part))
            {
                label = label + " (" + part + ")";
            }

            return new ControlBindingEntry(actionName, part, ControlGroup.Misc, label);
        }

        /// <summary>
        /// Turns each ControlGroup into its section heading. Values outside the seven handled
        /// groups throw ArgumentOutOfRangeException instead of producing a blank heading.
        /// </summary>
        public static string GetGroupTitle(ControlGroup group)
        {
            switch (group)
            {
                case ControlGroup.Movement:
                    return "MOVEMENT";
                case ControlGroup.Look:
                    return "LOOK";
                case ControlGroup.Attack:
                    return "ATTACK";
                case ControlGroup.Saber:
                    return "LIGHTSABER";
                case ControlGroup.Items:
                    return "ITEMS";
                case ControlGroup.ForcePowers:
                    return "FORCE POWERS";
                case ControlGroup.Misc:
                    return "OTHER";
                default:
                    throw new ArgumentOutOfRangeException(nameof(group), group, "Unbekannter Abschnitt.");
            }
        }

        /// <summary>
        /// Splits a PascalCase name into words for fallback labels. A null or empty name gives an
        /// empty string.
        /// </summary>
        private static string SplitWords(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // The extra capacity of 4 only sizes the builder's starting buffer. Names that need
            // more inserted spaces just make the builder grow.
            var builder = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                // A space is inserted only where an upper-case letter follows a non-upper-case
                // character. "ForceTeamHeal" becomes "Force Team Heal", a run of capitals such as
                // "ABCDef" stays as one word, and digits never cause a break, so "Weapon10" stays
                // unchanged.
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                {
                    builder.Append(' ');
                }

                builder.Append(name[i]);
            }

            return builder.ToString();
        }
    }
}
