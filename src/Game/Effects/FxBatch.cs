/*
 * Collects world-space triangles for one material and draws them as a single dynamic mesh. Callers
 * add vertices with AddVertex, which also widens a running bounding box, and pass the returned
 * indices to AddTriangle. Flush uploads everything, submits one draw with an identity transform
 * and empties the lists for the next round.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    internal sealed class FxBatch
    {
        private readonly Mesh m_Mesh;
        private readonly RenderParams m_RenderParams;
        private readonly List<Vector3> m_Vertices = new();
        private readonly List<Color32> m_Colors = new();
        private readonly List<Vector2> m_UVs = new();
        private readonly List<int> m_Indices = new();

        private const float k_BoundsPadding = 0.5f;

        private Vector3 m_Min;
        private Vector3 m_Max;
        public bool IsQueued;

        public FxBatch(Material material)
        {
            // UInt32 indices let one batch exceed 65,535 vertices; MarkDynamic marks the mesh as
            // rewritten often.
            m_Mesh = new Mesh
            {
                name = $"FxBatch_{material.name}",
                indexFormat = IndexFormat.UInt32
            };
            m_Mesh.MarkDynamic();

            m_RenderParams = new RenderParams(material)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off
            };
        }

        public int VertexCount => m_Vertices.Count;

        public int AddVertex(Vector3 position, Vector2 uv, Color32 color)
        {
            // The first vertex after a flush resets the bounds instead of widening the previous
            // batch's box.
            if (m_Vertices.Count == 0)
            {
                m_Min = position;
                m_Max = position;
            }
            else
            {
                m_Min = Vector3.Min(m_Min, position);
                m_Max = Vector3.Max(m_Max, position);
            }

            m_Vertices.Add(position);
            m_UVs.Add(uv);
            m_Colors.Add(color);
            return m_Vertices.Count - 1;
        }

        public void AddTriangle(int a, int b, int c)
        {
            m_Indices.Add(a);
            m_Indices.Add(b);
            m_Indices.Add(c);
        }

        public void Flush()
        {
            IsQueued = false;
            if (m_Vertices.Count == 0)
            {
                return;
            }

            // Triangles are set without recalculating bounds because the padded box below replaces
            // them.
            m_Mesh.Clear(keepVertexLayout: true);
            m_Mesh.SetVertices(m_Vertices);
            m_Mesh.SetColors(m_Colors);
            m_Mesh.SetUVs(0, m_UVs);
            m_Mesh.SetTriangles(m_Indices, 0, false);

            Vector3 padding = new(k_BoundsPadding, k_BoundsPadding, k_BoundsPadding);
            // Padding is added to the full size, so each side grows by 0.25; e.g. min (0,0,0) and
            // max (2,0,0) give center (1,0,0) and size (2.5,0.5,0.5).
            Bounds bounds = new(
                (m_Min + m_Max) * 0.5f,
                (m_Max - m_Min) + padding);
            m_Mesh.bounds = bounds;

            // The stored RenderParams is a struct in a readonly field, so a local copy receives
            // this flush's world bounds.
            RenderParams renderParams = m_RenderParams;
            renderParams.worldBounds = bounds;
            Graphics.RenderMesh(in renderParams, m_Mesh, 0, Matrix4x4.identity);

            m_Vertices.Clear();
            m_Colors.Clear();
            m_UVs.Clear();
            m_Indices.Clear();
        }

        public void Destroy()
        {
            Object.Destroy(m_Mesh);
        }
    }
}
