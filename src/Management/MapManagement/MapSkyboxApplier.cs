/*
 * Builds the scene's skybox material and directional sun light from the settings
 * MapSkySettings.Resolve returns, and sets flat ambient lighting from the surface light value.
 * ApplySkybox is the entry point. It loads six face textures from TextureManager by appending
 * suffixes to the far box path, rotates copies of the up and down faces, and installs the material
 * and light into RenderSettings. The instance keeps the material and light it created, so
 * ClearSkybox or a later apply can destroy them. The rotated copies are destroyed together with
 * their material, while the faces that came straight from TextureManager are left alone.
 */
using System;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Creates a skybox material and a directional sun light for the active map using the GHOUL2 sky
    /// metadata (skybox shader name + sun spec). Face textures are resolved through TextureManager with
    /// the classic Q3/JK2 suffix scheme ("_rt", "_lf", "_bk", "_ft", "_up", "_dn").
    /// </summary>
    public class MapSkyboxApplier
    {
        private const string k_SkyboxShaderName = "Skybox/6 Sided";
        /// <summary>
        /// Example: a sun intensity of 300 scales to 0.6, which is below the 0.8 floor and becomes
        /// 0.8, while 1000 scales to 2.0.
        /// </summary>
        private const float k_IntensityScale = 0.002f;
        private const float k_MinSunIntensity = 0.8f;
        /// <summary>
        /// This array and s_ShaderProperties are parallel, so index i of one must match index i of
        /// the other, for example "_up" fills "_UpTex"; reordering one without the other puts faces
        /// on the wrong sides.
        /// </summary>
        private static readonly string[] s_FaceSuffixes = { "_rt", "_lf", "_bk", "_ft", "_up", "_dn" };
        private static readonly string[] s_ShaderProperties = { "_RightTex", "_LeftTex", "_BackTex", "_FrontTex", "_UpTex", "_DownTex" };

        private GameObject m_SunLightObject;
        private Material m_CurrentSkyboxMaterial;

        /// <summary>
        /// Destroys the sun light and skybox material, detaching them from the renderer first so no GPU
        /// resource is destroyed while still bound.
        /// </summary>
        public void ClearSkybox()
        {
            if (m_SunLightObject != null)
            {
                // The sun is detached from RenderSettings before its object is destroyed.
                RenderSettings.sun = null;
                UnityEngine.Object.Destroy(m_SunLightObject);
                m_SunLightObject = null;
            }

            // Also destroys every light on an object named JK2_SunLight, the name CreateSunLight
            // uses, so suns not held in m_SunLightObject are removed as well.
            Light[] allLights = UnityEngine.Object.FindObjectsByType<Light>();
            foreach (Light light in allLights)
            {
                if (light != null && light.gameObject.name == "JK2_SunLight")
                {
                    UnityEngine.Object.Destroy(light.gameObject);
                }
            }

            if (m_CurrentSkyboxMaterial != null)
            {
                // The skybox is unbound before DestroySkyboxMaterial frees the material and its
                // rotated textures.
                RenderSettings.skybox = null;
                DestroySkyboxMaterial(m_CurrentSkyboxMaterial);
                m_CurrentSkyboxMaterial = null;
            }

            RenderSettings.sun = null;
            Debug.Log("[MapSkyboxApplier] Skybox resources cleared.");
        }

        /// <summary>
        /// Reads the active map instance's sky metadata and creates the skybox material and sun light.
        /// Maps without a sky shader are skipped entirely (no skybox, no sun light).
        /// </summary>
        public void ApplySkybox(GameObject mapInstance)
        {
            if (mapInstance == null)
                return;

            MapSkySettings skySettings = MapSkySettings.Resolve(mapInstance);
            // Returning here clears nothing that is already installed, so a previous skybox, sun
            // and ambient setting stay in place.
            if (!skySettings.HasSky)
            {
                Debug.Log("[MapSkyboxApplier] Map has no sky shader. Skipping skybox creation.");
                return;
            }

            TextureManager textureManager = ServiceLocator.Get<TextureManager>();
            if (textureManager == null)
            {
                Debug.LogError("[MapSkyboxApplier] TextureManager not available via ServiceLocator.");
                return;
            }

            if (skySettings.FarBox != null)
            {
                CreateSkybox(skySettings.FarBox, textureManager);
            }
            else
            {
                Debug.Log($"[MapSkyboxApplier] Sky shader '{skySettings.ShaderName}' has no far box. Skipping skybox creation.");
            }

            if (skySettings.HasSun)
            {
                CreateSunLight(skySettings.SunColor, skySettings.SunIntensity, skySettings.SunDegrees, skySettings.SunElevation);
            }
            else
            {
                Debug.Log($"[MapSkyboxApplier] Sky shader '{skySettings.ShaderName}' has no q3map_sun. No directional light.");
            }

            // Ambient lighting is set whenever a sky exists, even without a far box or a sun, and
            // the tint is white when there is no sun.
            ApplyAmbientLighting(skySettings.HasSun ? skySettings.SunColor : Color.white, skySettings.SurfaceLight);
        }

        private void CreateSkybox(string basePath, TextureManager textureManager)
        {
            // Shader.Find only finds shaders that are included in the build.
            Shader shader = Shader.Find(k_SkyboxShaderName);
            if (shader == null)
            {
                Debug.LogError($"[MapSkyboxApplier] Shader '{k_SkyboxShaderName}' not found. Is it included in project settings?");
                return;
            }

            Material skyboxMat = new Material(shader)
            {
                name = "Skybox_" + basePath
            };

            int foundFaces = 0;
            // Carries the last loaded face forward into later missing faces. Example: if _rt is
            // missing, _lf loads and _bk is missing, then _rt stays unset and _bk reuses the _lf
            // texture.
            Texture2D weakSharedTexture = null;
            for (int i = 0; i < s_FaceSuffixes.Length; i++)
            {
                string faceKey = basePath + s_FaceSuffixes[i];
                Texture2D tex = LoadFaceTexture(faceKey, textureManager);
                if (tex == null)
                {
                    tex = weakSharedTexture;
                }
                else
                {
                    foundFaces++;
                }

                if (tex == null)
                    continue;

                // Stored before rotation, so a carried-forward face is always the unrotated
                // original and each up or down rotation starts from it.
                weakSharedTexture = tex;

                if (s_FaceSuffixes[i] == "_up" || s_FaceSuffixes[i] == "_dn")
                {
                    // The rotation creates a new texture that this class owns;
                    // DestroySkyboxMaterial frees it later.
                    tex = RotateTexture90CCW(tex);
                }

                skyboxMat.SetTexture(s_ShaderProperties[i], tex);
            }

            // Only real loads are counted, so faces filled by carry-forward do not keep a material
            // whose textures all failed to load.
            if (foundFaces == 0)
            {
                Debug.LogError($"[MapSkyboxApplier] No skybox face textures found for base path: {basePath}");
                UnityEngine.Object.Destroy(skyboxMat);
                return;
            }

            // The old material is destroyed only after a new one has been built, so a failed build
            // leaves the previous skybox active.
            if (m_CurrentSkyboxMaterial != null)
            {
                DestroySkyboxMaterial(m_CurrentSkyboxMaterial);
            }

            m_CurrentSkyboxMaterial = skyboxMat;
            RenderSettings.skybox = skyboxMat;
            // Refreshes environment lighting and reflections from the new skybox.
            DynamicGI.UpdateEnvironment();
            Debug.Log($"[MapSkyboxApplier] Skybox created from '{basePath}' with {foundFaces}/6 faces.");
        }

        /// <summary>
        /// Destroys a skybox material created by this class together with its rotated up and down
        /// face copies, which this class owns.
        /// </summary>
        private static void DestroySkyboxMaterial(Material material)
        {
            Texture up = material.GetTexture("_UpTex");
            Texture down = material.GetTexture("_DownTex");
            UnityEngine.Object.Destroy(material);
            if (up != null)
                UnityEngine.Object.Destroy(up);
            // The second check skips a second Destroy when both slots hold the same object.
            if (down != null && down != up)
                UnityEngine.Object.Destroy(down);
        }

        /// <summary>
        /// Loads a skybox face texture by name through TextureManager, returning null when the face is
        /// unavailable.
        /// </summary>
        private Texture2D LoadFaceTexture(string textureKey, TextureManager textureManager)
        {
            TextureData data = textureManager.GetTextureData(textureKey);
            if (data != null && data.IsValid() && data.HasTexture())
            {
                return data.Texture;
            }
            return null;
        }

        /// <summary>
        /// Rotates a texture 90 degrees counter-clockwise on the CPU. Used for the "_up" and "_dn" sky
        /// faces.
        /// </summary>
        private Texture2D RotateTexture90CCW(Texture2D original)
        {
            int width = original.width;
            int height = original.height;

            // The width and height are swapped for the rotated image, and GetPixels32 below
            // requires a CPU-readable source texture.
            Texture2D rotated = new Texture2D(height, width, original.format, false)
            {
                name = original.name + "_rot90ccw"
            };

            Color32[] origPixels = original.GetPixels32();
            Color32[] rotPixels = new Color32[origPixels.Length];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Example: for width 4 and height 2, source pixel (0, 0) moves to (0, 3),
                    // which is index 6, and source pixel (3, 0) moves to (0, 0), which is index 0.
                    int newX = y;
                    int newY = width - 1 - x;
                    rotPixels[newY * height + newX] = origPixels[y * width + x];
                }
            }

            rotated.SetPixels32(rotPixels);
            rotated.Apply();
            return rotated;
        }

        private void CreateSunLight(Color sunColor, float intensity, float degrees, float elevation)
        {
            // The previous light is destroyed here, and the field is overwritten just below.
            if (m_SunLightObject != null)
            {
                RenderSettings.sun = null;
                UnityEngine.Object.Destroy(m_SunLightObject);
            }

            m_SunLightObject = new GameObject("JK2_SunLight");
            Light light = m_SunLightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = sunColor;
            light.intensity = Mathf.Max(intensity * k_IntensityScale, k_MinSunIntensity);
            light.shadows = LightShadows.Soft;
            RenderSettings.sun = light;

            // Pitch comes from the elevation and yaw from 90 minus the degrees. Example: degrees 0
            // and elevation 45 give Euler (45, 90, 0), a light facing +X and tilted 45 degrees
            // downward.
            m_SunLightObject.transform.rotation = Quaternion.Euler(elevation, 90f - degrees, 0f);

            Debug.Log($"[MapSkyboxApplier] Sun light created: color={sunColor}, " +
                      $"intensity={light.intensity:F2}, degrees={degrees}, elevation={elevation}, " +
                      $"rotation={m_SunLightObject.transform.rotation.eulerAngles}");
        }

        /// <summary>
        /// Applies the surfacelight value as flat ambient illumination tinted by the sun color, normalized
        /// by 200 and scaled by 0.5.
        /// </summary>
        private void ApplyAmbientLighting(Color ambientTint, float surfaceLight)
        {
            // Example: surfacelight 100 gives a factor of 0.5, so a white tint yields 0.25 per
            // channel; 400 clamps to 1, giving 0.5, and a negative value gives black.
            float surfaceIntensity = Mathf.Clamp01(surfaceLight / 200f);
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(
                ambientTint.r * surfaceIntensity * 0.5f,
                ambientTint.g * surfaceIntensity * 0.5f,
                ambientTint.b * surfaceIntensity * 0.5f,
                1f);
            RenderSettings.ambientIntensity = 1f;

            Debug.Log($"[MapSkyboxApplier] Ambient set: surfacelight={surfaceLight}, " +
                      $"factor={surfaceIntensity:F3}, color={RenderSettings.ambientLight}");
        }
    }
}
