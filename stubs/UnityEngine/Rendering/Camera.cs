// Stand-in for the Unity engine: cameras, lights and reflection probes as plain holders of their settings; nothing is rendered.
using System;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    /// <summary>
    /// Only three kinds here; Unity's LightType also has area kinds.
    /// </summary>
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        float? m_Aspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height: as set, else the target texture's, else the screen's.</summary>
        public float aspect
        {
            get => m_Aspect ?? (targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height);
            set => m_Aspect = value;
        }

        /// <summary>The enabled cameras on active game objects.</summary>
        public static int allCamerasCount => Engine.FindObjects<Camera>(false).Count();

        public static int GetAllCameras(Camera[] cameras)
        {
            int n = 0;
            foreach (var c in Engine.FindObjects<Camera>(false))
                if (n < cameras.Length)
                    cameras[n++] = c;
            return n;
        }

        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio) =>
            2f * Mathf.Atan(Mathf.Tan(verticalFieldOfView * Mathf.Deg2Rad * 0.5f) * aspectRatio) * Mathf.Rad2Deg;

        /// <summary>Viewport position (0..1 across the view) of a world point; z is its distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : local.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float halfWidth = halfHeight * aspect;
            return new Vector3(0.5f + 0.5f * local.x / halfWidth, 0.5f + 0.5f * local.y / halfHeight, local.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class ReflectionProbe : Behaviour
    {
        static int s_NextRenderId;

        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public bool boxProjection { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int importance { get; set; } = 1;
        public float intensity { get; set; } = 1f;

        /// <summary>Starts a capture (nothing is drawn) and returns its id, unique per request.</summary>
        public int RenderProbe() => System.Threading.Interlocked.Increment(ref s_NextRenderId);
    }

    /// <summary>The scene's lighting settings, as last set.</summary>
    public static class RenderSettings
    {
        static RenderSettings() => Engine.Resetting += () => { sun = null; skybox = null; ambientMode = default; ambientLight = default; ambientIntensity = 1f; };

        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static class DynamicGI
    {
        /// <summary>
        /// Empty in this stub, so nothing is recomputed, unlike Unity, which updates the
        /// environment lighting, such as the ambient probe, from the current settings.
        /// </summary>
        public static void UpdateEnvironment() { }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this()
        {
            material = mat;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        }

        public Material material { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Bounds worldBounds { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Draws nothing.</summary>
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) { }
    }
}
