/*
 * Tests whether an axis-aligned box touches a moving inline model. It tests against the model's
 * convex brushes or, when there are none, against its Mins/Maxs hull. BoxContact moves the box
 * into model space by subtracting the model origin (translation only, no rotation) and turns it
 * into a center and half extents. Each Brush then tests that center and those half extents plane
 * by plane. A Brush is built once from map plane data and keeps normals and distances in parallel
 * arrays.
 */
using System;
using Synotia.JediArena.Runtime.DataManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    /// <summary>
    /// Konvexe Brushes eines bewegten inline Modells (<c>*n</c>).
    /// Ohne Brushes prüft <c>BoxContact</c> gegen die Hülle aus <c>Mins</c>/<c>Maxs</c>.
    /// </summary>
    public sealed class BrushModel
    {
        /// <summary>
        /// Empty after the Mins/Maxs constructor and when the map data has no brushes; an empty
        /// array is what selects the hull test in BoxContact.
        /// </summary>
        private readonly Brush[] m_Brushes;

        public Vector3 Mins { get; }
        public Vector3 Maxs { get; }
        public int BrushCount => m_Brushes.Length;

        public BrushModel(Vector3 mins, Vector3 maxs)
        {
            Mins = mins;
            Maxs = maxs;
            m_Brushes = Array.Empty<Brush>();
        }

        public BrushModel(MapEntityData data)
        {
            // Missing bounds collapse to the origin, so a brushless model without mins/maxs only
            // touches boxes that contain the model origin.
            Mins = data.mins != null ? data.mins.ToVector3() : Vector3.zero;
            Maxs = data.maxs != null ? data.maxs.ToVector3() : Vector3.zero;
            int brushCount = data.brushes != null ? data.brushes.Length : 0;
            m_Brushes = new Brush[brushCount];
            for (int brushIndex = 0; brushIndex < brushCount; brushIndex++)
            {
                m_Brushes[brushIndex] = new Brush(data.brushes[brushIndex]);
            }
        }

        public bool BoxContact(Vector3 absMins, Vector3 absMaxs, Vector3 origin)
        {
            Vector3 shapeCenter = ((absMins + absMaxs) * 0.5f) - origin;
            Vector3 shapeHalfExtents = (absMaxs - absMins) * 0.5f;
            if (m_Brushes.Length == 0)
            {
                // Inclusive overlap on all three axes, so boxes that merely share a face count as
                // contact.
                return shapeCenter.x - shapeHalfExtents.x <= Maxs.x
                    && shapeCenter.x + shapeHalfExtents.x >= Mins.x
                    && shapeCenter.y - shapeHalfExtents.y <= Maxs.y
                    && shapeCenter.y + shapeHalfExtents.y >= Mins.y
                    && shapeCenter.z - shapeHalfExtents.z <= Maxs.z
                    && shapeCenter.z + shapeHalfExtents.z >= Mins.z;
            }

            // Contact with a single brush is enough; the first hit returns.
            for (int brushIndex = 0; brushIndex < m_Brushes.Length; brushIndex++)
            {
                if (m_Brushes[brushIndex].TestBoxInBrush(shapeCenter, shapeHalfExtents))
                {
                    return true;
                }
            }

            return false;
        }

        private readonly struct Brush
        {
            private readonly Vector3[] m_Normals;
            private readonly float[] m_Distances;

            public Brush(MapBrushData data)
            {
                int planeCount = data.planes != null ? data.planes.Length : 0;
                m_Normals = new Vector3[planeCount];
                m_Distances = new float[planeCount];
                for (int planeIndex = 0; planeIndex < planeCount; planeIndex++)
                {
                    MapBrushPlaneData plane = data.planes[planeIndex];
                    m_Normals[planeIndex] = new Vector3(plane.x, plane.y, plane.z);
                    m_Distances[planeIndex] = plane.d;
                }
            }

            public bool TestBoxInBrush(Vector3 center, Vector3 halfExtents)
            {
                if (m_Normals.Length == 0)
                {
                    return false;
                }

                for (int planeIndex = 0; planeIndex < m_Normals.Length; planeIndex++)
                {
                    Vector3 normal = m_Normals[planeIndex];
                    // Radius of the box projected onto the plane normal. Example: normal (1,0,0),
                    // distance 2, half extents 1. A center at x=2.5 gives 2.5-(2+1) = -0.5, which
                    // does not separate. At x=3.5 it gives 0.5, and the box lies wholly in front
                    // of that plane, so the brush is ruled out. A brush without planes never
                    // reports contact.
                    float projection = (Mathf.Abs(normal.x) * halfExtents.x)
                                     + (Mathf.Abs(normal.y) * halfExtents.y)
                                     + (Mathf.Abs(normal.z) * halfExtents.z);
                    if (Vector3.Dot(center, normal) - (m_Distances[planeIndex] + projection) > 0.0f)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
