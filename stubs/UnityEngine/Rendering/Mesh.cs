// Stand-in for the Unity engine: meshes as plain holders of their vertex data, triangles and bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Color32[] m_Colors = Array.Empty<Color32>();
        readonly Dictionary<int, Vector2[]> m_Uvs = new Dictionary<int, Vector2[]>();
        readonly List<int[]> m_SubMeshes = new List<int[]>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int subMeshCount => m_SubMeshes.Count;

        /// <summary>Setting the vertices recalculates the bounds.</summary>
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => SetVertices(value, 0, value.Length); }
        public Color32[] colors32 { get => (Color32[])m_Colors.Clone(); set => m_Colors = (Color32[])value.Clone(); }
        public Vector2[] uv { get => m_Uvs.TryGetValue(0, out var uv) ? (Vector2[])uv.Clone() : Array.Empty<Vector2>(); set => m_Uvs[0] = (Vector2[])value.Clone(); }
        public Vector3[] normals => (Vector3[])m_Normals.Clone();

        /// <summary>All submeshes' indices in order; setting makes one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set => SetTriangles(value.ToList(), 0, true);
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices.ToArray(), 0, inVertices.Count);

        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            m_Vertices = inVertices.Skip(start).Take(length).ToArray();
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
                RecalculateBounds();
        }

        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(Color32[] inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => m_Colors = inColors.Skip(start).Take(length).ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => m_Uvs[channel] = uvs.ToArray();
        public void SetUVs(int channel, Vector2[] uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => m_Uvs[channel] = uvs.Skip(start).Take(length).ToArray();
        public Vector2[] GetUVs(int channel) => m_Uvs.TryGetValue(channel, out var uv) ? (Vector2[])uv.Clone() : Array.Empty<Vector2>();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            while (m_SubMeshes.Count <= submesh)
                m_SubMeshes.Add(Array.Empty<int>());
            m_SubMeshes[submesh] = triangles.ToArray();
            if (calculateBounds)
                RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices)
                b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Empties the vertex data, triangles and bounds.</summary>
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Colors = Array.Empty<Color32>();
            m_Uvs.Clear();
            m_SubMeshes.Clear();
            bounds = default;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Empty in this stub, so the mesh stays readable and keeps its data even when
        /// markNoLongerReadable is true, whereas Unity then frees the mesh's system-memory copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>The engine's primitives: a game object with a mesh of the primitive's unit size and a renderer.</summary>
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>Called by GameObject.CreatePrimitive.</summary>
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_Meshes.TryGetValue(type, out var mesh) || mesh == null)
            {
                var size = type switch
                {
                    PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                    PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                    PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                    _ => Vector3.one,
                };
                // The cached mesh has bounds and a name but no vertices, normals or triangles,
                // unlike Unity's built-in primitive meshes; one mesh per type is shared by every
                // object created here.
                s_Meshes[type] = mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // No collider is added here, whereas Unity's CreatePrimitive also gives the object a
            // matching collider, for example a BoxCollider on a cube.
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }
}
