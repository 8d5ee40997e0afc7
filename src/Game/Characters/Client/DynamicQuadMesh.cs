/*
 * Keeps a fixed pool of quads on one dynamic Unity mesh with its own GameObject, so callers redraw
 * geometry by overwriting quad slots instead of creating meshes. The constructor builds the index
 * buffer and default UVs once. After that, SetQuad, SetUvs and ClearQuad only write the CPU-side
 * arrays and raise a dirty flag. Apply, called after a batch of writes, pushes those arrays to the
 * mesh in one go and shows or hides the renderer. Dispose destroys the object and the mesh but not
 * the material passed in.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// An indexed triangle mesh made of growable quads, updated in place. LineRenderer rebuilds a
    /// mesh every Update and allocates per call, which at dozens of beams per frame dwarfs the GPU
    /// cost of the geometry itself.
    /// </summary>
    internal sealed class DynamicQuadMesh
    {
        /// <summary>
        /// Quad slot n owns vertices 4n to 4n+3 and indices 6n to 6n+5, and every setter derives
        /// its offset from these two counts.
        /// </summary>
        private const int k_VerticesPerQuad = 4;
        private const int k_IndicesPerQuad = 6;

        // Geometry moves in place under a fixed box the bounds never cull; a refitted box would
        // rebuild the bounds from every vertex each frame to save nothing.
        private const float k_BoundsExtent = 100000f;

        private readonly GameObject m_Object;
        private readonly MeshRenderer m_Renderer;
        private readonly Mesh m_Mesh;
        /// <summary>
        /// CPU copies of the per-vertex attributes, kept for the life of the mesh and re-uploaded
        /// whole by Apply. They start zeroed, so every quad begins collapsed at the origin with
        /// zeroed colors.
        /// </summary>
        private readonly Vector3[] m_Vertices;
        private readonly Color32[] m_Colors;
        private readonly Vector2[] m_Uvs;
        /// <summary>
        /// Set by every setter and cleared by Apply, so a frame with no writes skips the upload.
        /// </summary>
        private bool m_IsDirty;

        public int Capacity { get; }

        public DynamicQuadMesh(string objectName, int capacity, Material material)
        {
            Capacity = capacity;
            // Vertex count is capacity times four. With the mesh's default 16-bit index format
            // this must stay at or below 65535, which means a capacity of at most 16383.
            m_Vertices = new Vector3[capacity * k_VerticesPerQuad];
            m_Colors = new Color32[capacity * k_VerticesPerQuad];
            m_Uvs = new Vector2[capacity * k_VerticesPerQuad];

            var indices = new int[capacity * k_IndicesPerQuad];
            for (var i = 0; i < capacity; i++) {
                var vertex = i * k_VerticesPerQuad;
                var index = i * k_IndicesPerQuad;
                // Two triangles share the diagonal from corner 0 to corner 2. For quad 1 (vertex
                // 4, index 6) the entries are 4,5,6 and 4,6,7, so callers must pass a, b, c, d in
                // order around the quad for the split to cover it.
                indices[index] = vertex;
                indices[index + 1] = vertex + 1;
                indices[index + 2] = vertex + 2;
                indices[index + 3] = vertex;
                indices[index + 4] = vertex + 2;
                indices[index + 5] = vertex + 3;
                // Default UVs put a at the texture's bottom-left and run b, c, d around it, so a
                // quad whose UVs are never set shows the whole texture.
                SetUvs(i, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f),
                    new Vector2(1f, 0f));
            }

            m_Mesh = new Mesh { name = objectName };
            m_Mesh.MarkDynamic();
            m_Mesh.vertices = m_Vertices;
            m_Mesh.colors32 = m_Colors;
            m_Mesh.uv = m_Uvs;
            // The triangles are assigned after the vertex array they index and are never rewritten
            // later.
            m_Mesh.triangles = indices;
            m_Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * k_BoundsExtent);

            m_Object = new GameObject(objectName);
            m_Object.AddComponent<MeshFilter>().sharedMesh = m_Mesh;
            m_Renderer = m_Object.AddComponent<MeshRenderer>();
            m_Renderer.sharedMaterial = material;
            m_Renderer.shadowCastingMode = ShadowCastingMode.Off;
            m_Renderer.receiveShadows = false;
            // The renderer starts hidden, and only Apply turns it on.
            m_Renderer.enabled = false;
        }

        public void SetMaterial(Material material)
        {
            m_Renderer.sharedMaterial = material;
        }

        public void SetLayer(int layer)
        {
            m_Object.layer = layer;
        }

        public void SetQuad(int quad, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 color)
        {
            SetQuad(quad, a, b, c, d, color, color);
        }

        public void SetQuad(int quad, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Color32 colorAb, Color32 colorCd)
        {
            // The quad index is not range-checked, and a value at or above Capacity makes the
            // array write throw.
            var vertex = quad * k_VerticesPerQuad;
            m_Vertices[vertex] = a;
            m_Vertices[vertex + 1] = b;
            m_Vertices[vertex + 2] = c;
            m_Vertices[vertex + 3] = d;
            // The a–b edge takes colorAb and the c–d edge takes colorCd, which gives a gradient
            // across the quad.
            m_Colors[vertex] = colorAb;
            m_Colors[vertex + 1] = colorAb;
            m_Colors[vertex + 2] = colorCd;
            m_Colors[vertex + 3] = colorCd;
            m_IsDirty = true;
        }

        public void SetUvs(int quad, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            var vertex = quad * k_VerticesPerQuad;
            m_Uvs[vertex] = a;
            m_Uvs[vertex + 1] = b;
            m_Uvs[vertex + 2] = c;
            m_Uvs[vertex + 3] = d;
            m_IsDirty = true;
        }

        /// <summary>Collapses a quad to a zero-area triangle so it emits no pixels.</summary>
        public void ClearQuad(int quad)
        {
            var vertex = quad * k_VerticesPerQuad;
            // Only positions are reset. Colors and UVs keep their last values.
            m_Vertices[vertex] = Vector3.zero;
            m_Vertices[vertex + 1] = Vector3.zero;
            m_Vertices[vertex + 2] = Vector3.zero;
            m_Vertices[vertex + 3] = Vector3.zero;
            m_IsDirty = true;
        }

        /// <summary>
        /// Uploads changed attributes and toggles rendering. A clean mesh needs no upload, which
        /// keeps idle entities free.
        /// </summary>
        public void Apply(bool hasVisibleQuads)
        {
            // Visibility is applied on every call, even when nothing changed, so a caller can hide
            // the mesh without touching its geometry.
            m_Renderer.enabled = hasVisibleQuads;
            if (!m_IsDirty) {
                return;
            }

            m_IsDirty = false;
            // DontRecalculateBounds keeps the fixed box set in the constructor. The full arrays
            // are sent even if only one quad changed.
            m_Mesh.SetVertices(m_Vertices, 0, m_Vertices.Length, MeshUpdateFlags.DontRecalculateBounds);
            m_Mesh.SetColors(m_Colors, 0, m_Colors.Length, MeshUpdateFlags.DontRecalculateBounds);
            m_Mesh.SetUVs(0, m_Uvs, 0, m_Uvs.Length, MeshUpdateFlags.DontRecalculateBounds);
        }

        public void Dispose()
        {
            if (m_Object != null) {
                // Destroying the object also removes its MeshFilter and MeshRenderer. The mesh was
                // created separately and needs its own Destroy.
                Object.Destroy(m_Object);
            }

            Object.Destroy(m_Mesh);
        }
    }
}
