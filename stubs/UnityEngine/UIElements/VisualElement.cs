// Stand-in for the Unity engine: UI Toolkit's VisualElement tree, classes, inline style, enabled state, focus and callbacks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PickingMode { Position, Ignore }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly HashSet<string> m_Classes = new HashSet<string>();
        readonly List<string> m_ClassOrder = new List<string>();
        readonly List<(Type type, Delegate callback, TrickleDown phase)> m_Callbacks = new List<(Type, Delegate, TrickleDown)>();
        internal readonly List<StyleSheet> m_StyleSheets = new List<StyleSheet>();
        internal VisualElement m_Parent;
        internal IPanel m_Panel;
        bool m_EnabledSelf = true;
        Scheduler m_Scheduler;
        Rect m_Layout = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public Hierarchy hierarchy => new Hierarchy(this);
        public VisualElement parent => m_Parent;
        public IPanel panel => m_Panel;
        public IVisualElementScheduler schedule => m_Scheduler ??= new Scheduler(this);
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer.m_Children.Count;
        public VisualElement this[int index] => contentContainer.m_Children[index];
        public bool visible { get => style.visibility.value != Visibility.Hidden; set => style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
        /// <summary>NaN until the panel's first layout pass reaches the element, then a fixed nominal size.</summary>
        public Rect layout => m_Layout;
        /// <summary>
        /// contentRect, localBound and worldBound all return the layout rectangle unchanged,
        /// whereas in Unity the content box leaves out padding and borders and worldBound is in
        /// panel coordinates.
        /// </summary>
        public Rect contentRect => layout;
        public Rect localBound => layout;
        public Rect worldBound => layout;
        public ITransform transform { get; } = new ElementTransform();

        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy => m_EnabledSelf && (m_Parent == null || m_Parent.enabledInHierarchy);
        public void SetEnabled(bool value) => m_EnabledSelf = value;

        public IEnumerable<VisualElement> Children() => contentContainer.m_Children.ToArray();
        internal IReadOnlyList<VisualElement> HierarchyChildren => m_Children;
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer.m_Children.IndexOf(element);

        public void Add(VisualElement child) => contentContainer.HierarchyAdd(child);
        public void Insert(int index, VisualElement child) => contentContainer.HierarchyInsert(index, child);
        public void Remove(VisualElement child) => contentContainer.HierarchyRemove(child);
        public void RemoveAt(int index) => contentContainer.HierarchyRemove(contentContainer.m_Children[index]);

        public void Clear()
        {
            foreach (var c in contentContainer.m_Children.ToArray())
                contentContainer.HierarchyRemove(c);
        }

        public void RemoveFromHierarchy() => m_Parent?.HierarchyRemove(this);

        public void BringToFront()
        {
            if (m_Parent == null)
                return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }

        internal void HierarchyAdd(VisualElement child) => HierarchyInsert(m_Children.Count, child);

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child.m_Parent == this)
                m_Children.Remove(child);
            else
                child.RemoveFromHierarchy();
            m_Children.Insert(Math.Min(index, m_Children.Count), child);
            child.m_Parent = this;
            child.SetPanel(m_Panel);
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (!m_Children.Remove(child))
                return;
            child.m_Parent = null;
            child.SetPanel(null);
        }

        internal void SetPanel(IPanel p)
        {
            if (m_Panel == p)
                return;
            var old = m_Panel;
            if (old != null && ((Panel)old).focusController.focusedElement == this)
                ((Panel)old).focusController.SetFocus(null);
            m_Panel = p;
            foreach (var c in m_Children.ToArray())
                c.SetPanel(p);
            if (p != null)
                using (var e = AttachToPanelEvent.GetPooled())
                {
                    e.target = this;
                    EventDispatch.SendDirect(this, e);
                }
            else
                using (var e = DetachFromPanelEvent.GetPooled())
                {
                    e.target = this;
                    EventDispatch.SendDirect(this, e);
                }
        }

        /// <summary>Gives a layout to each displayed element of the tree that has none yet, with its GeometryChangedEvent.</summary>
        internal void LayOut()
        {
            if (ResolveDisplay() == DisplayStyle.None)
                return;
            // A GeometryChangedEvent comes only on this first pass, and the size then stays fixed,
            // whereas Unity sends one each time the layout changes.
            if (float.IsNaN(m_Layout.width))
            {
                var old = m_Layout;
                // Each displayed element gets this same rectangle at the origin, whatever its
                // style or parent, whereas Unity computes every rectangle from the flex layout.
                m_Layout = new Rect(0f, 0f, 1920f, 1080f);
                using (var e = GeometryChangedEvent.GetPooled())
                {
                    e.target = this;
                    e.oldRect = old;
                    e.newRect = m_Layout;
                    EventDispatch.SendDirect(this, e);
                }
            }
            foreach (var c in m_Children.ToArray())
                if (c.m_Parent == this)
                    c.LayOut();
        }

        public IEnumerable<string> GetClasses() => m_ClassOrder.ToArray();
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);

        public void AddToClassList(string cls)
        {
            if (!string.IsNullOrEmpty(cls) && m_Classes.Add(cls))
                m_ClassOrder.Add(cls);
        }

        public void RemoveFromClassList(string cls)
        {
            if (m_Classes.Remove(cls))
                m_ClassOrder.Remove(cls);
        }

        public void ClearClassList()
        {
            m_Classes.Clear();
            m_ClassOrder.Clear();
        }

        public void EnableInClassList(string cls, bool enable)
        {
            if (enable)
                AddToClassList(cls);
            else
                RemoveFromClassList(cls);
        }

        public void ToggleInClassList(string cls) => EnableInClassList(cls, !ClassListContains(cls));

        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            foreach (var c in m_Callbacks)
                if (c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown)
                    return;
            m_Callbacks.Add((typeof(TEventType), callback, useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            m_Callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown);
        }

        internal void Invoke(EventBase evt, TrickleDown phase)
        {
            foreach (var c in m_Callbacks.ToArray())
            {
                if (c.phase != phase || c.type != evt.GetType())
                    continue;
                if (!m_Callbacks.Contains(c))
                    continue;
                evt.currentTarget = this;
                c.callback.DynamicInvoke(evt);
                if (evt.isImmediatePropagationStopped)
                    return;
            }
        }

        /// <summary>The element's own handling of an event at its target, after the callbacks (a Button's click, a field's keys).</summary>
        protected internal virtual void ExecuteDefaultAction(EventBase evt) { }

        public void SendEvent(EventBase e) => EventDispatch.Dispatch(this, e);

        public override void Focus()
        {
            // Only focusable and a panel are checked, whereas Unity also requires the element to
            // be enabled in the hierarchy and displayed before it takes focus.
            if (focusable && m_Panel is Panel p)
                p.focusController.SetFocus(this);
        }

        public override void Blur()
        {
            if (m_Panel is Panel p && p.focusController.focusedElement == this)
                p.focusController.SetFocus(null);
        }

        public T Q<T>(string name = null, string className = null) where T : VisualElement => Query<T>(name, className).First();
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className);
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => Query<VisualElement>(name, className);

        internal IEnumerable<VisualElement> DescendantsAndSelf()
        {
            yield return this;
            foreach (var c in m_Children.ToArray())
                foreach (var d in c.DescendantsAndSelf())
                    yield return d;
        }

        /// <summary>display and visibility from the inline style, else from the style sheets on the element and its ancestors.</summary>
        internal bool IsShown()
        {
            for (var e = this; e != null; e = e.m_Parent)
            {
                if (e.ResolveDisplay() == DisplayStyle.None)
                    return false;
                if (e == this && e.ResolveVisibility() == Visibility.Hidden)
                    return false;
            }
            return true;
        }

        internal DisplayStyle ResolveDisplay()
        {
            var inline = (InlineStyle)style;
            if (inline.display.keyword == StyleKeyword.Undefined)
                return inline.display.value;
            return StyleSheet.Resolve(this, "display") == "none" ? DisplayStyle.None : DisplayStyle.Flex;
        }

        internal Visibility ResolveVisibility()
        {
            for (var e = this; e != null; e = e.m_Parent)
            {
                var inline = (InlineStyle)e.style;
                if (inline.visibility.keyword == StyleKeyword.Undefined)
                    return inline.visibility.value;
                string v = StyleSheet.Resolve(e, "visibility");
                if (v != null)
                    return v == "hidden" ? Visibility.Hidden : Visibility.Visible;
            }
            return Visibility.Visible;
        }

        public override string ToString() => $"{GetType().Name} {name}";

        public struct Hierarchy
        {
            readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }
            public void Add(VisualElement child) => m_Owner.HierarchyAdd(child);
            public void Remove(VisualElement child) => m_Owner.HierarchyRemove(child);
            public int childCount => m_Owner.m_Children.Count;
            public VisualElement this[int index] => m_Owner.m_Children[index];
        }

        [Serializable]
        public class UxmlSerializedData
        {
            public virtual object CreateInstance() => new VisualElement();
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        public int tabIndex { get; set; }
        public abstract void Focus();
        public abstract void Blur();
    }

    public abstract class CallbackEventHandler { }

    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
    }

    sealed class ElementTransform : ITransform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 scale { get; set; } = Vector3.one;
    }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement m_Element;
        internal VisualElementStyleSheetSet(VisualElement element) { m_Element = element; }
        public void Add(StyleSheet sheet)
        {
            if (sheet != null && !m_Element.m_StyleSheets.Contains(sheet))
                m_Element.m_StyleSheets.Add(sheet);
        }
        public int count => m_Element.m_StyleSheets.Count;
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement m_Root;
        readonly string m_Name;
        readonly string m_ClassName;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            m_Root = root;
            m_Name = name;
            m_ClassName = className;
        }

        IEnumerable<T> Matches()
        {
            string n = m_Name, cls = m_ClassName;
            return m_Root.DescendantsAndSelf().OfType<T>()
                .Where(e => (n == null || e.name == n) && (cls == null || e.ClassListContains(cls)));
        }

        public T First() => Matches().FirstOrDefault();
        public void ForEach(Action<T> action)
        {
            foreach (var e in Matches().ToArray())
                action(e);
        }
        public List<T> ToList() => Matches().ToList();
        public UQueryBuilder<T> Class(string className) => new UQueryBuilder<T>(m_Root, m_Name, className);
        public UQueryBuilder<T> Name(string name) => new UQueryBuilder<T>(m_Root, name, m_ClassName);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute
    {
        public UxmlElementAttribute() { }
        /// <summary>
        /// The name is dropped, so a UXML tag must use the class name, whereas in Unity this name
        /// becomes the element's tag.
        /// </summary>
        public UxmlElementAttribute(string name) { }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class UxmlAttributeAttribute : Attribute
    {
        public UxmlAttributeAttribute() { }
        /// <summary>
        /// The name is dropped, so a UXML attribute must be the hyphenated form of the property
        /// name, whereas in Unity this name becomes the attribute's name.
        /// </summary>
        public UxmlAttributeAttribute(string name) { }
    }
}
