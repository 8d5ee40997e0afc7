/*
 * Builds a table of rebindable rows from the "Player" map of its own AvatarActions instance, lets
 * a UI rebind, clear or reset each row's slots, and saves the full override set to ClientSettings
 * as JSON after every change. Rows come first from ControlBindingCatalog in its order, then from
 * the map's remaining keyboard/mouse bindings, and each row maps up to k_MaxSlots slots to indices
 * in its action's bindings list. At most one interactive rebind runs at a time; when it completes,
 * the new path is taken from every conflicting binding in other rows before saving, and the
 * callback gets the evicted labels. Row and slot arguments are not range-checked here; they index
 * m_Rows and BindingIndices directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    // Belegt die Standardaktionen um, persistiert die Belegung als JSON in den ClientSettings.
    // Eine Aktion (Zeile) kennt bis zu zwei Belegungen.
    public sealed class InputBindingEditor : IDisposable
    {
        /// <summary>
        /// Upper bound on slots per row: AddRow stops at this count, and any further matching
        /// bindings stay uncovered, so the fallback pass in BuildRows can give them rows of their
        /// own.
        /// </summary>
        public const int k_MaxSlots = 2;

        private const string k_PlayerMap = "Player";
        private const string k_CancelPath = "<Keyboard>/escape";
        private const string k_AnyKeyPath = "<Keyboard>/anyKey";
        private const string k_PointerPosition = "<Pointer>/position";
        private const string k_PointerDelta = "<Pointer>/delta";
        /// <summary>
        /// Passed to OnMatchWaitForAnother, so after a first matching control the operation waits
        /// this long for a better candidate before it completes.
        /// </summary>
        private const float k_WaitForAnotherSeconds = 0.1f;
        private const string k_UnboundText = "---";
        private const string k_FixedText = "MOUSE";

        // Eine Zeile der Tabelle: ein Katalogeintrag mit der Aktion und den renderbaren Belegungen.
        private sealed class Row
        {
            public readonly ControlBindingEntry Entry;
            public readonly InputAction Action;
            /// <summary>
            /// Indices into Action.bindings in binding order; slot n is BindingIndices[n]. Empty
            /// for a fixed row.
            /// </summary>
            public readonly List<int> BindingIndices;
            public readonly bool IsFixed; // Mausbewegung als eine nicht umbelegbare Zeile

            public Row(ControlBindingEntry entry, InputAction action, List<int> bindingIndices, bool isFixed)
            {
                Entry = entry;
                Action = action;
                BindingIndices = bindingIndices;
                IsFixed = isFixed;
            }
        }

        private readonly ClientSettings m_Settings;
        private readonly AvatarActions m_Actions;
        private readonly InputActionMap m_Map;
        private readonly List<Row> m_Rows = new();
        /// <summary>
        /// The running interactive rebind, or null; IsRebinding reads it, and FinishRebind and
        /// Dispose release it.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation m_Operation;

        public InputBindingEditor(ClientSettings settings)
        {
            m_Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            m_Actions = new AvatarActions(); // bringt die Default-Belegungen mit
            // throwIfNotFound makes a missing map fail here in the constructor instead of
            // surfacing later as null references.
            m_Map = m_Actions.asset.FindActionMap(k_PlayerMap, throwIfNotFound: true);
            Reload(); // zuerst die Overrides auf die frische Belegung anwenden, auf ihnen baut die Gruppierung auf
            BuildRows();
        }

        public int RowCount => m_Rows.Count;
        public bool IsRebinding => m_Operation != null;

        public BindingRowInfo GetRow(int rowIndex)
        {
            Row row = m_Rows[rowIndex];
            // The slot count is taken from BindingIndices.Count, so a fixed row reports zero
            // slots.
            return new BindingRowInfo(row.Entry.Label, row.Entry.Group, row.BindingIndices.Count, row.IsFixed);
        }

        // Anzeigetext einer Belegung; "---" bei einer unbelegten Belegung oder ohne Anzeigetext.
        public string GetSlotText(int rowIndex, int slot)
        {
            Row row = m_Rows[rowIndex];
            if (row.IsFixed)
                return k_FixedText;
            // slot must be below the row's slot count; fixed rows return before this index is used
            // because they have no indices.
            int bindingIndex = row.BindingIndices[slot];
            // effectivePath includes overrides; Clear and eviction store an empty override path,
            // so those bindings show as unbound here.
            if (string.IsNullOrEmpty(row.Action.bindings[bindingIndex].effectivePath))
                return k_UnboundText;
            string display = row.Action.GetBindingDisplayString(bindingIndex, InputBinding.DisplayStringOptions.DontIncludeInteractions);
            return string.IsNullOrEmpty(display) ? k_UnboundText : display.ToUpperInvariant();
        }

        // Overrides aus den ClientSettings laden, sonst gilt die Default-Belegung
        public void Reload()
        {
            // Removing first means an empty or unreadable setting leaves pure defaults, and
            // reloading never stacks on earlier overrides.
            m_Actions.asset.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(m_Settings.BindingOverrides))
                return;
            try
            {
                m_Actions.asset.LoadBindingOverridesFromJson(m_Settings.BindingOverrides);
            }
            catch (Exception exc) when (exc is ArgumentException or InvalidOperationException)
            {
                // Overrides partly applied before the failure are removed, so the defaults apply
                // in full; the stored setting string itself is left unchanged, and other exception
                // types propagate.
                UnityEngine.Debug.LogWarning($"[InputBindingEditor] Tastenbelegung unlesbar, Standardbelegung gilt: {exc.Message}");
                m_Actions.asset.RemoveAllBindingOverrides();
            }
        }

        public void StartRebind(int rowIndex, int slot, Action<RebindResult> onFinished)
        {
            Row row = m_Rows[rowIndex];
            if (row.IsFixed)
                throw new InvalidOperationException($"Zeile '{row.Entry.Label}' ist nicht umbelegbar.");

            // Ends any running operation first so m_Operation never holds more than one.
            CancelRebind();
            int bindingIndex = row.BindingIndices[slot];
            // Pointer position, pointer delta and the anyKey control are excluded so mouse
            // movement or the any-key control cannot become the new binding; OnComplete captures
            // the row and binding index for the conflict pass.
            m_Operation = row.Action.PerformInteractiveRebinding(bindingIndex)
                .WithControlsExcluding(k_PointerPosition)
                .WithControlsExcluding(k_PointerDelta)
                .WithControlsExcluding(k_AnyKeyPath)
                .WithCancelingThrough(k_CancelPath) // Escape bricht ab, belegt nichts
                .OnMatchWaitForAnother(k_WaitForAnotherSeconds)
                .OnCancel(_ => FinishRebind(row: null, onFinished))
                .OnComplete(_ => FinishRebind(row, onFinished, bindingIndex));
            m_Operation.Start();
        }

        /// <summary>
        /// Does nothing when no rebind is running.
        /// </summary>
        public void CancelRebind() => m_Operation?.Cancel();

        // Belegung einer Zeile leeren.
        public void Clear(int rowIndex, int slot)
        {
            Row row = m_Rows[rowIndex];
            if (row.IsFixed)
                return;
            // An empty override path unbinds the slot but keeps it in the table; the change is
            // saved right away.
            row.Action.ApplyBindingOverride(row.BindingIndices[slot], string.Empty);
            Persist();
        }

        public void ResetToDefaults()
        {
            // A running rebind is cancelled first so it cannot complete after the reset and write
            // a new override.
            CancelRebind();
            m_Actions.asset.RemoveAllBindingOverrides(); // ohne Overrides gilt die Default-Belegung
            Persist();
        }

        public void Dispose()
        {
            // The operation is released before the action asset it works on.
            m_Operation?.Dispose();
            m_Operation = null;
            m_Actions.Dispose();
        }

        /// <summary>
        /// Shared end path for both callbacks; a null row means cancelled and bindingIndex is
        /// ignored. m_Operation is cleared before onFinished runs, so the callback can start the
        /// next rebind without it being disposed.
        /// </summary>
        private void FinishRebind(Row row, Action<RebindResult> onFinished, int bindingIndex = -1)
        {
            m_Operation?.Dispose();
            m_Operation = null;
            if (row == null)
            {
                onFinished?.Invoke(new RebindResult(false, Array.Empty<string>()));
                return;
            }

            // Eviction runs before Persist so the saved JSON already has the displaced bindings
            // cleared.
            List<string> evicted = TakeKeyFromOthers(row, bindingIndex);
            Persist(); // Overrides persistieren
            onFinished?.Invoke(new RebindResult(true, evicted));
        }

        // Nimmt die neue Belegung allen anderen Zeilen weg und liefert deren Bezeichnungen.
        // Die Kollision entscheidet BindingPathRules.AreConflicting.
        private List<string> TakeKeyFromOthers(Row changedRow, int changedBindingIndex)
        {
            var evicted = new List<string>();
            if (IsModifierPart(changedRow.Action, changedBindingIndex))
                return evicted; // ein belegter Modifier überschreibt nichts
            // After completion the effective path is the newly chosen override.
            string path = changedRow.Action.bindings[changedBindingIndex].effectivePath;

            foreach (Row other in m_Rows)
            {
                if (other.IsFixed)
                    continue;
                foreach (int otherIndex in other.BindingIndices)
                {
                    // Only the changed binding itself is skipped; the row's other slot is still
                    // checked, so if AreConflicting reports the two paths as conflicting, putting
                    // the same key in both slots clears the first and lists the row's own label.
                    if (ReferenceEquals(other, changedRow) && otherIndex == changedBindingIndex)
                        continue;
                    if (IsModifierPart(other.Action, otherIndex))
                        continue; // ein Modifier-Teil ist keine eigene Belegung
                    if (!BindingPathRules.AreConflicting(path, other.Action.bindings[otherIndex].effectivePath))
                        continue;
                    // A label is added once per cleared binding, so a row that loses both slots
                    // appears twice.
                    other.Action.ApplyBindingOverride(otherIndex, string.Empty);
                    evicted.Add(other.Entry.Label);
                }
            }
            return evicted;
        }

        private void Persist()
        {
            // The whole override set is written each time and replaces the previous setting value.
            m_Settings.SetBindingOverrides(m_Actions.asset.SaveBindingOverridesAsJson());
        }

        // Baut die Tabelle: erst der Katalog in seiner festen Reihenfolge, dann die übrigen
        // belegbaren Bindungen der Map als Fallback.
        private void BuildRows()
        {
            // Pairs of (action, binding index) already placed in a row or absorbed as pointer
            // motion; this keeps any binding from showing up in two rows.
            var covered = new HashSet<(InputAction action, int bindingIndex)>();
            foreach (ControlBindingEntry entry in ControlBindingCatalog.Entries)
            {
                // Catalog entries whose action is not in the map are skipped without a row.
                InputAction action = m_Map.FindAction(entry.ActionName);
                if (action != null)
                    AddRow(entry, action, covered);
            }

            // Fallback pass: every rebindable binding not claimed by a catalog entry gets a row
            // named by CreateFallback.
            foreach (InputAction action in m_Map.actions)
            {
                // Actions that the catalog marks unused get no rows at all.
                if (ControlBindingCatalog.IsUnused(action.name))
                    continue;
                for (int index = 0; index < action.bindings.Count; index++)
                {
                    InputBinding binding = action.bindings[index];
                    if (covered.Contains((action, index)) || !IsRebindableBinding(binding))
                        continue;
                    // Composite parts use their part name; plain bindings use an empty part, which
                    // MatchesEntry pairs only with bindings outside a composite.
                    string part = binding.isPartOfComposite ? binding.name : string.Empty;
                    // The fallback entry can match further uncovered bindings of the same action
                    // and part, so AddRow may fill two slots here, and covered makes the loop skip
                    // the second one later.
                    AddRow(ControlBindingCatalog.CreateFallback(action.name, part), action, covered);
                }
            }
        }

        // Mausbewegung bekommt keinen Slot; hat eine Zeile nur sie, wird die Zeile nicht umbelegbar.
        private void AddRow(ControlBindingEntry entry, InputAction action, HashSet<(InputAction action, int bindingIndex)> covered)
        {
            var rebindable = new List<int>(k_MaxSlots);
            bool hasPointerMotion = false;
            for (int index = 0; index < action.bindings.Count; index++)
            {
                InputBinding binding = action.bindings[index];
                // The covered check lets catalog order decide: an earlier entry claims a binding
                // before a later one sees it.
                if (covered.Contains((action, index)) || !MatchesEntry(binding, entry))
                    continue;
                // Pointer motion is marked covered even when the row is already full, so it never
                // becomes a fallback row of its own.
                if (BindingPathRules.IsPointerMotion(binding.path))
                {
                    hasPointerMotion = true;
                    covered.Add((action, index));
                    continue;
                }
                // Bindings beyond k_MaxSlots are not marked covered, which leaves them for the
                // fallback pass.
                if (!IsRebindableBinding(binding) || rebindable.Count >= k_MaxSlots)
                    continue;
                rebindable.Add(index);
                covered.Add((action, index));
            }

            // A row with neither a rebindable binding nor pointer motion is not added.
            if (rebindable.Count > 0)
            {
                m_Rows.Add(new Row(entry, action, rebindable, isFixed: false));
                return;
            }
            // Fixed rows have an empty index list: GetSlotText shows "MOUSE", StartRebind throws
            // and Clear does nothing.
            if (hasPointerMotion)
                m_Rows.Add(new Row(entry, action, rebindable, isFixed: true));
        }

        // Leerer Part: nur Bindungen außerhalb eines Composite; sonst ein Composite-Teil mit diesem Namen.
        private static bool MatchesEntry(InputBinding binding, ControlBindingEntry entry)
        {
            // A composite head never matches; only its parts can.
            if (binding.isComposite)
                return false;
            if (string.IsNullOrEmpty(entry.Part))
                return !binding.isPartOfComposite;
            // Part names are compared case-insensitively.
            return binding.isPartOfComposite && string.Equals(binding.name, entry.Part, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRebindableBinding(InputBinding binding)
        {
            // Composite heads are excluded; the default path must count as keyboard or mouse for
            // BindingPathRules and must not be pointer motion.
            return !binding.isComposite
                && BindingPathRules.IsKeyboardOrMouse(binding.path)
                && !BindingPathRules.IsPointerMotion(binding.path);
        }

        // Ein Teil eines Modifier-Composite ist keine eigene Belegung.
        private static bool IsModifierPart(InputAction action, int bindingIndex)
        {
            // Parts follow their composite head in the bindings list, so the loop walks back to
            // the nearest head; e.g. with a head at 0 and parts at 1 and 2, index 2 reaches 0 and
            // returns IsModifierComposite for that head's path. Every part of a modifier composite
            // counts, not just the modifier key.
            if (!action.bindings[bindingIndex].isPartOfComposite)
                return false;
            for (int index = bindingIndex - 1; index >= 0; index--)
            {
                if (action.bindings[index].isComposite)
                    return BindingPathRules.IsModifierComposite(action.bindings[index].path);
            }
            // A part with no composite head before it is treated as an ordinary binding.
            return false;
        }
    }
}
