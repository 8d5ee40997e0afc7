/*
 * A Cinemachine extension that, while a zoom is set, replaces the camera's field of view with one
 * computed from the stored horizontal value and reference. ClearZoom stops the override but keeps
 * the stored values.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Camera
{
    [AddComponentMenu("")]
    public class ZoomLensExtension : CinemachineExtension
    {
        bool m_IsZoomed;
        float m_FovX;
        float m_ReferenceFov;

        public void SetZoom(float fovX, float referenceFov)
        {
            m_IsZoomed = true;
            m_FovX = fovX;
            m_ReferenceFov = referenceFov;
        }

        public void ClearZoom()
        {
            m_IsZoomed = false;
        }

        protected override void PostPipelineStageCallback(
            CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            // Only the Finalize stage is changed, so the zoom replaces whatever field of view the
            // earlier stages of the pipeline produced.
            if (!m_IsZoomed || stage != CinemachineCore.Stage.Finalize)
                return;

            var lens = state.Lens;
            // The current field of view is passed along with the stored values and goes into the
            // ToCameraFieldOfView calculation.
            lens.FieldOfView = ZoomFieldOfView.ToCameraFieldOfView(m_FovX, m_ReferenceFov, lens.FieldOfView);
            state.Lens = lens;
        }
    }
}
