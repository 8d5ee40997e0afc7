// Stand-in for the Unity engine: the universal render pipeline's asset, renderers, camera data and post-processing components as plain holders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum TonemappingMode { None, Neutral, ACES }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        ScriptableRendererData[] m_Renderers = Array.Empty<ScriptableRendererData>();

        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public float shadowDistance { get; set; } = 50f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int shadowCascadeCount { get; set; } = 1;
        public bool supportsMainLightShadows { get; set; } = true;
        public ReadOnlySpan<ScriptableRendererData> rendererDataList => m_Renderers;

        /// <summary>A new asset with its default values and one renderer carrying an ambient occlusion feature.</summary>
        internal static UniversalRenderPipelineAsset CreateDefault()
        {
            var renderer = CreateInstance<ScriptableRendererData>();
            renderer.rendererFeatures.Add(CreateInstance<ScreenSpaceAmbientOcclusion>());
            var asset = CreateInstance<UniversalRenderPipelineAsset>();
            asset.m_Renderers = new[] { renderer };
            return asset;
        }
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();

        public bool TryGetRendererFeature<T>(out T rendererFeature) where T : ScriptableRendererFeature
        {
            rendererFeature = rendererFeatures.Find(f => f is T) as T;
            return rendererFeature != null;
        }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature { }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's pipeline data, added to its game object on first use.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>();
    }

    public sealed class Bloom : VolumeComponent
    {
        /// <summary>
        /// This is a plain parameter, so negative values are kept; Unity's bloom intensity has a
        /// minimum of 0.
        /// </summary>
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
    }

    public sealed class Vignette : VolumeComponent
    {
        /// <summary>
        /// This is a plain parameter, so values outside 0 to 1 are kept; Unity's vignette intensity
        /// is clamped to that range.
        /// </summary>
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>();
    }
}
