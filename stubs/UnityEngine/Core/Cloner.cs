// Stand-in for the Unity engine: Instantiate, which clones a game object tree with its components' serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneTree(go, parent, worldPositionStays, position, rotation);
                case Component c:
                    var map = new Dictionary<Object, Object>();
                    CloneTree(c.gameObject, parent, worldPositionStays, position, rotation, map);
                    return map[c];
                default:
                    var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                    CopyFields(original, copy, new Dictionary<Object, Object>());
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }

        static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation, Dictionary<Object, Object> map = null)
        {
            map ??= new Dictionary<Object, Object>();
            var root = new GameObject(original.name + "(Clone)");
            root.SetActiveSilently(false);
            Build(original, root, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component oc && !(oc is Transform))
                    CopyFields(oc, pair.Value, map);

            var t = root.transform;
            if (position.HasValue)
            {
                t.SetParent(parent, false);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else
            {
                t.SetParent(parent, worldPositionStays);
                if (worldPositionStays)
                {
                    t.position = original.transform.position;
                    t.rotation = original.transform.rotation;
                }
            }
            var captured = Lifecycle.CaptureActive(root);
            root.SetActiveSilently(original.activeSelf);
            Lifecycle.ApplyActivation(captured);
            return root;
        }

        static void Build(GameObject original, GameObject clone, Dictionary<Object, Object> map)
        {
            map[original] = clone;
            map[original.transform] = clone.transform;
            clone.layer = original.layer;
            clone.tag = original.tag;
            if (clone.transform.parent != null)
                clone.SetActiveSilently(original.activeSelf);
            clone.transform.localPosition = original.transform.localPosition;
            clone.transform.localRotation = original.transform.localRotation;
            clone.transform.localScale = original.transform.localScale;
            foreach (var c in original.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                    continue;
                var cc = clone.AddComponentDeferred(c.GetType());
                if (c is Behaviour b)
                    ((Behaviour)cc).SetEnabledSilently(b.enabled);
                map[c] = cc;
            }
            foreach (var child in original.transform.m_Children)
            {
                var childClone = new GameObject(child.name);
                childClone.transform.SetParent(clone.transform, false);
                Build(child.gameObject, childClone, map);
            }
        }

        static FieldInfo[] Fields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fields))
                return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly && !engineType)
                        continue;
                    // Any public or [SerializeField] field is taken whatever its type, so a
                    // Dictionary or interface field is copied too; Unity's serializer skips such
                    // types and leaves the clone its own initial value.
                    if (engineType || f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                        list.Add(f);
                }
            }
            return s_Fields[type] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(from.GetType()))
                f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a when a.GetType().GetElementType().IsSubclassOf(typeof(Object)) || a.GetType().GetElementType() == typeof(Object):
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++)
                        arr.SetValue(Remap(a.GetValue(i), map), i);
                    return arr;
                case Array a:
                    return a.Clone();
                case IList l when l.GetType().IsGenericType && l.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(l.GetType());
                    foreach (var item in l)
                        list.Add(Remap(item, map));
                    return list;
                // Other references, such as instances of [Serializable] classes or the items of a
                // list of them, end up shared between original and clone; Unity copies
                // serializable class fields deeply, giving the clone its own.
                default:
                    return value;
            }
        }
    }
}
