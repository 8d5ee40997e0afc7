// Stand-in for the Unity engine: the registry of live objects, the lifecycle calls and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Runs the engine's frames. The player calls <see cref="Frame"/> with real time; tests with a
    /// chosen delta. Subsystems (input, UI, networking) hook into the phases of a frame.
    /// </summary>
    public static class Engine
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<(Object obj, float time)> s_TimedDestroy = new List<(Object, float)>();
        static readonly Dictionary<Type, int> s_ExecutionOrder = new Dictionary<Type, int>();
        static readonly List<Action> s_NextFrame = new List<Action>();

        /// <summary>Input devices and the network's receive, before any Update.</summary>
        public static event Action EarlyUpdate;
        /// <summary>After Update: the UI's scheduled items.</summary>
        public static event Action PreLateUpdate;
        /// <summary>After LateUpdate: the network's send.</summary>
        public static event Action PostLateUpdate;
        /// <summary>Raised by <see cref="Reset"/> so that each subsystem drops its state.</summary>
        public static event Action Resetting;

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of an assembly, as the engine does at start.</summary>
        public static void Boot(Assembly assembly)
        {
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attr != null)
                .OrderBy(x => LoadOrder(x.attr.loadType))
                .ToList();
            foreach (var (method, _) in methods)
            {
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        static int LoadOrder(RuntimeInitializeLoadType t) => t switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
            _ => 4,
        };

        /// <summary>Runs an action in the next frame, after Update: async operations finish and awaits resume there.</summary>
        internal static void NextFrame(Action action) => s_NextFrame.Add(action);

        /// <summary>One frame: input, Start, Update, async operations and awaits, UI schedule, LateUpdate, network send, end-of-frame destroys.</summary>
        public static void Frame(float deltaTime)
        {
            var due = s_NextFrame.ToArray();
            s_NextFrame.Clear();
            Time.Advance(deltaTime);
            EarlyUpdate?.Invoke();
            // Frame itself calls FixedUpdate on no script; Unity runs FixedUpdate at a fixed
            // timestep, zero or more times per frame, before Update.
            foreach (var mb in Ordered())
                if (!mb.m_Started && mb.isActiveAndEnabled)
                {
                    mb.m_Started = true;
                    Lifecycle.Call(mb, "Start");
                }
            foreach (var mb in Ordered())
                if (mb.m_Started && mb.isActiveAndEnabled)
                    Lifecycle.Call(mb, "Update");
            foreach (var action in due)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            PreLateUpdate?.Invoke();
            foreach (var mb in Ordered())
                if (mb.m_Started && mb.isActiveAndEnabled)
                    Lifecycle.Call(mb, "LateUpdate");
            PostLateUpdate?.Invoke();
            for (int i = s_TimedDestroy.Count - 1; i >= 0; i--)
                if (s_TimedDestroy[i].time <= Time.time)
                {
                    Destroy(s_TimedDestroy[i].obj, 0f);
                    s_TimedDestroy.RemoveAt(i);
                }
            FlushDestroys();
        }

        /// <summary>Destroys every object (OnDisable and OnDestroy run) and clears each subsystem: the player's exit, and each test's start.</summary>
        public static void Reset()
        {
            foreach (var go in s_GameObjects.ToArray())
                if (go.transform.parent == null)
                    DestroyNow(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_PendingDestroy.Clear();
            s_TimedDestroy.Clear();
            s_NextFrame.Clear();
            Resetting?.Invoke();
            Time.Reset();
            Application.ResetQuit();
        }

        static MonoBehaviour[] Ordered()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            return s_Behaviours.OrderBy(b => ExecutionOrder(b.GetType())).ToArray();
        }

        static int ExecutionOrder(Type t)
        {
            if (!s_ExecutionOrder.TryGetValue(t, out int order))
                s_ExecutionOrder[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        internal static void Register(GameObject go) => s_GameObjects.Add(go);
        internal static void Register(MonoBehaviour mb) => s_Behaviours.Add(mb);

        internal static IEnumerable<GameObject> AllGameObjects() => s_GameObjects.Where(g => !g.m_Destroyed).ToArray();

        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            foreach (var go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy)
                    continue;
                if (go is T g)
                    yield return g;
                foreach (var c in go.m_Components.ToArray())
                    if (c is T t && !c.m_Destroyed && (includeInactive || c is not Behaviour b || b.enabled))
                        yield return t;
            }
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj == null)
                return;
            if (t > 0f)
            {
                s_TimedDestroy.Add((obj, Time.time + t));
                return;
            }
            if (obj.m_DestroyPending)
                return;
            obj.m_DestroyPending = true;
            s_PendingDestroy.Add(obj);
        }

        static void FlushDestroys()
        {
            while (s_PendingDestroy.Count > 0)
            {
                var batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var obj in batch)
                    DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed)
                return;
            switch (obj)
            {
                case GameObject go:
                    bool active = go.activeInHierarchy;
                    var subtree = Lifecycle.Subtree(go);
                    if (active)
                        foreach (var g in subtree)
                            foreach (var mb in g.m_Components.OfType<MonoBehaviour>().ToArray())
                                if (mb.enabled && mb.m_Awoken && !mb.m_Destroyed && g.activeInHierarchy)
                                    Lifecycle.Call(mb, "OnDisable");
                    for (int i = subtree.Count - 1; i >= 0; i--)
                    {
                        var g = subtree[i];
                        foreach (var c in g.m_Components.ToArray())
                        {
                            if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                                Lifecycle.Call(mb, "OnDestroy");
                            c.m_Destroyed = true;
                        }
                        g.m_Destroyed = true;
                    }
                    go.transform.m_Parent?.m_Children.Remove(go.transform);
                    go.transform.m_Parent = null;
                    s_GameObjects.RemoveAll(g => g.m_Destroyed);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                // There is no RequireComponent check here: Unity refuses, with an error, to
                // destroy a component that another component on the same object requires, while
                // this removes it.
                case Component c:
                    if (c is MonoBehaviour b)
                    {
                        if (b.m_Awoken && b.enabled && b.gameObject.activeInHierarchy)
                            Lifecycle.Call(b, "OnDisable");
                        if (b.m_Awoken)
                            Lifecycle.Call(b, "OnDestroy");
                    }
                    c.m_Destroyed = true;
                    c.gameObject.m_Components.Remove(c);
                    break;
                // Other objects, such as a ScriptableObject, are only marked destroyed here, with
                // no OnDestroy call; Unity calls OnDestroy on a destroyed ScriptableObject.
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }
    }

    /// <summary>The engine's calls into a script: Awake, OnEnable, Start and the rest, found by name.</summary>
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static Component Create(Type type) => (Component)Activator.CreateInstance(type, true);

        internal static void EnsureAwake(MonoBehaviour mb)
        {
            if (mb.m_Awoken)
                return;
            mb.m_Awoken = true;
            Call(mb, "Awake");
        }

        internal static void Call(object target, string name)
        {
            var key = (target.GetType(), name);
            if (!s_Methods.TryGetValue(key, out var method))
            {
                for (var t = target.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Methods[key] = method;
            }
            if (method == null)
                return;
            try
            {
                // The return value is dropped, so a Start or other message declared as an
                // IEnumerator only builds its iterator and runs none of its body; Unity runs such
                // a Start as a coroutine.
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t.gameObject);
                foreach (var c in t.m_Children.ToArray())
                    Walk(c);
            }
            Walk(root.transform);
            return list;
        }

        /// <summary>The subtree of a game object with each one's activeInHierarchy, taken before a change.</summary>
        internal static (List<GameObject>, bool[]) CaptureActive(GameObject go)
        {
            var subtree = Subtree(go);
            return (subtree, subtree.Select(g => g.activeInHierarchy).ToArray());
        }

        /// <summary>Runs Awake and OnEnable, or OnDisable, on each object whose activeInHierarchy changed since <see cref="CaptureActive"/>.</summary>
        internal static void ApplyActivation((List<GameObject> subtree, bool[] before) captured)
        {
            for (int i = 0; i < captured.subtree.Count; i++)
            {
                var g = captured.subtree[i];
                bool now = g.activeInHierarchy;
                if (now == captured.before[i])
                    continue;
                foreach (var mb in g.m_Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (now)
                    {
                        EnsureAwake(mb);
                        if (mb.enabled && g.activeInHierarchy && !mb.m_Destroyed)
                            Call(mb, "OnEnable");
                    }
                    else if (mb.enabled && mb.m_Awoken)
                        Call(mb, "OnDisable");
                }
            }
        }
    }
}
