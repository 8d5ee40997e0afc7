/*
 * Draws a short motion trail behind a saber blade by sampling the blade's base and tip on each
 * Tick and turning each pair of consecutive samples into one quad. Quads live in a 24-slot ring
 * buffer, where each slot owns the mesh quad of the same index. Each quad fades over 40 ms from
 * its newer edge to its older one. Tick must be called each frame with the current blade pose; a
 * hidden blade breaks the chain, so the next visible sample does not join an old pose.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Effects;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// The blade's motion trail: fading quads between successive blade samples.
    /// </summary>
    internal sealed class SaberTrailView
    {
        private const string k_TrailTexture = "gfx/effects/sabers/saberBlur";

        private const string k_ObjectName = "SaberTrail";
        /// <summary>
        /// Segment lifetime in seconds; the ages below are fractions of it.
        /// </summary>
        private const float k_TrailTime = 0.040f;

        /// <summary>
        /// Samples closer together than this only contribute degenerate zero-area segments.
        /// </summary>
        private const float k_MinInterval = 0.002f;

        /// <summary>
        /// Samples older than this, in seconds, are not joined to the current one, so a long pause
        /// leaves no stretched quad.
        /// </summary>
        private const float k_StaleInterval = 2f;

        /// <summary>
        /// Bounds the segment count regardless of the sample interval / decay ratio.
        /// </summary>
        private const int k_MaxSegments = 24;

        private readonly DynamicQuadMesh m_Mesh;
        private readonly Segment[] m_Segments = new Segment[k_MaxSegments];
        private Vector3 m_LastBase;
        private Vector3 m_LastTip;
        private float m_LastTime;
        private int m_NextSegment;
        private int m_LiveSegments;
        private bool m_HasLast;

        /// <summary>
        /// CG_AddSaberBladeTrail on replicated poses.
        /// </summary>
        public SaberTrailView()
        {
            Material material = ServiceLocator.Get<EffectFactory>().GetMaterial(k_TrailTexture, false);
            m_Mesh = new DynamicQuadMesh(k_ObjectName, k_MaxSegments, material);
        }

        public void Tick(bool isBladeVisible, bool isTrailing, Vector3 basePoint, Vector3 tip, Color32 color)
        {
            float now = Time.time;

            if (!isBladeVisible)
            {
                m_HasLast = false;
            }
            else if (!m_HasLast || now > m_LastTime + k_MinInterval)
            {
                // A sample is recorded even when not trailing, so trailing that starts later joins
                // from the latest pose rather than an old one.
                if (isTrailing && m_HasLast && now < m_LastTime + k_StaleInterval)
                {
                    AddSegment(basePoint, tip, now, color);
                }

                m_LastBase = basePoint;
                m_LastTip = tip;
                m_LastTime = now;
                m_HasLast = true;
            }

            // Draw stops being called once every segment has expired; its last call already hid
            // the mesh with Apply(false).
            if (m_LiveSegments > 0)
            {
                Draw(now);
            }
        }

        public void Dispose()
        {
            m_Mesh.Dispose();
        }

        private void AddSegment(Vector3 basePoint, Vector3 tip, float now, Color32 color)
        {
            // oldEdgeAge converts the gap since the previous sample into trail lifetimes: a 16 ms
            // gap gives 0.016 / 0.040 = 0.4, so the older edge starts 0.4 further faded than the
            // newer one.
            m_Segments[m_NextSegment] = new Segment
            {
                newBase = basePoint, newTip = tip, oldTip = m_LastTip, oldBase = m_LastBase,
                startTime = now, oldEdgeAge = (now - m_LastTime) / k_TrailTime,
                color = color, isLive = true,
            };
            // When all 24 slots are in use, the oldest slot is overwritten and the live count
            // stays capped.
            m_NextSegment = (m_NextSegment + 1) % k_MaxSegments;
            m_LiveSegments = Mathf.Min(m_LiveSegments + 1, k_MaxSegments);
        }

        private void Draw(float now)
        {
            int drawn = 0;
            for (int index = 0; index < k_MaxSegments; index++)
            {
                ref Segment segment = ref m_Segments[index];
                if (!segment.isLive)
                {
                    continue;
                }

                // For example, 20 ms after creation newAge is 0.5; with oldEdgeAge 0.4, oldAge is
                // 0.9, so the newer edge is drawn at half colour and the older one at a tenth.
                float newAge = (now - segment.startTime) / k_TrailTime;
                if (newAge >= 1f)
                {
                    segment.isLive = false;
                    // Clearing by slot index works because each segment always occupies the quad
                    // with its own slot number.
                    m_Mesh.ClearQuad(index);
                    continue;
                }

                float oldAge = Mathf.Min(newAge + segment.oldEdgeAge, 1f);
                m_Mesh.SetQuad(index, segment.newBase, segment.newTip, segment.oldTip, segment.oldBase,
                    Fade(segment.color, 1f - newAge), Fade(segment.color, 1f - oldAge));
                // U follows the edge age and V runs from 1 at the base to 0 at the tip, spreading
                // the blur texture across the swept area.
                m_Mesh.SetUvs(index,
                    new Vector2(newAge, 1f), new Vector2(newAge, 0f),
                    new Vector2(oldAge, 0f), new Vector2(oldAge, 1f));
                drawn++;
            }

            // Recounted from the slots, so expiries lower the count that Tick checks.
            m_LiveSegments = drawn;
            m_Mesh.Apply(drawn > 0);
        }

        private static Color32 Fade(Color32 color, float factor)
        {
            // Channels are truncated to bytes and alpha is kept; the factors passed here lie
            // between 0 and 1.
            return new Color32((byte)(color.r * factor), (byte)(color.g * factor), (byte)(color.b * factor),
                color.a);
        }

        private struct Segment
        {
            public Vector3 newBase;
            public Vector3 newTip;
            public Vector3 oldTip;
            public Vector3 oldBase;
            public float startTime;
            public float oldEdgeAge;
            public Color32 color;
            public bool isLive;
        }
    }
}
