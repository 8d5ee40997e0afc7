// Stand-in for the Unity engine: the UI Toolkit controls the game uses (Label, Button, TextField and the value fields).
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Holds the values of the UI Toolkit controls the game uses and raises their callbacks: a
    /// field's value setter sends a ChangeEvent through SendEvent, a Button runs clicked on a left
    /// ClickEvent while enabled, a ListView raises selectionChanged when selectedIndex changes, and
    /// a slider clamps values into its range.
    /// </summary>
    public class TextElement : VisualElement
    {
        string m_Text = string.Empty;
        public virtual string text { get => m_Text; set => m_Text = value ?? string.Empty; }
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() { focusable = true; }
        public Button(Action clickEvent) : this() { clicked += clickEvent; }

        protected internal override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent click && click.button == 0 && enabledInHierarchy)
                clicked?.Invoke();
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement e)
            {
                e.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement e)
            {
                e.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;

        protected BaseField() { focusable = true; }

        public string label { get; set; }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (Equals(m_Value, value))
                    return;
                var previous = m_Value;
                SetValueWithoutNotify(value);
                using (var evt = ChangeEvent<TValueType>.GetPooled(previous, m_Value))
                {
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(string.Empty); }
        public TextField(string label) : this() { this.label = label; }

        public string text { get => value; set => this.value = value; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public int maxLength { get; set; } = -1;
        public bool isReadOnly { get; set; }
        public bool multiline { get; set; }

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= string.Empty;
            if (maxLength >= 0 && newValue.Length > maxLength)
                newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
        }
    }
}

namespace UnityEngine.UIElements
{
    public enum SelectionType { None, Single, Multiple }

    /// <summary>Rows are made with makeItem and bound with bindItem for each item of itemsSource.</summary>
    public class ListView : VisualElement
    {
        int m_SelectedIndex = -1;

        public System.Collections.IList itemsSource { get; set; }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public float fixedItemHeight { get; set; }
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public event Action<System.Collections.Generic.IEnumerable<object>> selectionChanged;
        public event Action<System.Collections.Generic.IEnumerable<object>> itemsChosen;

        public int selectedIndex
        {
            get => m_SelectedIndex;
            set
            {
                if (m_SelectedIndex == value)
                    return;
                m_SelectedIndex = value;
                selectionChanged?.Invoke(selectedItem == null ? new object[0] : new[] { selectedItem });
            }
        }

        public object selectedItem => itemsSource != null && m_SelectedIndex >= 0 && m_SelectedIndex < itemsSource.Count ? itemsSource[m_SelectedIndex] : null;

        public void ClearSelection() => selectedIndex = -1;

        /// <summary>
        /// Unlike Unity's ListView, which makes only enough rows for the visible area and rebinds
        /// them as it scrolls, this stub clears the list and makes and binds one row per item on
        /// every call, so bindItem sees each index from 0 to Count - 1 in order.
        /// </summary>
        public void RefreshItems()
        {
            Clear();
            if (itemsSource == null || makeItem == null)
                return;
            for (int i = 0; i < itemsSource.Count; i++)
            {
                var row = makeItem();
                bindItem?.Invoke(row, i);
                Add(row);
            }
        }
    }
}

namespace UnityEngine.UIElements
{
    /// <summary>A value field kept between lowValue and highValue; a value from code or UXML is clamped into that range.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType m_LowValue;
        TValueType m_HighValue;

        protected BaseSlider(TValueType lowValue, TValueType highValue)
        {
            m_LowValue = lowValue;
            m_HighValue = highValue;
        }

        public TValueType lowValue { get => m_LowValue; set { m_LowValue = value; SetValueWithoutNotify(this.value); } }
        public TValueType highValue { get => m_HighValue; set { m_HighValue = value; SetValueWithoutNotify(this.value); } }

        public override TValueType value { get => base.value; set => base.value = Clamp(value); }

        public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Clamp(newValue));

        TValueType Clamp(TValueType v)
        {
            bool inverted = m_LowValue.CompareTo(m_HighValue) > 0;
            TValueType min = inverted ? m_HighValue : m_LowValue, max = inverted ? m_LowValue : m_HighValue;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : base(0f, 10f) { }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : base(0, 10) { }
    }

    /// <summary>Children added to a ScrollView go into its content container.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content = new VisualElement { name = "unity-content-container" };

        /// <summary>
        /// Unity's ScrollView also builds a viewport and horizontal and vertical scrollers around
        /// the content; this stub builds only the content container, so hierarchy holds just that
        /// one child and nothing scrolls.
        /// </summary>
        public ScrollView() { hierarchy.Add(m_Content); }

        public override VisualElement contentContainer => m_Content;
    }
}
