// Stand-in for the Unity engine: quality and graphics settings as plain holders; the quality levels come from ProjectSettings/QualitySettings.json.
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    /// <summary>
    /// The project's quality levels, each holding its own values; the setters change the current level.
    /// ProjectSettings/QualitySettings.json: {"colorSpace": "Linear", "current": 0, "levels": [{"name": "...", "vSyncCount": 1, "anisotropicFiltering": "Enable"}]}.
    /// </summary>
    public static class QualitySettings
    {
        sealed class Level
        {
            public string name = "";
            public int vSyncCount;
            public AnisotropicFiltering anisotropicFiltering;
            /// <summary>
            /// Not read from the JSON file, so every level starts without a pipeline and
            /// GraphicsSettings.currentRenderPipeline gives the default one until code sets it;
            /// Unity keeps a pipeline asset per level in its settings.
            /// </summary>
            [JsonIgnore] public RenderPipelineAsset renderPipeline;
        }

        sealed class Project
        {
            public ColorSpace colorSpace = ColorSpace.Linear;
            public int current;
            public Level[] levels = new Level[0];
        }

        static Project s_Project;
        static Level s_Unlisted;

        static QualitySettings()
        {
            Load();
            Engine.Resetting += Load;
        }

        static void Load()
        {
            string path = Path.Combine(Path.GetDirectoryName(Application.dataPath), "ProjectSettings", "QualitySettings.json");
            s_Project = File.Exists(path) ? JsonConvert.DeserializeObject<Project>(File.ReadAllText(path)) : new Project();
            s_Project.current = Mathf.Clamp(s_Project.current, 0, Mathf.Max(s_Project.levels.Length - 1, 0));
            s_Unlisted = new Level();
        }

        /// <summary>The current level, or (with no levels listed) one unnamed holder.</summary>
        static Level Current => s_Project.levels.Length > 0 ? s_Project.levels[s_Project.current] : s_Unlisted;

        public static string[] names => s_Project.levels.Select(l => l.name).ToArray();
        public static ColorSpace activeColorSpace => s_Project.colorSpace;
        public static int GetQualityLevel() => s_Project.current;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index >= 0 && index < s_Project.levels.Length)
                s_Project.current = index;
        }

        public static int vSyncCount { get => Current.vSyncCount; set => Current.vSyncCount = value; }
        public static AnisotropicFiltering anisotropicFiltering { get => Current.anisotropicFiltering; set => Current.anisotropicFiltering = value; }
        /// <summary>The current level's pipeline; null means the default one of GraphicsSettings.</summary>
        public static RenderPipelineAsset renderPipeline { get => Current.renderPipeline; set => Current.renderPipeline = value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum IndexFormat { UInt16, UInt32 }
    [System.Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset s_Default;

        static GraphicsSettings() => Engine.Resetting += () => s_Default = null;

        /// <summary>The project's pipeline: a default universal pipeline asset, made on first use.</summary>
        public static RenderPipelineAsset defaultRenderPipeline
        {
            // Never null when read: a missing or null value is replaced by a new default universal
            // asset, whereas Unity returns null for a project on the built-in pipeline.
            get => s_Default != null ? s_Default : s_Default = UniversalRenderPipelineAsset.CreateDefault();
            set => s_Default = value;
        }

        /// <summary>The current quality level's pipeline, else the default one.</summary>
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }
}
