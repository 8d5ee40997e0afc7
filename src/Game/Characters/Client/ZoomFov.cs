using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Disruptor zoom state: drains the horizontal zoom FOV each frame while zoomed.
    /// </summary>
    internal sealed class ZoomFov
    {
        /// <summary>
        /// This is the smallest FOV, which means the strongest zoom.
        /// </summary>
        public const float k_MaxZoomFov = 3f;
        public const float k_DefaultFov = 80f;
        public const float k_DisruptorStartFov = 50f;

        private const int k_ZoomModeDisruptor = 1;
        private const float k_DisruptorZoomPerMs = 0.035f;
        private const float k_ReferenceAspect = 4f / 3f;

        private float m_ZoomFov = k_DefaultFov;

        public float Current => m_ZoomFov;

        public bool IsZoomingIn { get; private set; }

        /// <summary>
        /// Steps the zoom one frame. Returns 0 when not zoomed with the disruptor,
        /// otherwise the current horizontal zoom FOV.
        /// </summary>
        public float Advance(int zoomMode, bool zoomLocked, int frameMs)
        {
            IsZoomingIn = false;
            // Resetting here means the next disruptor zoom snaps to 50 and starts draining from
            // there.
            if (zoomMode != k_ZoomModeDisruptor)
            {
                m_ZoomFov = k_DefaultFov;
                return 0f;
            }

            // While locked, the FOV stays frozen and IsZoomingIn stays false.
            if (!zoomLocked)
            {
                if (m_ZoomFov > k_DisruptorStartFov)
                {
                    m_ZoomFov = k_DisruptorStartFov;
                }

                // A 16 ms frame removes 0.56 degrees. Going from 50 down to 3 takes about 1343 ms.
                m_ZoomFov -= frameMs * k_DisruptorZoomPerMs;
                if (m_ZoomFov < k_MaxZoomFov)
                {
                    m_ZoomFov = k_MaxZoomFov;
                }
                else if (m_ZoomFov > k_DefaultFov)
                {
                    m_ZoomFov = k_DefaultFov;
                }
                else
                {
                    // Only true while the FOV is still above 3, so it turns false once fully
                    // zoomed.
                    IsZoomingIn = true;
                }
            }

            return m_ZoomFov;
        }

        /// <summary>
        /// Converts a horizontal FOV to a vertical one at the 4:3 reference aspect.
        /// </summary>
        public static float ToVerticalFov(float horizontalFov)
        {
            // At 80 degrees horizontal, tan 40 = 0.839, divided by 1.333 gives 0.629, so the
            // result is about 64.4 degrees vertical.
            var halfAngle = horizontalFov * 0.5f * Mathf.Deg2Rad;
            return 2f * Mathf.Atan(Mathf.Tan(halfAngle) / k_ReferenceAspect) * Mathf.Rad2Deg;
        }
    }
}
