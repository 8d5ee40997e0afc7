// Stand-in for the Cinemachine package: virtual cameras and their extensions as plain holders; no camera pipeline runs.
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public Transform Follow { get; set; }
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
    }
}
