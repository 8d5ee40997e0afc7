/*
 * Answers line-of-sight and surface-type questions against level geometry by raycasting with two
 * layer masks built once on first use. The solid mask holds only the brush-collision layer. The
 * surface mask is Unity's default raycast layers minus the brush-collision, player and hitbox
 * layers. Trigger colliders are ignored by every query.
 */
using Synotia.JediArena.Runtime.Game.Effects;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Level geometry lookups for the presentation-only trail marks and impact sprites - JK2's trace against the
    /// world, minus weapon entities, players and third-person bodies.
    /// </summary>
    internal static class PresentationWorld
    {
        private const string k_BrushCollisionLayerName = "BrushCollision";
        private const string k_PlayerLayerName = "Player";
        private const string k_HitboxLayerName = "Hitbox";

        private static int s_SolidMask;
        private static int s_SurfaceMask;
        private static bool s_IsInitialized;

        public static int SolidMask
        {
            get
            {
                Initialize();
                return s_SolidMask;
            }
        }

        public static bool Raycast(Vector3 start, Vector3 direction, float distance, out RaycastHit hit)
        {
            Initialize();
            return Physics.Raycast(start, direction, out hit, distance, s_SolidMask,
                QueryTriggerInteraction.Ignore);
        }

        public static bool TryGetSurfaceFlags(Vector3 start, Vector3 direction, float distance, out int surfaceFlags)
        {
            Initialize();
            surfaceFlags = 0;
            // Tries the surface layers first; a hit there returns true even when no marker is
            // found, leaving the flags at 0.
            if (Physics.Raycast(start, direction, out RaycastHit hit, distance, s_SurfaceMask,
                QueryTriggerInteraction.Ignore))
            {
                // Walks from the hit collider up through its parents and takes the nearest
                // SurfaceTypeMarker, so a marker on a parent covers all its child colliders.
                for (Transform cursor = hit.collider.transform; cursor != null; cursor = cursor.parent)
                {
                    if (cursor.TryGetComponent<SurfaceTypeMarker>(out SurfaceTypeMarker marker))
                    {
                        surfaceFlags = marker.SurfaceFlags;
                        break;
                    }
                }

                return true;
            }

            // With no surface-layer hit, the result is whether the brush-collision layer blocks
            // the ray, and the flags stay 0.
            return Physics.Raycast(start, direction, distance, s_SolidMask, QueryTriggerInteraction.Ignore);
        }

        private static void Initialize()
        {
            if (s_IsInitialized)
            {
                return;
            }

            // The masks depend only on the project's layer names, so they are computed a single
            // time.
            s_IsInitialized = true;
            s_SolidMask = MaskOf(k_BrushCollisionLayerName);
            s_SurfaceMask = Physics.DefaultRaycastLayers
                & ~(s_SolidMask | MaskOf(k_PlayerLayerName) | MaskOf(k_HitboxLayerName));
        }

        private static int MaskOf(string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            // A layer name the project does not define yields an empty mask; an undefined
            // BrushCollision layer therefore makes Raycast find nothing.
            return layer < 0 ? 0 : 1 << layer;
        }
    }
}
