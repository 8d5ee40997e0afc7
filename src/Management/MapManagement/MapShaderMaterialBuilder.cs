/*
 * Turns parsed map shader definitions into Unity materials for a surface renderer: one material
 * for the base stage plus the blended layer materials, assigned together as the renderer's
 * material array so each draws over the same mesh. MapShaderMaterialRules decides each stage's
 * settings; this class resolves the shader once, looks up the stage texture, fills the shader
 * properties and caches each material under a key made of the shader name and stage slot. Cached
 * materials can be shared by every renderer using the same shader name and stay owned by the cache
 * until ClearCache destroys them. A stage whose texture cannot be found caches null, is left out
 * of the chain, and has its texture name recorded in MissingTextures.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Builds and caches the stage materials of a map surface: the unlit base stage and
    /// the blended layers (rgbGen wave / tcMod animated textures).
    /// Falls back to the effect particle shader when the unlit surface shader is missing.
    /// </summary>
    public sealed class MapShaderMaterialBuilder
    {
        private const string k_UnlitShaderName = "JK2/SurfaceUnlit";
        private const string k_FallbackShaderName = "JK2/EffectParticle";
        private const string k_EnvironmentKeyword = "_ENVMAP_ON";
        /// <summary>
        /// Used for both offset factor and units on layers and polygon-offset stages, pulling them
        /// toward the camera so coplanar layers pass the depth test over their base.
        /// </summary>
        private const float k_DepthOffset = -1f;

        private static readonly int s_BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int s_BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int s_IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int s_CutoffId = Shader.PropertyToID("_Cutoff");
        private static readonly int s_SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int s_DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int s_SrcBlendAlphaId = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly int s_DstBlendAlphaId = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly int s_ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int s_ZTestId = Shader.PropertyToID("_ZTest");
        private static readonly int s_CullId = Shader.PropertyToID("_Cull");
        private static readonly int s_OffsetFactorId = Shader.PropertyToID("_OffsetFactor");
        private static readonly int s_OffsetUnitsId = Shader.PropertyToID("_OffsetUnits");
        private static readonly int s_UvScaleId = Shader.PropertyToID("_UVScale");
        private static readonly int s_UvScrollId = Shader.PropertyToID("_UVScroll");
        private static readonly int s_UvRotateId = Shader.PropertyToID("_UVRotate");
        private static readonly int s_UvTurbId = Shader.PropertyToID("_UVTurb");
        private static readonly int s_WaveId = Shader.PropertyToID("_Wave");
        private static readonly int s_WaveFuncId = Shader.PropertyToID("_WaveFunc");
        private static readonly int s_FogModeId = Shader.PropertyToID("_FogMode");
        private static readonly int s_EmissionIntensityId = Shader.PropertyToID("_EmissionIntensity");
        private static readonly int s_SoftParticleRangeId = Shader.PropertyToID("_SoftParticleRange");
        private static readonly int s_LightInfluenceId = Shader.PropertyToID("_LightInfluence");

        private UnityEngine.Shader m_Shader;
        private bool m_IsFallbackShader;
        /// <summary>
        /// Set after the first lookup so the shader search and its warning happen once, not for
        /// every material.
        /// </summary>
        private bool m_HasSearchedShader;
        /// <summary>
        /// Keyed by shader name plus a slot suffix such as "|base" or "|layer0|t"; a value may be
        /// null for a stage that failed.
        /// </summary>
        private readonly Dictionary<string, UnityEngine.Material> m_Materials = new();
        /// <summary>
        /// Scratch list refilled by CollectLayers on each AppendLayerMaterials call.
        /// </summary>
        private readonly List<MapShaderStage> m_Layers = new();
        /// <summary>
        /// Scratch list reused by the Apply methods; its contents are only meaningful within one
        /// call.
        /// </summary>
        private readonly List<UnityEngine.Material> m_MaterialBuffer = new();
        /// <summary>
        /// Holds each missing texture name once, which also limits its warning to one per name.
        /// </summary>
        private readonly HashSet<string> m_MissingTextures = new();

        public IReadOnlyCollection<string> MissingTextures => m_MissingTextures;

        /// <summary>
        /// Destroys every cached material, including ones still assigned to renderers, which would
        /// then hold destroyed materials; the resolved shader is kept.
        /// </summary>
        public void ClearCache()
        {
            foreach (UnityEngine.Material material in m_Materials.Values)
            {
                if (material != null)
                    Object.Destroy(material);
            }
            m_Materials.Clear();
            m_MissingTextures.Clear();
        }

        /// <summary>
        /// Replaces the renderer's materials with the unlit base stage followed by the blended layers.
        /// Returns false when the base stage could not be turned into a material.
        /// </summary>
        public bool ApplyUnlit(
            Renderer renderer,
            string shaderName,
            MapShaderDefinition definition,
            TextureManager textureManager)
        {
            UnityEngine.Material baseMaterial = GetBaseMaterial(shaderName, definition, textureManager);
            if (baseMaterial == null)
                return false;

            // The fullbright flag doubles as isOverOpaqueBase below, so layers of fullbright
            // surfaces get queues just above alpha test and others get transparent queues.
            bool isFullbright = definition.IsFullbright;
            m_MaterialBuffer.Clear();
            m_MaterialBuffer.Add(baseMaterial);
            AppendLayerMaterials(shaderName, definition, isFullbright, textureManager, m_MaterialBuffer);

            // ToArray copies the buffer, so reusing m_MaterialBuffer in the next call does not
            // alter this renderer.
            renderer.sharedMaterials = m_MaterialBuffer.ToArray();
            // Non-fullbright surfaces drawn unlit give up shadows; fullbright ones keep the
            // renderer's current shadow settings.
            if (!isFullbright)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the lit base material and appends the definition's blended layers on top of it.
        /// The renderer is only touched when at least one layer was added.
        /// </summary>
        public void ApplyLayersOverLit(
            Renderer renderer,
            UnityEngine.Material baseMaterial,
            string shaderName,
            MapShaderDefinition definition,
            TextureManager textureManager)
        {
            m_MaterialBuffer.Clear();
            m_MaterialBuffer.Add(baseMaterial);
            // Layers here are always treated as lying over an opaque base, which places them just
            // after the alpha-test queue.
            AppendLayerMaterials(shaderName, definition, true, textureManager, m_MaterialBuffer);

            // A count of 1 means only the base is in the buffer; skipping the assignment leaves
            // the renderer's existing materials untouched.
            if (m_MaterialBuffer.Count > 1)
                renderer.sharedMaterials = m_MaterialBuffer.ToArray();
        }

        /// <summary>
        /// The cached material of the definition's base stage, or null when it has none.
        /// </summary>
        public UnityEngine.Material GetBaseMaterial(
            string shaderName,
            MapShaderDefinition definition,
            TextureManager textureManager)
        {
            MapShaderStage baseStage = definition.FindBaseStage();
            if (baseStage == null)
                return null;

            // Layer index -1 marks the base stage, and the false flag has no effect for it because
            // QueueFor only reads that flag for layers.
            MapStageMaterialSettings settings = MapShaderMaterialRules.BuildStageSettings(definition, baseStage, -1, false);
            // The "|base" suffix keeps the base material apart from layer materials of the same
            // shader in the cache.
            return GetMaterial(shaderName + "|base", settings, textureManager);
        }

        /// <summary>
        /// Appends the materials of the definition's blended layers to a material chain.
        /// </summary>
        public void AppendLayerMaterials(
            string shaderName,
            MapShaderDefinition definition,
            bool isOverOpaqueBase,
            TextureManager textureManager,
            List<UnityEngine.Material> materials)
        {
            MapShaderMaterialRules.CollectLayers(definition, m_Layers);

            for (int index = 0; index < m_Layers.Count; index++)
            {
                MapStageMaterialSettings settings = MapShaderMaterialRules.BuildStageSettings(definition, m_Layers[index], index, isOverOpaqueBase);
                // The key holds the layer index and an "o" or "t" suffix, since the same layer
                // gets a different render queue in each case; shader "x", layer 1 over an opaque
                // base is keyed "x|layer1|o".
                UnityEngine.Material material = GetMaterial(
                    shaderName + "|layer" + index + (isOverOpaqueBase ? "|o" : "|t"),
                    settings, textureManager);

                // Failed layers are left out, so later layers move down in the material array
                // while keeping their own queue.
                if (material != null)
                    materials.Add(material);
            }
        }

        private UnityEngine.Material GetMaterial(string cacheKey, MapStageMaterialSettings settings, TextureManager textureManager)
        {
            if (m_Materials.TryGetValue(cacheKey, out UnityEngine.Material cached))
                return cached;

            // Stored even when null, so a stage that failed for a missing shader or texture is not
            // rebuilt for each renderer until ClearCache.
            UnityEngine.Material material = CreateMaterial(cacheKey, settings, textureManager);
            m_Materials[cacheKey] = material;
            return material;
        }

        private UnityEngine.Material CreateMaterial(string materialName, MapStageMaterialSettings settings, TextureManager textureManager)
        {
            UnityEngine.Shader shader = GetShader();
            if (shader == null)
                return null;

            TextureData textureData = textureManager.GetTextureData(settings.Texture);
            if (textureData == null || !textureData.HasTexture())
            {
                // HashSet.Add returns false for a name already present, so each missing texture is
                // warned about once until ClearCache.
                if (m_MissingTextures.Add(settings.Texture))
                    Debug.LogWarning($"[MapShaderMaterialBuilder] Stage texture not found: {settings.Texture} ({materialName})");
                return null;
            }

            var material = new UnityEngine.Material(shader) { name = materialName };

            material.SetTexture(s_BaseMapId, textureData.Texture);
            material.SetColor(s_BaseColorId, settings.Color);
            material.SetFloat(s_SrcBlendId, (float)settings.SrcBlend);
            material.SetFloat(s_DstBlendId, (float)settings.DstBlend);
            // Culling is off for every stage, so surfaces draw from both sides.
            material.SetFloat(s_CullId, (float)CullMode.Off);
            material.renderQueue = settings.RenderQueue;

            // The fallback shader gets only the blend, depth-offset, emission and UV-scale
            // properties below; cutoff, depth write, scroll, rotation, turbulence, wave and fog
            // are not set on it.
            if (m_IsFallbackShader)
            {
                ConfigureFallback(material, settings);
                return material;
            }

            material.SetFloat(s_IntensityId, 1f);
            material.SetFloat(s_CutoffId, settings.AlphaCutoff);
            // Only non-blended stages write depth, so surfaces behind a blended stage still draw.
            material.SetFloat(s_ZWriteId, settings.WritesDepth ? 1f : 0f);
            material.SetFloat(s_ZTestId, (float)CompareFunction.LessEqual);
            material.SetFloat(s_OffsetFactorId, settings.HasDepthOffset ? k_DepthOffset : 0f);
            material.SetFloat(s_OffsetUnitsId, settings.HasDepthOffset ? k_DepthOffset : 0f);

            // Unused vector components are zero-filled; turbulence packs amplitude, phase and
            // frequency into x, y and z.
            material.SetVector(s_UvScaleId, new Vector4(settings.UvScale.x, settings.UvScale.y, 0f, 0f));
            material.SetVector(s_UvScrollId, new Vector4(settings.UvScroll.x, settings.UvScroll.y, 0f, 0f));
            material.SetFloat(s_UvRotateId, settings.UvRotate);
            material.SetVector(s_UvTurbId, new Vector4(settings.UvTurb.x, settings.UvTurb.y, settings.UvTurb.z, 0f));
            // Wave holds base, amplitude, phase and frequency in x to w, read together with the
            // function index.
            material.SetVector(s_WaveId, settings.Wave);
            material.SetFloat(s_WaveFuncId, settings.WaveFunction);

            material.SetFloat(s_FogModeId, (float)settings.FogMode);
            // Materials are always new here, so the keyword only needs enabling, never disabling.
            if (settings.IsEnvironment)
                material.EnableKeyword(k_EnvironmentKeyword);

            return material;
        }

        private static void ConfigureFallback(UnityEngine.Material material, MapStageMaterialSettings settings)
        {
            // The alpha channel uses the same blend factors as colour.
            material.SetFloat(s_SrcBlendAlphaId, (float)settings.SrcBlend);
            material.SetFloat(s_DstBlendAlphaId, (float)settings.DstBlend);
            material.SetFloat(s_ZTestId, (float)CompareFunction.LessEqual);
            material.SetFloat(s_OffsetFactorId, settings.HasDepthOffset ? k_DepthOffset : 0f);
            material.SetFloat(s_OffsetUnitsId, settings.HasDepthOffset ? k_DepthOffset : 0f);
            material.SetFloat(s_EmissionIntensityId, 1f);
            material.SetFloat(s_SoftParticleRangeId, 0f);
            material.SetFloat(s_LightInfluenceId, 0f);
            // Of the tcMods, only the composed scale reaches this shader, through the base map's
            // tiling.
            material.SetTextureScale(s_BaseMapId, settings.UvScale);
        }

        /// <summary>
        /// Resolves and caches the unlit map shader on first use, falling back to the effect
        /// particle shader when it is missing.
        /// </summary>
        private UnityEngine.Shader GetShader()
        {
            if (m_HasSearchedShader)
                return m_Shader;

            m_HasSearchedShader = true;
            m_Shader = UnityEngine.Shader.Find(k_UnlitShaderName);
            if (m_Shader == null)
            {
                m_Shader = UnityEngine.Shader.Find(k_FallbackShaderName);
                // The fallback flag is true only when the fallback shader itself was found; if
                // neither shader exists m_Shader stays null and every material built afterwards is
                // null.
                m_IsFallbackShader = m_Shader != null;
                Debug.LogWarning($"[MapShaderMaterialBuilder] Shader '{k_UnlitShaderName}' not found, using '{k_FallbackShaderName}' (no tcMod/rgbGen wave).");
            }

            return m_Shader;
        }
    }
}
