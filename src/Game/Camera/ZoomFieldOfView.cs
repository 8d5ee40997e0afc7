using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Camera
{
    /// <summary>
    /// Port of the original engine's zoom field-of-view computations.
    /// Works in *horizontal* FOV degrees, like the original code does. Convert to a vertical FOV with
    /// <see cref="ToCameraFieldOfView"/> only when handing the result to the engine camera.
    /// </summary>
    internal sealed class ZoomFieldOfView
    {
        internal const float k_ReferenceFov = 80f;

        // Limits / constants from the original code.
        private const float k_MinFov = 1f;
        /// <summary>
        /// The configured FOV is held to 1 to 97 degrees before any use.
        /// </summary>
        private const float k_MaxFov = 97f;
        private const int k_ZoomModeBinoculars = 2;
        private const float k_BinocularsFov = 40f;
        private const float k_BinocularsFovPerMs = 0.075f;
        private const float k_DisruptorStartFov = 50f;
        private const float k_DisruptorFovPerMs = 0.035f;
        private const float k_MaxZoomFov = 3f;
        private const float k_ZoomOutTimeMs = 100f;

        // Current zoom FOV; drained each frame while zoomed, reset when not zoomed.
        private float m_ZoomFov = k_ReferenceFov;

        /// <summary>
        /// Steps the zoom state machine one frame and returns the horizontal FOV to use.
        /// Mirrors <c>CG_CalcVrect</c>'s binoculars branch:
        /// <code>
        /// if(x > 40) { x -= frametime * 0.075f; if(x < 40) x=40; else if(x > cg_fov[0]) x=cg_fov[0]; }
        /// </code>
        /// and <c>CG_CalcFov</c>'s else-branch for the disruptor:
        /// <code>
        /// if(cg_zoomFov > 50) cg_zoomFov = 50;
        /// cg_zoomFov -= frametime * 0.035f;
        /// if (cg_zoomFov < 3) cg_zoomFov = 3;
        /// else if (cg_zoomFov > cg_fov[0]) cg_zoomFov = cg_fov[0];
        /// </code>
        /// </summary>
        /// <param name="isZoomLocked">
        /// True while the zoom is locked — freezes the zoom.
        /// </param>
        /// <param name="cgFov">The configured client FOV.</param>
        /// <param name="frametime">Milliseconds since the last advance.</param>
        /// <param name="time">Current client time in milliseconds.</param>
        /// <param name="zoomTime">Time the current zoom transition started, on the zoom in/out.</param>
        public float CalcFov(
            float cgFov,
            int zoomMode,
            bool isZoomLocked,
            float zoomFovOnRelease,
            int zoomTime,
            int time,
            float frametime)
        {
            // Clamping first means the caps below and ZoomSensitivity work on the same range.
            cgFov = Mathf.Clamp(cgFov, k_MinFov, k_MaxFov);

            // Binoculars ignore isZoomLocked. Once the FOV reaches 40, it stays there until the
            // mode changes.
            if (zoomMode == k_ZoomModeBinoculars)
            {
                // Smooth zoom in/out for binoculars.
                if (m_ZoomFov > k_BinocularsFov)
                {
                    // Starting from 80 with 16 ms frames, each frame removes 1.2 degrees, and
                    // reaching 40 takes about 533 ms.
                    m_ZoomFov -= frametime * k_BinocularsFovPerMs;
                    if (m_ZoomFov < k_BinocularsFov)
                    {
                        m_ZoomFov = k_BinocularsFov;
                    }
                    else if (m_ZoomFov > cgFov)
                    {
                        m_ZoomFov = cgFov;
                    }
                }

                return m_ZoomFov;
            }

            // Any nonzero mode other than binoculars takes the disruptor path.
            if (zoomMode != 0)
            {
                if (!isZoomLocked)
                {
                    // Smooth zoom in/out for the disruptor rifle.
                    if (m_ZoomFov > k_DisruptorStartFov)
                    {
                        // The first zoomed frame jumps from 80 to 50. After that the FOV drains at
                        // about 0.56 degrees per 16 ms.
                        m_ZoomFov = k_DisruptorStartFov;
                    }

                    m_ZoomFov -= frametime * k_DisruptorFovPerMs;
                    if (m_ZoomFov < k_MaxZoomFov)
                    {
                        m_ZoomFov = k_MaxZoomFov;
                    }
                    else if (m_ZoomFov > cgFov)
                    {
                        m_ZoomFov = cgFov;
                    }
                }

                return m_ZoomFov;
            }

            // Original FOV — quick zoom in/out transition.
            m_ZoomFov = k_ReferenceFov;
            // The elapsed milliseconds are divided as a float, so 50 ms after zoomTime gives 0.5.
            var transitionFraction = (time - zoomTime) / k_ZoomOutTimeMs;
            // A fraction of exactly 1 falls through, and the interpolation then also yields cgFov.
            if (transitionFraction > 1f)
            {
                // Transition complete.
                return cgFov;
            }

            // This is a linear blend. With release at 10, cgFov 80 and fraction 0.5, the result is
            // 45.
            return zoomFovOnRelease + transitionFraction * (cgFov - zoomFovOnRelease);
        }

        /// <summary>
        /// Multiplier applied to look-delta whenever a zoom weapon is up.
        /// Mirrors <c>zoomSens = cg_zoomFov / cg_fov</c>; returns 1 for
        /// plain FOV, where look-delta is left untouched.
        /// </summary>
        public float ZoomSensitivity(float cgFov, int zoomMode)
        {
            // Plain mode returns 1 even while the zoom-out transition is still running.
            if (zoomMode == 0)
            {
                return 1f;
            }

            // At 3 over 80, look delta drops to 0.0375, and binoculars at 40 over 80 give 0.5.
            // While locked, the frozen FOV is used.
            return m_ZoomFov / Mathf.Clamp(cgFov, k_MinFov, k_MaxFov);
        }

        /// <summary>
        /// Computes the camera's vertical field of view from the *horizontal* zoom FOV,
        /// scaling the camera's half-angle tangent by the ratio of the zoom and client half-angle tangents.
        /// </summary>
        public static float ToCameraFieldOfView(float fovX, float cgFov, float cameraFieldOfView)
        {
            // Equal fovX and cgFov give a ratio of 1 and return cameraFieldOfView unchanged. With
            // fovX 40, cgFov 80 and a camera at 60, the ratio is 0.434 and the result is about
            // 28.1 degrees.
            var cameraFov = Mathf.Tan(fovX * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(cgFov * 0.5f * Mathf.Deg2Rad);
            return 2.0f * Mathf.Atan(Mathf.Tan(cameraFieldOfView * 0.5f * Mathf.Deg2Rad) * cameraFov) * Mathf.Rad2Deg;
        }
    }
}
