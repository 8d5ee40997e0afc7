/*
 * A UI Toolkit element that cycles through a list of text choices with previous and next buttons,
 * showing the current choice in a label between them. SetChoices replaces the list and sets the
 * starting index. Button clicks go through Step, which wraps around the ends and then raises
 * OnIndexChanged. Setting the index from code with SetIndexWithoutNotify never raises the event.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.Core
{
    [UxmlElement]
    public class ChoiceStepper : VisualElement
    {
        public const string k_UssClassName = "ja-stepper";
        public const string k_ButtonUssClassName = k_UssClassName + "__button";
        public const string k_ValueUssClassName = k_UssClassName + "__value";

        const string k_PreviousText = "<";
        const string k_NextText = ">";

        readonly Button m_Previous;
        readonly Button m_Next;
        readonly Label m_Value;
        readonly List<string> m_Choices = new List<string>();
        int m_Index;

        public event Action<int> OnIndexChanged;

        public int Index => m_Index;
        public int ChoiceCount => m_Choices.Count;

        public ChoiceStepper()
        {
            AddToClassList(k_UssClassName);

            m_Previous = new Button(StepBackward) { text = k_PreviousText };
            m_Previous.AddToClassList(k_ButtonUssClassName);

            m_Value = new Label();
            m_Value.AddToClassList(k_ValueUssClassName);

            m_Next = new Button(StepForward) { text = k_NextText };
            m_Next.AddToClassList(k_ButtonUssClassName);

            hierarchy.Add(m_Previous);
            hierarchy.Add(m_Value);
            hierarchy.Add(m_Next);
        }

        public void SetChoices(IReadOnlyList<string> choices, int index = 0)
        {
            m_Choices.Clear();
            if (choices != null)
                m_Choices.AddRange(choices);

            // Both buttons are disabled unless there are at least two choices, because with zero
            // or one choice stepping could not change anything.
            var hasChoice = m_Choices.Count > 1;
            m_Previous.SetEnabled(hasChoice);
            m_Next.SetEnabled(hasChoice);
            SetIndexWithoutNotify(index);
        }

        public void SetIndexWithoutNotify(int index)
        {
            // An empty list resets the index to 0 and blanks the label, so m_Choices is never
            // indexed when it has no entries.
            if (m_Choices.Count == 0)
            {
                m_Index = 0;
                m_Value.text = string.Empty;
                return;
            }

            // Indexes set from code are clamped, not wrapped: with three choices, 5 becomes 2 and
            // -1 becomes 0.
            m_Index = Math.Min(Math.Max(index, 0), m_Choices.Count - 1);
            m_Value.text = m_Choices[m_Index];
        }

        void StepBackward()
        {
            Step(-1);
        }

        void StepForward()
        {
            Step(1);
        }

        void Step(int direction)
        {
            // This guard matches the disabled buttons, so the event is never raised for a step
            // that cannot move.
            if (m_Choices.Count < 2)
                return;

            // Count is added before the modulo so stepping back from 0 stays non-negative: with
            // three choices, (0 - 1 + 3) % 3 = 2, which wraps to the last entry.
            SetIndexWithoutNotify((m_Index + direction + m_Choices.Count) % m_Choices.Count);
            OnIndexChanged?.Invoke(m_Index);
        }

        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            public override object CreateInstance()
            {
                return new ChoiceStepper();
            }
        }
    }
}
