/*
 * A Unity component that stores a surface type name and a surface flag bitmask on level geometry,
 * settable in the inspector or through setters. JK2SurfaceFlags.IsSkyHit finds it from a raycast
 * collider.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// Attach to level geometry to give it a surface type and JK2 surface flags.
    /// </summary>
    public class SurfaceTypeMarker : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Surface type name matching JK2_data_per_surface.json keys (e.g. concrete, metal, wood, dirt)")]
        private string m_SurfaceType = "default";

        [SerializeField]
        [Tooltip("JK2 SURF_* bitmask (SLICK, NOMARKS, NOSTEPS, NODAMAGE, NOIMPACT, SKY)")]
        private int m_SurfaceFlags;

        public string SurfaceType { get { return m_SurfaceType; } }
        public int SurfaceFlags { get { return m_SurfaceFlags; } }

        public bool HasFlag(int flag)
        {
            // This returns true only when every bit of flag is set, so a multi-bit mask needs all
            // of them, and flag 0 always passes.
            return (m_SurfaceFlags & flag) == flag;
        }

        public void SetSurfaceType(string surfaceType)
        {
            m_SurfaceType = surfaceType;
        }

        public void SetSurfaceFlags(int surfaceFlags)
        {
            m_SurfaceFlags = surfaceFlags;
        }
    }
}
