// Stand-in for the Unity engine: UIDocument, its panel with focus, and PanelSettings.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Gives each top-level enabled UIDocument its own Panel tree and nests the roots of child
    /// documents under their parent document's root. Focus moves between elements with FocusOut and
    /// FocusIn events. The trees of the shown documents are laid out once per frame after
    /// LateUpdate, and the Engine's Resetting hook clears the shown documents and the focus.
    /// </summary>
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    /// <summary>One tree per top-level UIDocument (nested documents join their parent's tree); all share one focus, as documents on one panel settings do.</summary>
    sealed class Panel : IPanel
    {
        static readonly FocusController s_Focus = new FocusController();

        public VisualElement visualTree { get; } = new VisualElement { name = "panel-root" };
        public FocusController focusController => s_Focus;

        static Panel()
        {
            Engine.PostLateUpdate += LayOutAll;
            Engine.Resetting += () => s_Focus.SetFocus(null);
        }

        /// <summary>The layout pass after LateUpdate, for the panels of the shown documents.</summary>
        static void LayOutAll()
        {
            foreach (var doc in UIDocument.Shown().ToArray())
                if (doc.rootVisualElement.panel is Panel p)
                    p.visualTree.LayOut();
        }
    }

    public sealed class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void SetFocus(VisualElement element)
        {
            if (focusedElement == element)
                return;
            var old = focusedElement as VisualElement;
            focusedElement = element;
            if (old != null)
                old.SendEvent(FocusOutEvent.GetPooled());
            if (element != null)
                element.SendEvent(FocusInEvent.GetPooled());
        }
    }

    public class PanelSettings : ScriptableObject
    {
        public StyleSheet themeStyleSheet;
        public float scale { get; set; } = 1f;
    }

    [DisallowMultipleComponent]
    public class UIDocument : MonoBehaviour
    {
        internal static readonly List<UIDocument> s_Active = new List<UIDocument>();
        [SerializeField] VisualTreeAsset sourceAsset;
        [SerializeField] PanelSettings m_PanelSettings;
        [SerializeField] float m_SortingOrder;
        Panel m_Panel;
        VisualElement m_Root;

        static UIDocument()
        {
            Engine.Resetting += s_Active.Clear;
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set
            {
                sourceAsset = value;
                if (isActiveAndEnabled)
                    Rebuild();
            }
        }

        public PanelSettings panelSettings { get => m_PanelSettings; set => m_PanelSettings = value; }
        public float sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public VisualElement rootVisualElement => m_Root;

        public UIDocument parentUI
        {
            get
            {
                var p = transform.parent;
                return p != null ? p.GetComponentInParent<UIDocument>(true) : null;
            }
        }

        void OnEnable() => Rebuild();

        void OnDisable()
        {
            s_Active.Remove(this);
            if (m_Root != null)
            {
                m_Root.RemoveFromHierarchy();
                m_Root = null;
            }
        }

        void Rebuild()
        {
            m_Root?.RemoveFromHierarchy();
            m_Root = new TemplateContainer { name = gameObject.name + "-container" };
            sourceAsset?.CloneTree(m_Root);
            var parentDoc = parentUI;
            if (parentDoc != null && parentDoc.m_Root != null)
                parentDoc.m_Root.Add(m_Root);
            else
            {
                m_Panel ??= new Panel();
                m_Panel.visualTree.Add(m_Root);
                m_Panel.visualTree.SetPanel(m_Panel);
                if (!s_Active.Contains(this))
                    s_Active.Add(this);
            }
            // Documents of child objects that were enabled first join this tree now.
            foreach (var child in GetComponentsInChildren<UIDocument>())
                if (child != this && child.parentUI == this && child.m_Root != null && child.m_Root.parent != m_Root)
                    m_Root.Add(child.m_Root);
        }

        /// <summary>The top-level documents that are shown, lowest sorting order first.</summary>
        internal static IEnumerable<UIDocument> Shown() => s_Active.Where(d => d != null && d.isActiveAndEnabled && d.m_Root != null).OrderBy(d => d.m_SortingOrder);
    }
}
