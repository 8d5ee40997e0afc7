// Stand-in for the Unity engine: colliders (boxes), the hits the queries report, and layer masks read from ProjectSettings/Layers.txt.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>A shape on its game object's layer. It takes part in queries while it is enabled, not destroyed and its object is active in the hierarchy.</summary>
    public abstract class Collider : Component
    {
        bool m_Enabled = true;
        bool m_IsTrigger;

        protected Collider() => PhysicsWorld.Add(this);

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        /// <summary>The world-space axis-aligned box around the shape.</summary>
        public Bounds bounds => Shape(transform.position, transform.rotation).Bounds();

        internal bool InQueries => !m_Destroyed && m_Enabled && m_GameObject.activeInHierarchy;

        /// <summary>The shape in world space with the transform at the given pose (the transform's own scale still applies).</summary>
        internal abstract Obb Shape(Vector3 position, Quaternion rotation);
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center;
        Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override Obb Shape(Vector3 position, Quaternion rotation)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 half = Vector3.Scale(m_Size, scale) * 0.5f;
            return new Obb(position + rotation * Vector3.Scale(m_Center, scale), rotation, new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)));
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>Layer names and numbers, read from the repository's ProjectSettings/Layers.txt (lines `index name`).</summary>
    public struct LayerMask
    {
        static string[] s_Names;

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        static string[] Names
        {
            get
            {
                if (s_Names != null)
                    return s_Names;
                var names = new string[32];
                string path = Path.Combine(Path.GetDirectoryName(Application.dataPath), "ProjectSettings", "Layers.txt");
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                    {
                        string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2 && int.TryParse(parts[0], out int index) && index >= 0 && index < 32)
                            names[index] = parts[1].Trim();
                    }
                return s_Names = names;
            }
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? string.Empty : string.Empty;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }
}
