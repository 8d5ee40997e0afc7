// Stand-in for the Cinemachine package: virtual cameras and their extensions; a virtual camera runs its extensions' stage callbacks on its state.
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public Transform Follow { get; set; }

        /// <summary>Runs the stage callback of each enabled extension on this camera's object, in component order.</summary>
        protected void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState newState, float deltaTime)
        {
            foreach (CinemachineExtension extension in GetComponents<CinemachineExtension>())
                if (extension.enabled)
                    extension.InvokeStage(vcam, stage, ref newState, deltaTime);
        }
    }

    public static class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }
    }

    public struct LensSettings
    {
        public float FieldOfView;
    }

    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 RawPosition;
    }

    /// <summary>A component that adjusts its virtual camera's state after a pipeline stage.</summary>
    public abstract class CinemachineExtension : MonoBehaviour
    {
        protected virtual void Awake() { }

        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);

        internal void InvokeStage(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
            => PostPipelineStageCallback(vcam, stage, ref state, deltaTime);
    }
}
