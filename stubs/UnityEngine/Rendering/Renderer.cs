// Stand-in for the Unity engine: renderers as plain holders of their materials and flags; nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }

        /// <summary>The first material; setting it replaces the first slot (or makes one).</summary>
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                    m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        /// <summary>World-space box of what the renderer draws: its local bounds through its transform.</summary>
        public Bounds bounds
        {
            get
            {
                var (local, space) = LocalBounds();
                if (space == null)
                    return local;
                var world = new Bounds(space.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(space.TransformPoint(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }

        /// <summary>The local box and the transform it is in (null: already in world space).</summary>
        internal virtual (Bounds, Transform) LocalBounds() => (new Bounds(transform.position, Vector3.zero), null);

        /// <summary>Keeps a copy of the block's values (null clears them).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = null;
            if (properties == null)
                return;
            m_Block = new MaterialPropertyBlock();
            foreach (var kv in properties.m_Values)
                m_Block.m_Values[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_Values.Clear();
            if (m_Block != null)
                foreach (var kv in m_Block.m_Values)
                    dest.m_Values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override (Bounds, Transform) LocalBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? (mesh.bounds, transform) : base.LocalBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }

        internal override (Bounds, Transform) LocalBounds() => (localBounds, rootBone != null ? rootBone : transform);
    }

    /// <summary>
    /// LineRenderer keeps the base LocalBounds, so in this stub its bounds are a zero-size box at
    /// the transform's position, while Unity's enclose the line's points and width.
    /// </summary>
    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds (positionCount {m_Positions.Length}).");
                return;
            }
            m_Positions[index] = position;
        }

        /// <summary>Sets as many positions as both the array and positionCount hold.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));

        public Vector3 GetPosition(int index) => m_Positions[index];
    }
}
