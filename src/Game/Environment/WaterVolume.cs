using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Environment
{
    /// <summary>
    /// Marker for surfaces that count as “slick” for player movement.
    /// </summary>
    public class SlickSurface : MonoBehaviour { }

    /// <summary>
    /// Volume of a water brush that reports contents flags for points inside
    /// it - the PointContents equivalent for surfaces that physics raycasts
    /// cannot find.
    /// </summary>
    public class WaterVolume : MonoBehaviour
    {
        // Depth used when no floor is found within range.
        private const float k_FallbackDepth = 3f;
        // Range within which the depth of the volume is probed downwards.
        private const float k_MaxDepthProbe = 60f;
        // Horizontal overhang around the probed area.
        private const float k_HorizontalPadding = 0.05f;

        /// <summary>
        /// All enabled volumes; PointContents checks each one per call.
        /// </summary>
        private static readonly List<WaterVolume> s_ActiveVolumes = new();

        private Bounds m_WorldBounds;
        /// <summary>
        /// Bounds are built lazily on the next query, not per frame; a later change to the
        /// transform is only picked up once the volume is marked dirty again.
        /// </summary>
        private bool m_BoundsDirty = true;
        private int m_Contents = 4;
        private bool m_IsBrushVolume;

        /// <summary>
        /// The height players standing on top of the volume come to rest on.
        /// </summary>
        public float SurfaceHeight => m_WorldBounds.max.y;

        /// <summary>
        /// Opts into measuring the volume from the attached mesh instead of
        /// through a downward depth probe.
        /// </summary>
        public void MarkAsBrushVolume()
        {
            m_IsBrushVolume = true;
            m_BoundsDirty = true;
        }

        /// <summary>
        /// Sets the contents flags of the volume, limited to the fluid bits.
        /// </summary>
        public void SetContents(int contents)
        {
            // Any bit outside the mask is discarded.
            m_Contents = contents & 131078;
        }

        private void OnEnable()
        {
            m_BoundsDirty = true;
            s_ActiveVolumes.Add(this);
        }

        private void OnDisable()
        {
            s_ActiveVolumes.Remove(this);
        }

        /// <summary>
        /// Returns the contents flags of all volumes containing the point.
        /// </summary>
        public static int PointContents(Vector3 point)
        {
            int contents = 0;
            for (int i = 0; i < s_ActiveVolumes.Count; i++) {
                WaterVolume volume = s_ActiveVolumes[i];
                if (volume.m_BoundsDirty) {
                    volume.RebuildBounds();
                }

                // Overlapping volumes combine their flags with a bitwise OR.
                if (volume.m_WorldBounds.Contains(point)) {
                    contents |= volume.m_Contents;
                }
            }

            return contents;
        }

        private void RebuildBounds()
        {
            // Cleared first, so a fallback result is kept too and not rebuilt on every query.
            m_BoundsDirty = false;

            if (m_IsBrushVolume) {
                // The authored mesh spans the volume.
                m_WorldBounds = ComputeMeshWorldBounds();
                Debug.Log($"[WaterVolume] '{name}' (brush): surface={m_WorldBounds.max.y:F2}m, size={m_WorldBounds.size}");

                return;
            }

            Renderer r = GetComponent<Renderer>();
            Bounds surface = r != null
                ? r.bounds
                : new Bounds(transform.position, Vector3.one);
            float top = surface.max.y;
            float depth = ProbeDepth(surface, top);

            // Example: top 2, depth 3 gives y from -1 to 2, and 0.05 of extra width on every
            // horizontal side.
            Vector3 min = new Vector3(surface.min.x - k_HorizontalPadding,
                top - depth, surface.min.z - k_HorizontalPadding);
            Vector3 max = new Vector3(surface.max.x + k_HorizontalPadding,
                top, surface.max.z + k_HorizontalPadding);
            m_WorldBounds = new Bounds((min + max) * 0.5f, max - min);
            Debug.Log($"[WaterVolume] '{name}': surface={top:F2}m, depth={depth:F2}m, size={m_WorldBounds.size}");
        }

        /// <summary>
        /// Axis-aligned bounds of all corners of the mesh, transformed
        /// into world space.
        /// </summary>
        private Bounds ComputeMeshWorldBounds()
        {
            if (!TryGetComponent(out MeshFilter meshFilter) || meshFilter.sharedMesh == null) {
                return new Bounds(transform.position, Vector3.one);
            }

            Bounds local = meshFilter.sharedMesh.bounds;
            // Starting at the transformed center with zero size means the result holds only the
            // mesh corners; the center always lies within them.
            var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
            // Bits 0, 1 and 2 of i choose min or max on x, y and z, which yields all 8 corners.
            for (int i = 0; i < 8; i++) {
                var corner = new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                // Transforming every corner keeps rotated or scaled meshes fully inside the world
                // box.
                world.Encapsulate(transform.TransformPoint(corner));
            }

            return world;
        }

        /// <summary>
        /// Distance from the surface top down to the solid floor, probed at
        /// several points across the area. Returns a fallback depth when no
        /// floor is found so the bounds stay enterable.
        /// </summary>
        private float ProbeDepth(Bounds surface, float top)
        {
            Vector3 ext = surface.extents;
            Vector3 c = surface.center;
            const float spread = 0.8f;
            Vector3[] points =
            {
                new Vector3(c.x, 0f, c.z),
                new Vector3(c.x - ext.x * spread, 0f, c.z - ext.z * spread),
                new Vector3(c.x + ext.x * spread, 0f, c.z - ext.z * spread),
                new Vector3(c.x - ext.x * spread, 0f, c.z + ext.z * spread),
                new Vector3(c.x + ext.x * spread, 0f, c.z + ext.z * spread)
            };

            float deepest = 0f;
            // Everything but hitboxes and players counts as floor.
            int mask = ~LayerMask.GetMask("Hitbox", "Player");
            foreach (Vector3 p in points) {
                // The ray starts 0.05 below the top, and that amount is added back to the
                // distance; a hit at 2.95 gives a depth of 3.
                var ray = new Vector3(p.x, top - k_HorizontalPadding, p.z);
                // Trigger volumes must not count as floor.
                if (Physics.Raycast(ray, Vector3.down, out RaycastHit hit, k_MaxDepthProbe, mask, QueryTriggerInteraction.Ignore)) {
                    deepest = Mathf.Max(deepest, hit.distance + k_HorizontalPadding);
                }
            }

            // Depths of 0.01 or less count as no floor found.
            return deepest > 0.01f ? deepest : k_FallbackDepth;
        }
    }
}
