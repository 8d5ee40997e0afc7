/*
 * Provides a small model–view–controller layer on Unity components and a type-keyed event bus. The
 * application root finds its Model, View and Controller among its own children on first access and
 * caches them. Each Element finds its application by searching upward from its own transform.
 * Controllers register typed handlers with the application's EventManager, and Broadcast from any
 * element reaches only listeners of the event's exact runtime type.
 */
using System;
using System.Collections.Generic;

namespace Synotia.JediArena.Runtime
{
    public class BaseApplication : Element
    {
        internal BaseApplication Instance { get; private set; }
        internal EventManager EventManager;
        /// <summary>
        /// Resolved lazily: the cached field is returned while it is non-null; otherwise the first
        /// matching component in this object's hierarchy, inactive ones included, is found and
        /// stored.
        /// </summary>
        internal Model Model => m_model = this.Find(m_model);
        internal View View => m_view = this.Find(m_view);
        internal Controller Controller => m_controller = this.Find(m_controller);

        private Model m_model;
        private View m_view;
        private Controller m_controller;

        /// <summary>
        /// The constructor and Awake both create the manager only if none exists, so whichever runs
        /// second keeps the existing manager and its listeners.
        /// </summary>
        public BaseApplication()
        {
            if (EventManager == null)
                EventManager = new();
        }

        protected virtual void Awake()
        {
            if (EventManager == null)
                EventManager = new();
        }

        internal void Broadcast(AppEvent evt) => EventManager.Broadcast(evt);
    }

    public class BaseApplication<M, V, C> : BaseApplication where M : Element where V : Element where C : Element
    {
        internal new BaseApplication<M, V, C> Instance => (BaseApplication<M, V, C>)base.Instance;
        /// <summary>
        /// Casts through object because the compiler cannot convert Model to the type parameter M
        /// directly; a mismatch throws InvalidCastException.
        /// </summary>
        public new M Model => (M)(object)base.Model;
        public new V View => (V)(object)base.View;
        public new C Controller => (C)(object)base.Controller;
    }

    public class Controller : Element { }

    public abstract class Controller<T> : Controller where T : BaseApplication
    {
        public new T App => (T)base.App;

        internal abstract void RemoveListeners();
        internal void AddListener<E>(Action<E> evt) where E : AppEvent => App.EventManager.AddListener(evt);
        internal void RemoveListener<E>(Action<E> evt) where E : AppEvent => App.EventManager.RemoveListener(evt);
    }

    public class Element<T> : Element where T : BaseApplication
    {
        public new T App => (T)base.App;
    }

    public class Element : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// GetComponentInParent starts at this object itself, so on the application root App
        /// resolves to the root.
        /// </summary>
        public BaseApplication App => m_app = this.FindInParent<BaseApplication>(m_app);

        private BaseApplication m_app;

        internal T Find<T>(T p_var, bool searchGlobally = false) where T : UnityEngine.Object
        {
            if (p_var != null)
                return p_var;
            return searchGlobally ? UnityEngine.Object.FindAnyObjectByType<T>() : transform.GetComponentInChildren<T>(true);
        }

        private T FindInParent<T>(T p_var) where T : UnityEngine.Object
        {
            if (p_var != null)
                return p_var;
            return transform.GetComponentInParent<T>();
        }

        internal void Broadcast(AppEvent evt) => App.Broadcast(evt);
    }

    public class AppEvent { }

    public class EventManager
    {
        private readonly Dictionary<Type, Action<AppEvent>> m_Events = new();
        /// <summary>
        /// Maps each caller's typed delegate to the wrapper actually stored in m_Events, so
        /// RemoveListener can subtract that exact wrapper. Delegates for the same method and target
        /// compare equal, so a new method-group delegate finds the earlier entry.
        /// </summary>
        private readonly Dictionary<Delegate, Action<AppEvent>> m_EventLookups = new();

        /// <summary>
        /// A handler that is already registered is ignored, so adding it twice doesn't make it fire
        /// twice. The wrapper downcasts the AppEvent to T and is appended to any multicast chain
        /// already stored for T.
        /// </summary>
        internal void AddListener<T>(Action<T> evt) where T : AppEvent
        {
            if (m_EventLookups.ContainsKey(evt))
                return;

            void WrappedHandler(AppEvent e) => evt((T)e);
            m_EventLookups[evt] = WrappedHandler;

            if (m_Events.TryGetValue(typeof(T), out Action<AppEvent> existing))
                m_Events[typeof(T)] = existing + WrappedHandler;
            else
                m_Events[typeof(T)] = WrappedHandler;
        }

        internal void RemoveListener<T>(Action<T> evt) where T : AppEvent
        {
            if (!m_EventLookups.TryGetValue(evt, out Action<AppEvent> wrapped))
                return;

            if (m_Events.TryGetValue(typeof(T), out Action<AppEvent> existing))
            {
                // Subtracting the last wrapper yields null, and the type's entry is then dropped
                // so Broadcast finds nothing.
                existing -= wrapped;
                if (existing == null)
                    m_Events.Remove(typeof(T));
                else
                    m_Events[typeof(T)] = existing;
            }

            m_EventLookups.Remove(evt);
        }

        internal void Broadcast(AppEvent evt)
        {
            // Lookup uses the event's exact runtime type, so a listener for a base event class
            // doesn't receive subclasses. An event type with no listeners does nothing.
            if (m_Events.TryGetValue(evt.GetType(), out Action<AppEvent> events))
                events.Invoke(evt);
        }

        internal void Clear()
        {
            m_Events.Clear();
            m_EventLookups.Clear();
        }
    }

    public class Model : Element { }

    public class Model<T> : Model where T : BaseApplication
    {
        public new T App => (T)base.App;
    }

    public class View : Element { }

    public class View<T> : View where T : BaseApplication
    {
        public new T App => (T)base.App;

        internal void Show() => gameObject.SetActive(true);
        internal void Hide() => gameObject.SetActive(false);
        /// <summary>
        /// Needs a UIDocument on the same GameObject; the root element comes from that document.
        /// </summary>
        public UnityEngine.UIElements.VisualElement LoadVisualElement() => GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;
    }
}
