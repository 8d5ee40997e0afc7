/*
 * Builds the key-binding table inside a scroll view, one row per BindingRowInfo with two key
 * buttons each. Clicks on those buttons become rebind, clear and reset events sent through the
 * broadcast delegate. A row's position in the list given to Build is the row index used
 * throughout: it is stored in each editable button's SlotId, sent in events, and used by
 * SetSlotText and ShowWaiting to find the button again. Build must run before those calls have any
 * effect, and because Detach empties the table, a new Build is needed after it.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Synotia.JediArena.Runtime.Core;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Выводит вкладку «Управление»: таблицу действий, назначений и перебиндинга.
    /// </summary>
    internal sealed class OptionsControlsTab
    {
        /// <summary>
        /// Адрес назначения в таблице: строка и столбик.
        /// </summary>
        private sealed class SlotId
        {
            /// <summary>
            /// Attached as userData only to editable buttons; its presence is what the click
            /// handlers and Detach check to tell editable buttons apart.
            /// </summary>
            public readonly int RowIndex;
            public readonly int Slot;

            public SlotId(int rowIndex, int slot)
            {
                RowIndex = rowIndex;
                Slot = slot;
            }
        }

        private const string k_Owner = "OptionsControlsTab";

        private const string k_ScrollName = "bindings-scroll";
        private const string k_StatusName = "bindings-status";
        private const string k_ResetButtonName = "bindings-reset-button";

        private const string k_GroupTitleClass = "ja-group-title";
        private const string k_RowClass = "ja-binding-row";
        private const string k_RowLabelClass = "ja-binding-row__label";
        private const string k_KeyClass = "ja-binding-key";
        private const string k_KeyWaitingClass = "ja-binding-key--waiting";
        private const string k_KeyFixedClass = "ja-binding-key--fixed";
        private const string k_KeyEmptyClass = "ja-binding-key--empty";
        private const string k_StatusErrorClass = "ja-status--error";

        private const string k_WaitingText = "PRESS A KEY";
        private const int k_RightMouseButton = 1; // ПКМ на назначении стирает его.
        /// <summary>
        /// Every row gets exactly this many buttons, so FindButton can index a row's array after
        /// checking slot against this constant alone.
        /// </summary>
        private const int k_SlotCount = 2;

        [NotNull] private readonly Action<AppEvent> m_Broadcast;

        [CanBeNull] private readonly ScrollView m_Scroll;
        [CanBeNull] private readonly Label m_Status;
        [CanBeNull] private readonly Button m_Reset;

        // Для каждой строки — кнопки обоих столбиков (основное и запасное назначение).
        [NotNull] private readonly List<Button[]> m_KeyButtons = new List<Button[]>();

        /// <summary>
        /// Находит список действий и подписывается на нажатия.
        /// </summary>
        public OptionsControlsTab([NotNull] VisualElement page, [NotNull] Action<AppEvent> broadcast)
        {
            m_Broadcast = broadcast;

            m_Scroll = page.Require<ScrollView>(k_ScrollName, k_Owner);
            m_Status = page.Require<Label>(k_StatusName, k_Owner);
            m_Reset = page.Require<Button>(k_ResetButtonName, k_Owner);

            // Only these three are checked; row elements are created in code by Build rather than
            // looked up.
            IsValid = m_Scroll != null && m_Status != null && m_Reset != null;
            if (IsValid)
                m_Reset.RegisterCallback<ClickEvent>(OnClickReset);
        }

        /// <summary>
        /// Вкладка найдена; иначе управление и перебиндинг не работают.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Строит таблицу действий заново по списку строк.
        /// </summary>
        public void Build([NotNull] IReadOnlyList<BindingRowInfo> rows)
        {
            if (!IsValid)
                return;

            // The visual tree and m_KeyButtons are cleared together so list positions keep
            // matching the row index i passed to CreateRow.
            m_Scroll.Clear();
            m_KeyButtons.Clear();

            ControlGroup? shownGroup = null;
            for (int i = 0; i < rows.Count; i++)
            {
                BindingRowInfo row = rows[i];
                // A group title is added whenever a row's group differs from the previous row's,
                // so rows must arrive grouped: groups A, A, B, A produce three titles, with A
                // shown twice.
                if (shownGroup != row.Group)
                {
                    shownGroup = row.Group;
                    var title = new Label(ControlBindingCatalog.GetGroupTitle(row.Group));
                    title.AddToClassList(k_GroupTitleClass);
                    m_Scroll.Add(title);
                }

                m_Scroll.Add(CreateRow(i, row));
            }
        }

        /// <summary>
        /// Показывает назначение в столбике и снимает с него ожидание клавиши.
        /// </summary>
        public void SetSlotText(int rowIndex, int slot, [NotNull] string text)
        {
            // No IsValid check is needed here, because on an invalid tab Build never fills
            // m_KeyButtons and FindButton returns null. CreateRow sets no button text, so this
            // method or ShowWaiting supplies it.
            Button button = FindButton(rowIndex, slot);
            if (button != null)
            {
                button.text = text;
                button.RemoveFromClassList(k_KeyWaitingClass);
            }
        }

        /// <summary>
        /// Показывает, что столбик ждёт нажатия новой клавиши.
        /// </summary>
        public void ShowWaiting(int rowIndex, int slot)
        {
            Button button = FindButton(rowIndex, slot);
            if (button != null)
            {
                button.text = k_WaitingText;
                button.AddToClassList(k_KeyWaitingClass);
            }
        }

        /// <summary>
        /// Выводит сообщение под таблицей; isWarning выделяет его как предупреждение.
        /// </summary>
        public void ShowStatus([NotNull] string text, bool isWarning)
        {
            if (!IsValid)
                return;

            m_Status.text = text;
            // EnableInClassList adds or removes the class, so a later non-warning message drops
            // the error styling left by an earlier warning.
            m_Status.EnableInClassList(k_StatusErrorClass, isWarning);
        }

        /// <summary>
        /// Снимает подписки со всех элементов.
        /// </summary>
        public void Detach()
        {
            if (!IsValid)
                return;

            m_Reset.UnregisterCallback<ClickEvent>(OnClickReset);

            foreach (Button[] buttons in m_KeyButtons)
            {
                foreach (Button button in buttons)
                {
                    // Пустые столбики и закреплённые назначения не подписаны.
                    if (button is { userData: SlotId } == false)
                        continue;

                    button.UnregisterCallback<ClickEvent>(OnClickKey);
                    button.UnregisterCallback<PointerUpEvent>(OnPointerUpKey);
                }
            }

            // After this, FindButton returns null for every index until Build runs again.
            m_KeyButtons.Clear();
            m_Scroll.Clear();
        }

        private VisualElement CreateRow(int rowIndex, BindingRowInfo row)
        {
            var rowElement = new VisualElement();
            rowElement.AddToClassList(k_RowClass);

            var label = new Label(row.Label);
            label.AddToClassList(k_RowLabelClass);
            rowElement.Add(label);

            var buttons = new Button[k_SlotCount];
            for (int slot = 0; slot < k_SlotCount; slot++)
            {
                var button = new Button();
                button.AddToClassList(k_KeyClass);

                // Fixed rows fill only slot 0 whatever their SlotCount, and other rows fill the
                // slots below SlotCount. For example, an editable row with SlotCount 1 gets an
                // active slot 0 and an empty, disabled slot 1.
                bool filled = row.IsFixed ? slot == 0 : slot < row.SlotCount;
                if (!filled)
                {
                    button.AddToClassList(k_KeyEmptyClass); // Запасного столбика нет — пустая заглушка.
                    button.SetEnabled(false);
                }
                else if (row.IsFixed)
                {
                    button.AddToClassList(k_KeyFixedClass); // Закреплённые клавиши не меняются.
                    button.SetEnabled(false);
                }
                else
                {
                    // Only this branch sets userData and subscribes: a click starts a rebind, and
                    // a pointer release from the right button clears the binding.
                    button.userData = new SlotId(rowIndex, slot);
                    button.RegisterCallback<ClickEvent>(OnClickKey);
                    button.RegisterCallback<PointerUpEvent>(OnPointerUpKey);
                }

                buttons[slot] = button;
                rowElement.Add(button);
            }

            m_KeyButtons.Add(buttons);
            return rowElement;
        }

        [CanBeNull]
        private Button FindButton(int rowIndex, int slot)
        {
            // Out-of-range indices, such as ones from before a rebuild or after Detach, return
            // null instead of throwing.
            if (rowIndex < 0 || rowIndex >= m_KeyButtons.Count || slot < 0 || slot >= k_SlotCount)
                return null;

            return m_KeyButtons[rowIndex][slot];
        }

        private void OnClickKey(ClickEvent evt)
        {
            // currentTarget is the button that registered the callback, so the SlotId read here
            // belongs to that button.
            if (evt.currentTarget is VisualElement element && element.userData is SlotId id)
            {
                m_Broadcast(new StartRebindEvent
                {
                    rowIndex = id.RowIndex,
                    slot = id.Slot
                });
            }
        }

        private void OnPointerUpKey(PointerUpEvent evt)
        {
            // Releases from any other pointer button are ignored here.
            if (evt.button != k_RightMouseButton)
                return;

            if (evt.currentTarget is VisualElement element && element.userData is SlotId id)
            {
                m_Broadcast(new ClearBindingEvent
                {
                    rowIndex = id.RowIndex,
                    slot = id.Slot
                });
            }
        }

        private void OnClickReset(ClickEvent evt)
        {
            // The event carries no row or slot, and nothing in the table changes here until Build
            // or SetSlotText is called again.
            m_Broadcast(new ResetBindingsEvent());
        }
    }
}
