/*
 * Draws Quake III style effect primitives (sprites, oriented quads, lines, electricity bolts,
 * cylinders and polygons) by appending vertices to per-material batches, and also keeps pools of
 * point lights and model instances. Shader names are registered into integer handles, and each
 * handle's shader holds passes built from map shader stages, with one material and batch per
 * animation frame. In each frame BeginFrame stores the time and a Quake-space view basis, the Add
 * calls convert geometry to Unity space and queue the batches they touch, and EndFrame flushes
 * those batches and then releases lights and models that were not refreshed that frame. Handle 0
 * is reserved as "none" in both the shader and model tables.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Management.MapManagement;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// Source-compatible immediate-mode renderer for Quake III effect primitives. Its public API maps
    /// directly to <c>refexport_t</c> entries consumed by cgame. It retains enough batches to submit
    /// the immutable cgame effect snapshot without per-particle GameObjects.
    /// </summary>
    internal sealed class FxRenderer : IFxRenderer
    {
        /// <summary>
        /// Maximum cylinder segment count, which also sizes m_UpperPoints and m_LowerPoints, so
        /// AddCylinder clamps its segment count to the range 8 to 32.
        /// </summary>
        private const int k_CylinderSegments = 32;
        private const int k_MinCylinderSegments = 8;
        /// <summary>
        /// Distance at which cylinder detail reaches its floor. With a 90 degree FOV, a midpoint
        /// 256 units away gives scale 0.75 and 24 segments, 768 units gives exactly 8, and anything
        /// farther clamps to 8.
        /// </summary>
        private const float k_CylinderDetailDistance = 1024f;
        /// <summary>
        /// Depth passed to ApplyShape for each bolt step. A value of 1 splits each step into three
        /// straight quads.
        /// </summary>
        private const int k_LightningRecursionLevel = 1;
        /// <summary>
        /// Bolt sampling step in world units. A bolt shorter than this draws nothing, because the
        /// DoBoltSeg loop never runs.
        /// </summary>
        private const int k_BoltStep = 20;

        /// <summary>
        /// Texture coordinates for the quad corners, in Quake st space before ToUnityUv flips v.
        /// </summary>
        private static readonly Vector2 s_St00 = new Vector2(0f, 0f);
        private static readonly Vector2 s_St10 = new Vector2(1f, 0f);
        private static readonly Vector2 s_St11 = new Vector2(1f, 1f);
        private static readonly Vector2 s_St01 = new Vector2(0f, 1f);

        private readonly TextureManager m_TextureManager;
        private readonly MapShaderDataLoader m_ShaderData;
        private readonly PrefabManager m_PrefabManager;
        private readonly Transform m_Root;
        private Shader m_ParticleShader;
        /// <summary>
        /// Slot 0 holds null so that handle 0 means "no shader"; GetShader rejects it and
        /// RegisterShader returns it on failure.
        /// </summary>
        private readonly List<FxShader> m_Shaders = new List<FxShader> { null };
        /// <summary>
        /// Case-insensitive cache of name to handle. Failed builds are stored as 0 too, so a broken
        /// shader is built and warned about only once.
        /// </summary>
        private readonly Dictionary<String, Int32> m_ShaderHandles =
            new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// m_AllBatches owns every batch ever created so Dispose can destroy them. m_QueuedBatches
        /// holds only the batches touched since the last EndFrame.
        /// </summary>
        private readonly List<FxBatch> m_AllBatches = new List<FxBatch>();
        private readonly List<FxBatch> m_QueuedBatches = new List<FxBatch>();
        private readonly List<Material> m_Materials = new List<Material>();
        /// <summary>
        /// Three parallel lists indexed by model handle. Slot 0 is marked as already attempted, so
        /// GetModelPrefab never tries to load it.
        /// </summary>
        private readonly List<String> m_ModelKeys = new List<String> { null };
        private readonly List<GameObject> m_ModelPrefabs = new List<GameObject> { null };
        private readonly List<Boolean> m_ModelLoadAttempted = new List<Boolean> { true };
        private readonly Dictionary<String, Int32> m_ModelHandles =
            new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the caller's instance id. Entries are never removed; an expired one just has
        /// its Instance set to null.
        /// </summary>
        private readonly Dictionary<Int32, ModelInstance> m_ModelInstances = new Dictionary<Int32, ModelInstance>();
        /// <summary>
        /// Scratch list so ReleaseUnusedModels does not modify m_ModelInstances while enumerating
        /// it.
        /// </summary>
        private readonly List<Int32> m_ExpiredInstances = new List<Int32>();
        /// <summary>
        /// Inactive model GameObjects waiting for reuse, one stack per model handle.
        /// </summary>
        private readonly Dictionary<Int32, Stack<GameObject>> m_ModelPools = new Dictionary<Int32, Stack<GameObject>>();
        private readonly List<PooledLight> m_Lights = new List<PooledLight>();
        /// <summary>
        /// Scratch rings reused by every AddCylinder call to avoid per-call allocation.
        /// </summary>
        private readonly Vector3[] m_UpperPoints = new Vector3[k_CylinderSegments];
        private readonly Vector3[] m_LowerPoints = new Vector3[k_CylinderSegments];
        /// <summary>
        /// Incremented by each BeginFrame. Lights and model instances record the frame they were
        /// last used and are released when this value moves past it.
        /// </summary>
        private Int32 m_Frame;
        private Single m_FloatTime;
        private Vector3 m_ViewOrigin;
        /// <summary>
        /// View basis in Quake space: axis0 forward, axis1 left (converted from -view.right) and
        /// axis2 up. Sprites are built on axis1 and axis2.
        /// </summary>
        private Vector3 m_ViewAxis0;
        private Vector3 m_ViewAxis1;
        private Vector3 m_ViewAxis2;
        private Single m_FovX = 90f;
        /// <summary>
        /// Random subdivision offsets, rewritten by CreateShape at the start of each ApplyShape
        /// subdivision.
        /// </summary>
        private Vector3 m_Shape1;
        private Vector3 m_Shape2;

        private const string k_ParticleShaderName = "JK2/EffectParticle";
        private static readonly Int32 s_BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly Int32 s_BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly Int32 s_SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly Int32 s_DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly Int32 s_SrcBlendAlphaId = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly Int32 s_DstBlendAlphaId = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly Int32 s_CullId = Shader.PropertyToID("_Cull");
        private static readonly Int32 s_ZTestId = Shader.PropertyToID("_ZTest");
        private static readonly Int32 s_OffsetFactorId = Shader.PropertyToID("_OffsetFactor");
        private static readonly Int32 s_OffsetUnitsId = Shader.PropertyToID("_OffsetUnits");
        private static readonly Int32 s_EmissionIntensityId = Shader.PropertyToID("_EmissionIntensity");
        private static readonly Int32 s_SoftParticleRangeId = Shader.PropertyToID("_SoftParticleRange");
        private static readonly Int32 s_LightInfluenceId = Shader.PropertyToID("_LightInfluence");
        private const Int32 k_MaxLights = 16;
        private const float k_LightIntensity = 2.5f;
        private const float k_SoftParticleRange = 0.02f;
        private const float k_PolygonOffset = -1f;
        /// <summary>
        /// Emission multiplier for DstColor/SrcColor (modulate-2x) blending, applied only when the
        /// project uses linear color space.
        /// </summary>
        private const float k_Modulate2xLinearGain = 2.336f;
        /// <summary>
        /// Transparent render queue. Depth-hack materials use 3100 so they draw after the normal
        /// effect materials.
        /// </summary>
        private const Int32 k_TransparentQueue = 3000;
        private readonly FxRandom m_Random;

        /// <summary>
        /// Builds one pass per stage that has an image, dropping any pass whose material cannot be
        /// made. A name with no shader definition gets a single additive (One, One) fallback stage
        /// that uses the name as its texture and takes its color from the vertices. Returns null
        /// when nothing drawable remains.
        /// </summary>
        private FxShader BuildShader(String shaderName)
        {
            List<FxShaderPass> passes = new List<FxShaderPass>();
            if (m_ShaderData != null && m_ShaderData.TryGetShader(shaderName, out MapShaderDefinition definition) &&
                    definition.Stages != null)
            {
                for (Int32 i = 0; i < definition.Stages.Count; i++)
                {
                    MapShaderStage stage = definition.Stages[i];
                    if (!stage.HasImage)
                    {
                        continue;
                    }
                    FxShaderPass pass = BuildPass(shaderName, stage, definition.PolygonOffset);
                    if (pass != null)
                    {
                        passes.Add(pass);
                    }
                }
            }
            else
            {
                MapShaderStage fallback = new MapShaderStage
                {
                    Texture = shaderName,
                    SrcBlend = BlendMode.One,
                    DstBlend = BlendMode.One,
                    IsBlended = true,
                    RgbGen = "vertex"
                };
                FxShaderPass pass = BuildPass(shaderName, fallback, false);
                if (pass != null)
                {
                    passes.Add(pass);
                }
            }

            // A null result here makes RegisterShader record handle 0 for this name.
            if (passes.Count == 0)
            {
                Debug.LogWarning("[FxRenderer] Effect shader has no drawable stage: " + shaderName);
                return null;
            }
            return new FxShader { Name = shaderName, Passes = passes.ToArray() };
        }

        /// <summary>
        /// Creates one material and one batch per animation frame. A single failed frame makes the
        /// whole pass null, but the materials and batches already created stay in m_Materials and
        /// m_AllBatches until Dispose.
        /// </summary>
        private FxShaderPass BuildPass(String shaderName, MapShaderStage stage, Boolean hasPolygonOffset)
        {
            // Frame lists with zero or one entry fall back to stage.Texture as a single frame.
            Int32 frameCount = stage.Frames != null && stage.Frames.Count > 1 ? stage.Frames.Count : 1;
            Material[] materials = new Material[frameCount];
            FxBatch[] batches = new FxBatch[frameCount];
            for (Int32 i = 0; i < frameCount; i++)
            {
                String textureKey = frameCount > 1 ? stage.Frames[i] : stage.Texture;
                Material material = CreateMaterial(shaderName, textureKey, stage, hasPolygonOffset, false);
                if (material == null)
                {
                    return null;
                }
                materials[i] = material;
                batches[i] = CreateBatch(material);
            }

            FxShaderPass pass = new FxShaderPass
            {
                Stage = stage,
                Frames = materials,
                Batches = batches,
                Frequency = stage.Frequency,
                IsOneShot = stage.IsOneShot,
                HasTcMods = stage.TcMods != null && stage.TcMods.Count > 0,
                ColorGen = ParseColorGen(stage)
            };
            // Alpha generation is parsed after ColorGen because an empty alphaGen defers to it.
            pass.AlphaGen = ParseAlphaGen(stage, pass.ColorGen);
            // A const color is taken only when at least three components are present.
            if (pass.ColorGen == FxColorGen.Const && stage.RgbConst != null && stage.RgbConst.Length >= 3)
            {
                pass.ConstColor = new Color(stage.RgbConst[0], stage.RgbConst[1], stage.RgbConst[2], 1f);
            }
            return pass;
        }

        /// <summary>
        /// Exact, case-sensitive string match. An unrecognised or null rgbGen becomes Identity,
        /// which StageColor renders as white.
        /// </summary>
        private static FxColorGen ParseColorGen(MapShaderStage stage)
        {
            switch (stage.RgbGen)
            {
                case "vertex":
                case "entity":
                case "exactvertex":
                    return FxColorGen.Vertex;
                case "oneminusvertex":
                case "oneminusentity":
                    return FxColorGen.OneMinusVertex;
                case "wave":
                    return FxColorGen.Wave;
                case "const":
                    return FxColorGen.Const;
                default:
                    return FxColorGen.Identity;
            }
        }

        /// <summary>
        /// An explicit but unrecognised alphaGen falls to Identity, which StageColor renders as
        /// fully opaque.
        /// </summary>
        private static FxAlphaGen ParseAlphaGen(MapShaderStage stage, FxColorGen colorGen)
        {
            switch (stage.AlphaGen)
            {
                case "vertex":
                case "entity":
                    return FxAlphaGen.Vertex;
                case "wave":
                    return FxAlphaGen.Wave;
                case "const":
                    return FxAlphaGen.Const;
                case "":
                case null:
                    // Quake's vertexColors[3] is only meaningful for vertex-driven modulation and
                    // normally defaults to opaque for identity, entity, and lighting-specular stages.
                    return colorGen == FxColorGen.Vertex ? FxAlphaGen.Vertex : FxAlphaGen.Identity;
                default:
                    return FxAlphaGen.Identity;
            }
        }

        /// <summary>
        /// Finds the particle shader lazily. If it is missing the call returns null, and the lookup
        /// is repeated on later calls because the field stays null. A missing texture only logs a
        /// warning and binds the black texture, so a material is still returned.
        /// </summary>
        private Material CreateMaterial(String shaderName, String textureKey, MapShaderStage stage,
            Boolean hasPolygonOffset, Boolean isDepthHack)
        {
            if (m_ParticleShader == null)
            {
                m_ParticleShader = Shader.Find(k_ParticleShaderName);
                if (m_ParticleShader == null)
                {
                    Debug.LogError("[FxRenderer] Shader '" + k_ParticleShaderName + "' not found.");
                    return null;
                }
            }

            Texture texture = null;
            TextureData textureData = m_TextureManager?.GetTextureData(textureKey);
            if (textureData != null && textureData.HasTexture())
            {
                texture = textureData.Texture;
            }
            else
            {
                Debug.LogWarning("[FxRenderer] Texture not found: " + textureKey + " (shader " + shaderName + ")");
            }

            Material material = new Material(m_ParticleShader) { name = "Fx_" + textureKey };
            material.SetTexture(s_BaseMapId, texture != null ? texture : Texture2D.blackTexture);
            material.SetColor(s_BaseColorId, Color.white);
            // Stages that are not blended are forced to One/Zero, which writes the texture over
            // whatever is behind it.
            BlendMode src = stage.IsBlended ? stage.SrcBlend : BlendMode.One;
            BlendMode dst = stage.IsBlended ? stage.DstBlend : BlendMode.Zero;
            material.SetFloat(s_SrcBlendId, (Single)src);
            material.SetFloat(s_DstBlendId, (Single)dst);
            material.SetFloat(s_SrcBlendAlphaId, (Single)src);
            material.SetFloat(s_DstBlendAlphaId, (Single)dst);
            material.SetFloat(s_CullId, (Single)CullMode.Off);
            // Depth-hack materials ignore the depth buffer (ZTest Always), so the effect draws
            // over geometry in front of it.
            material.SetFloat(s_ZTestId, (Single)(isDepthHack ? CompareFunction.Always : CompareFunction.LessEqual));
            material.SetFloat(s_OffsetFactorId, hasPolygonOffset ? k_PolygonOffset : 0f);
            material.SetFloat(s_OffsetUnitsId, hasPolygonOffset ? k_PolygonOffset : 0f);
            // Detects the DstColor/SrcColor blend pair so that the gain can make up for linear
            // color space.
            Boolean modulate2X = src == BlendMode.DstColor && dst == BlendMode.SrcColor &&
                                 QualitySettings.activeColorSpace == ColorSpace.Linear;
            material.SetFloat(s_EmissionIntensityId, modulate2X ? k_Modulate2xLinearGain : 1f);
            material.SetFloat(s_LightInfluenceId, 0f);
            // Soft-particle fading applies only to additive (dst One) or standard alpha blending,
            // and never with polygon offset or depth hack.
            Boolean usesSoftParticles = (dst == BlendMode.One ||
                        (src == BlendMode.SrcAlpha && dst == BlendMode.OneMinusSrcAlpha)) &&
                    !hasPolygonOffset && !isDepthHack;
            material.SetFloat(s_SoftParticleRangeId, usesSoftParticles ? k_SoftParticleRange : 0f);
            material.renderQueue = k_TransparentQueue + (isDepthHack ? 100 : 0);
            // Tracked so Dispose can destroy the material.
            m_Materials.Add(material);
            return material;
        }

        private FxBatch CreateBatch(Material material)
        {
            FxBatch batch = new FxBatch(material);
            m_AllBatches.Add(batch);
            return batch;
        }

        /// <summary>
        /// Picks the animation frame for tessShaderTime and returns that frame's batch, queuing it
        /// for EndFrame the first time it is used in a frame. Depth-hack variants are created
        /// lazily per frame index, with no polygon offset.
        /// </summary>
        private FxBatch GetBatch(FxShader shader, FxShaderPass pass, Single tessShaderTime, Boolean depthHack)
        {
            Int32 frameIndex = FxShaderMath.AnimationFrame(tessShaderTime, pass.Frequency,
                pass.Frames.Length, pass.IsOneShot);
            FxBatch batch;

            if (depthHack)
            {
                pass.DepthHackFrames ??= new Material[pass.Frames.Length];
                pass.DepthHackBatches ??= new FxBatch[pass.Frames.Length];
                if (pass.DepthHackBatches[frameIndex] == null)
                {
                    // For a pass from RegisterMaterial, Stage.Texture is the shader name, so its
                    // depth-hack variant is built from the particle shader and a texture of that
                    // name rather than from the registered material.
                    String textureKey = pass.Frames.Length > 1 ? pass.Stage.Frames[frameIndex] : pass.Stage.Texture;
                    Material material = CreateMaterial(shader.Name, textureKey, pass.Stage, false, true);
                    pass.DepthHackFrames[frameIndex] = material;
                    pass.DepthHackBatches[frameIndex] = CreateBatch(material);
                }
                batch = pass.DepthHackBatches[frameIndex];
            }
            else
            {
                batch = pass.Batches[frameIndex];
            }

            // IsQueued keeps a batch from being added to m_QueuedBatches twice in one frame.
            if (!batch.IsQueued)
            {
                batch.IsQueued = true;
                m_QueuedBatches.Add(batch);
            }
            return batch;
        }

        /// <summary>
        /// Applies the pass's color generator first, then overwrites alpha. Example: OneMinusVertex
        /// with input (200,100,0,128) gives (55,155,255,128), and then Identity alpha sets a to
        /// 255. Wave values are clamped to 0..1 and truncated, so 0.5 becomes 127.
        /// </summary>
        private static Color32 StageColor(FxShaderPass pass, Color32 rgba, Single tessShaderTime)
        {
            Color32 color;
            switch (pass.ColorGen)
            {
                case FxColorGen.Vertex:
                    color = rgba;
                    break;
                case FxColorGen.OneMinusVertex:
                    color = new Color32((Byte)(255 - rgba.r), (Byte)(255 - rgba.g), (Byte)(255 - rgba.b), rgba.a);
                    break;
                case FxColorGen.Wave:
                    Single value = Mathf.Clamp01(FxShaderMath.EvalWaveForm(pass.Stage.RgbWave, tessShaderTime));
                    Byte wave = (Byte)(255f * value);
                    color = new Color32(wave, wave, wave, 255);
                    break;
                case FxColorGen.Const:
                    color = pass.ConstColor;
                    break;
                default:
                    color = new Color32(255, 255, 255, 255);
                    break;
            }

            switch (pass.AlphaGen)
            {
                case FxAlphaGen.Vertex:
                    color.a = rgba.a;
                    break;
                case FxAlphaGen.Wave:
                    color.a = (Byte)(255f *
                        Mathf.Clamp01(FxShaderMath.EvalWaveForm(pass.Stage.AlphaWave, tessShaderTime)));
                    break;
                case FxAlphaGen.Const:
                    // Const alpha reads AlphaWave.Base and falls back to 1 when there is no wave.
                    color.a = (Byte)(255f * Mathf.Clamp01(pass.Stage.AlphaWave?.Base ?? 1f));
                    break;
                default:
                    color.a = 255;
                    break;
            }
            return color;
        }

        /// <summary>
        /// Builds a camera-facing quad of half-size radius from the view's left and up axes. A
        /// rotation in degrees turns both axes within the view plane; at 90 degrees, left becomes
        /// -radius times up and up becomes radius times left.
        /// </summary>
        public void AddSprite(Int32 shader, Single shaderTime, Vector3 origin, Single radius, Single rotation,
            Color32 rgba, Boolean depthHack)
        {
            FxShader resolved = GetShader(shader);
            if (resolved == null)
            {
                return;
            }

            Vector3 left;
            Vector3 up;
            // An exact-zero rotation skips the trigonometry.
            if (rotation == 0f)
            {
                left = m_ViewAxis1 * radius;
                up = m_ViewAxis2 * radius;
            }
            else
            {
                Single angle = Mathf.PI * rotation / 180f;
                Single sin = Mathf.Sin(angle);
                Single cos = Mathf.Cos(angle);
                left = m_ViewAxis1 * (cos * radius) + -sin * radius * m_ViewAxis2;
                up = m_ViewAxis2 * (cos * radius) + sin * radius * m_ViewAxis1;
            }
            AddQuadStamp(resolved, shaderTime, origin, left, up, rgba, depthHack);
        }

        /// <summary>
        /// Same as AddSprite, but the quad lies in the plane perpendicular to normal, using a basis
        /// from MakeNormalVectors instead of the view axes.
        /// </summary>
        public void AddOrientedQuad(Int32 shader, Single shaderTime, Vector3 origin, Vector3 normal,
            Single radius, Single rotation, Color32 rgba, Boolean depthHack)
        {
            FxShader resolved = GetShader(shader);
            if (resolved == null)
            {
                return;
            }

            FxMath.MakeNormalVectors(normal, out Vector3 left, out Vector3 up);
            if (rotation == 0f)
            {
                left *= radius;
                up *= radius;
            }
            else
            {
                Single angle = Mathf.PI * rotation / 180f;
                Single sin = Mathf.Sin(angle);
                Single cos = Mathf.Cos(angle);
                // newLeft is held in a temporary so the rotated up below is still computed from
                // the unrotated left.
                Vector3 newLeft = left * (cos * radius) + -sin * radius * up;
                up = up * (cos * radius) + sin * radius * left;
                left = newLeft;
            }
            AddQuadStamp(resolved, shaderTime, origin, left, up, rgba, depthHack);
        }

        /// <summary>
        /// Draws a line as a strip 2 times radius wide. Its width axis is perpendicular to the
        /// plane through the view origin, start and end, so the strip faces the camera.
        /// </summary>
        public void AddLine(Int32 shader, Single shaderTime, Vector3 start, Vector3 end, Single radius,
            Color32 rgba, Boolean depthHack)
        {
            FxShader resolved = GetShader(shader);
            if (resolved == null)
            {
                return;
            }

            Vector3 right = Vector3.Cross(start - m_ViewOrigin, end - m_ViewOrigin);
            FxMath.VectorNormalize(ref right);
            DoLine2(resolved, shaderTime, start, end, right, radius, radius, rgba, depthHack);
        }

        /// <summary>
        /// growPercent sets how much of the bolt is drawn: 0.5 on a 100 unit span ends it 50 units
        /// from start. The seed is copied into DoBoltSeg, so the same seed repeats the step
        /// deviations, while the subdivision shapes come from m_Random.
        /// </summary>
        public void AddElectricity(Int32 shader, Single shaderTime, Vector3 start, Vector3 end, Single radius,
            Single chaos, Int32 seed, Boolean tapered, Single growPercent, Color32 rgba, Boolean depthHack)
        {
            FxShader resolved = GetShader(shader);
            if (resolved == null)
            {
                return;
            }
            Vector3 direction = end - start;
            Single totalLength = FxMath.VectorNormalize(ref direction);
            Vector3 subEnd = start + growPercent * totalLength * direction;
            Vector3 right = Vector3.Cross(start - m_ViewOrigin, subEnd - m_ViewOrigin);
            FxMath.VectorNormalize(ref right);
            DoBoltSeg(resolved, shaderTime, start, subEnd, right, radius, chaos, seed,
                tapered, rgba, depthHack);
        }

        /// <summary>
        /// Chooses a segment count from the view distance, weighted by FOV, then builds two rings
        /// by rotating radius vectors around normal and joins neighbouring ring points with quads.
        /// </summary>
        public void AddCylinder(Int32 shader, Single shaderTime, Vector3 bottom, Vector3 top, Vector3 normal,
            Single bottomRadius, Single topRadius, Color32 rgba, Boolean depthHack)
        {
            FxShader resolved = GetShader(shader);
            if (resolved == null)
            {
                return;
            }

            Vector3 visibleDelta = (bottom + top) * 0.5f - m_ViewOrigin;
            Single distance = visibleDelta.magnitude * (m_FovX / 90f);
            Single scale = 1f - distance / k_CylinderDetailDistance;
            Int32 segments = Mathf.Clamp((Int32)(k_CylinderSegments * scale), k_MinCylinderSegments,
                k_CylinderSegments);
            FxMath.MakeNormalVectors(normal, out Vector3 tangentRight, out Vector3 tangentUp);
            Vector3 right = tangentUp * bottomRadius;
            tangentUp *= topRadius;
            // scale is reused as the degree step per segment; 24 segments gives 15 degrees.
            scale = 360f / segments;
            for (Int32 i = 0; i < segments; i++)
            {
                m_UpperPoints[i] = FxMath.RotatePointAroundVector(normal, tangentUp, scale * i) + bottom;
                m_LowerPoints[i] = FxMath.RotatePointAroundVector(normal, right, scale * i) + top;
            }

            // scale is reused as the u step. v is 1 on the m_UpperPoints ring and 0 on the other
            // ring. The last quad wraps its points back to index 0 while u still reaches 1.0.
            scale = 1f / segments;
            for (Int32 i = 0; i < segments; i++)
            {
                Int32 next = i + 1 < segments ? i + 1 : 0;
                AddQuad(resolved, shaderTime, rgba, depthHack,
                    m_UpperPoints[i], new Vector2(scale * i, 1f),
                    m_LowerPoints[i], new Vector2(scale * i, 0f),
                    m_LowerPoints[next], new Vector2(scale * (i + 1), 0f),
                    m_UpperPoints[next], new Vector2(scale * (i + 1), 1f),
                    false);
            }
        }

        /// <summary>
        /// Fan-triangulates a convex polygon into every queued pass. A count of 5 gives triangles
        /// (0,1,2), (0,2,3) and (0,3,4). Fewer than three vertices draws nothing, verts and st must
        /// hold at least count entries, and depth hack is never used.
        /// </summary>
        public void AddPoly(Int32 shader, Single shaderTime, Vector3[] verts, Vector2[] st,
            Int32 count, Color32 rgba)
        {
            FxShader resolved = GetShader(shader);
            if (resolved == null || count < 3)
            {
                return;
            }

            // Shader time is measured from the effect's own start time, so animation and waves
            // restart for each effect.
            Single tessShaderTime = m_FloatTime - shaderTime;
            for (Int32 passIndex = 0; passIndex < resolved.Passes.Length; passIndex++)
            {
                FxShaderPass pass = resolved.Passes[passIndex];
                FxBatch batch = GetBatch(resolved, pass, tessShaderTime, false);
                Color32 color = StageColor(pass, rgba, tessShaderTime);
                Int32 firstVertex = batch.VertexCount;
                for (Int32 i = 0; i < count; i++)
                {
                    batch.AddVertex(FxMath.ToUnityPoint(verts[i]), ToUnityUv(pass, st[i], tessShaderTime), color);
                }
                for (Int32 i = 0; i < count - 2; i++)
                {
                    batch.AddTriangle(firstVertex, firstVertex + i + 1, firstVertex + i + 2);
                }
            }
        }

        /// <summary>
        /// Out-of-range handles and handle 0 give null, and every Add method then silently draws
        /// nothing.
        /// </summary>
        private FxShader GetShader(Int32 shader)
        {
            if (shader <= 0 || shader >= m_Shaders.Count)
            {
                return null;
            }
            return m_Shaders[shader];
        }

        /// <summary>
        /// Corners go in the order left-up, right-up, right-down, left-down, with st from (0,0) to
        /// (0,1).
        /// </summary>
        private void AddQuadStamp(FxShader shader, Single shaderTime, Vector3 origin, Vector3 left, Vector3 up,
            Color32 rgba, Boolean depthHack)
        {
            AddQuad(shader, shaderTime, rgba, depthHack,
                origin + left + up, s_St00,
                origin - left + up, s_St10,
                origin - left - up, s_St11,
                origin + left - up, s_St01,
                true);
        }

        /// <summary>
        /// Builds a quad whose half-width is spanWidth at start and spanWidth2 at end, which lets
        /// bolt pieces taper.
        /// </summary>
        private void DoLine2(FxShader shader, Single shaderTime, Vector3 start, Vector3 end, Vector3 up,
            Single spanWidth, Single spanWidth2, Color32 rgba, Boolean depthHack)
        {
            AddLineQuad(shader, shaderTime, rgba, depthHack,
                start + spanWidth * up, start - spanWidth * up,
                end + spanWidth2 * up, end - spanWidth2 * up);
        }

        /// <summary>
        /// v0 and v1 straddle start and v2 and v3 straddle end, so u runs across the width and v
        /// runs along the length. Triangles (0,1,2) and (2,1,3) share the v1 to v2 diagonal.
        /// </summary>
        private void AddLineQuad(FxShader shader, Single shaderTime, Color32 rgba, Boolean depthHack,
            Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3)
        {
            Single tessShaderTime = m_FloatTime - shaderTime;
            for (Int32 passIndex = 0; passIndex < shader.Passes.Length; passIndex++)
            {
                FxShaderPass pass = shader.Passes[passIndex];
                FxBatch batch = GetBatch(shader, pass, tessShaderTime, depthHack);
                Color32 color = StageColor(pass, rgba, tessShaderTime);
                Int32 i0 = batch.AddVertex(FxMath.ToUnityPoint(v0), ToUnityUv(pass, s_St00, tessShaderTime), color);
                Int32 i1 = batch.AddVertex(FxMath.ToUnityPoint(v1), ToUnityUv(pass, s_St10, tessShaderTime), color);
                Int32 i2 = batch.AddVertex(FxMath.ToUnityPoint(v2), ToUnityUv(pass, s_St01, tessShaderTime), color);
                Int32 i3 = batch.AddVertex(FxMath.ToUnityPoint(v3), ToUnityUv(pass, s_St11, tessShaderTime), color);
                batch.AddTriangle(i0, i1, i2);
                batch.AddTriangle(i2, i1, i3);
            }
        }

        /// <summary>
        /// Stamps split along the v1 to v3 diagonal to fit their corner order. Cylinder quads use
        /// (0,1,2) and (2,3,0).
        /// </summary>
        private void AddQuad(FxShader shader, Single shaderTime, Color32 rgba, Boolean depthHack,
            Vector3 v0, Vector2 st0, Vector3 v1, Vector2 st1, Vector3 v2, Vector2 st2, Vector3 v3, Vector2 st3,
            Boolean isStamp)
        {
            Single tessShaderTime = m_FloatTime - shaderTime;
            for (Int32 passIndex = 0; passIndex < shader.Passes.Length; passIndex++)
            {
                FxShaderPass pass = shader.Passes[passIndex];
                FxBatch batch = GetBatch(shader, pass, tessShaderTime, depthHack);
                Color32 color = StageColor(pass, rgba, tessShaderTime);
                Int32 i0 = batch.AddVertex(FxMath.ToUnityPoint(v0), ToUnityUv(pass, st0, tessShaderTime), color);
                Int32 i1 = batch.AddVertex(FxMath.ToUnityPoint(v1), ToUnityUv(pass, st1, tessShaderTime), color);
                Int32 i2 = batch.AddVertex(FxMath.ToUnityPoint(v2), ToUnityUv(pass, st2, tessShaderTime), color);
                Int32 i3 = batch.AddVertex(FxMath.ToUnityPoint(v3), ToUnityUv(pass, st3, tessShaderTime), color);
                if (isStamp)
                {
                    batch.AddTriangle(i0, i1, i3);
                    batch.AddTriangle(i3, i1, i2);
                }
                else
                {
                    batch.AddTriangle(i0, i1, i2);
                    batch.AddTriangle(i2, i3, i0);
                }
            }
        }

        /// <summary>
        /// Texture-coordinate modifiers run in Quake st space before v is flipped for Unity.
        /// </summary>
        private static Vector2 ToUnityUv(FxShaderPass pass, Vector2 st, Single tessShaderTime)
        {
            if (pass.HasTcMods)
            {
                st = FxShaderMath.ApplyTcMods(pass.Stage, st, tessShaderTime);
            }
            return new Vector2(st.x, 1f - st.y);
        }

        /// <summary>
        /// Jitters the two subdivision fractions around 0.66 and 0.33. Shape1 y and z sit around
        /// 0.07, and Shape2 y and z mirror them with a jitter scaled by 0.02, which pushes the
        /// second point to the opposite side.
        /// </summary>
        private void CreateShape()
        {
            m_Shape1 = new Vector3(0.66f + m_Random.crandom() * 0.1f,
                        0.07f + m_Random.crandom() * 0.025f,
                        0.07f + m_Random.crandom() * 0.025f);
            m_Shape2 = new Vector3(0.33f + m_Random.crandom() * 0.1f,
                        -m_Shape1.y + m_Random.crandom() * k_SoftParticleRange,
                        -m_Shape1.z + m_Random.crandom() * k_SoftParticleRange);
        }

        /// <summary>
        /// Splits a segment into three sub-beams (start to mid, smallMid to mid, smallMid to end)
        /// at each level, so depth n draws 3 to the power n quads. Radii blend two-thirds and
        /// one-third between the end radii. At depth zero the segment is drawn straight.
        /// </summary>
        private void ApplyShape(FxShader shader, Single shaderTime, Vector3 start, Vector3 end,
            Vector3 right, Single sradius, Single eradius, Int32 count, Color32 rgba, Boolean depthHack)
        {
            if (count < 1)
            {
                DoLine2(shader, shaderTime, start, end, right, sradius, eradius, rgba, depthHack);
                return;
            }
            CreateShape();
            Vector3 startDirection = end - start;
            // 70 percent of the segment length scales the sideways offsets, so longer segments
            // bend further.
            Single startLength = FxMath.VectorNormalize(ref startDirection) * 0.7f;
            FxMath.MakeNormalVectors(startDirection, out Vector3 up, out Vector3 right2);
            //
            // Create a "mid" point from the original start point
            //
            Single scale = m_Shape1.x;
            // With scale 0.66, mid sits 34 percent of the way from start toward end before the
            // sideways offset is added.
            Vector3 mid = start * scale + (1.0f - scale) * end + startLength * m_Shape1.y * up +
                          startLength * m_Shape1.z * right2;
            Single radius3 = sradius * 0.666f + eradius * 0.333f;
            Single radius4 = sradius * 0.333f + eradius * 0.666f;

            ApplyShape(shader, shaderTime, start, mid, right, sradius, radius3, count - 1, rgba, depthHack);
            //
            // Split this into two seperate segments
            // All the midpoints get pushed around some
            //
            scale = m_Shape2.x;
            Vector3 smallMid = start * scale + (1.0f - scale) * end + startLength * m_Shape2.y * up +
                               startLength * m_Shape2.z * right2;
            //
            // then make two seperate beams
            //
            ApplyShape(shader, shaderTime, smallMid, mid, right, radius3, radius4, count - 1, rgba, depthHack);
            ApplyShape(shader, shaderTime, smallMid, end, right, radius4, eradius, count - 1, rgba, depthHack);
        }

        /// <summary>
        /// Walks from start to end in 20 unit steps, adding a random deviation at each step.
        /// percent1 becomes 1 when the next step would pass the end, so the last piece lands
        /// exactly on end. For length 50, steps fall at 20 (percent1 0.4) and 40 (percent1 1.0).
        /// </summary>
        private void DoBoltSeg(FxShader shader, Single shaderTime, Vector3 start, Vector3 end, Vector3 right,
            Single radius, Single chaos, Int32 seed, Boolean tapered, Color32 rgba, Boolean depthHack)
        {
            Vector3 vec = end - start;
            float length = FxMath.VectorNormalize(ref vec);
            FxMath.MakeNormalVectors(vec, out Vector3 newX, out Vector3 newY);
            Vector3 lastPos = start;
            Vector3 subPointOldVal = new Vector3(10f, 10f, 10f);
            Single scale1 = radius, scale2 = radius, percent = 0f;

            float len;
            for (len = k_BoltStep; len <= length; len += k_BoltStep)
            {
                var percent1 = (len + k_BoltStep > length ? 1.0f : len / length);

                // Get the deviation offset
                Vector3 point = vec * (FxRandom.Q_crandom(ref seed) * 3.0f);
                point += FxRandom.Q_crandom(ref seed) * 7.0f * chaos * newX;
                point += FxRandom.Q_crandom(ref seed) * 7.0f * chaos * newY;

                // Make it an incremental offset
                subPointOldVal += point;
                // Interpolate between its destination and start to get the adjusting factor
                // end factor * percentOfStart + start  factor * percentOfEnd
                Vector3 subEnd = (start + subPointOldVal) * (1.0f - percent1) + percent1 * end;

                // Taper follows 1 minus p squared: at percent 0.4 the width is 0.84 times radius.
                if (tapered)    // Taper the sub-divided bolt
                {
                    scale1 = radius * (1f - percent * percent);
                    scale2 = radius * (1f - percent1 * percent1);
                }

                // Each piece runs from the new point back to the previous one, with scale2 at the
                // new end and scale1 at the old end.
                ApplyShape(shader, shaderTime, subEnd, lastPos, right, scale2, scale1, k_LightningRecursionLevel,
                    rgba, depthHack);

                lastPos = subEnd;
                percent = percent1;
            }
        }

        /// <summary>
        /// The texture manager, shader data and prefab manager may be null, since their uses are
        /// guarded. The random source is used without a check when electricity is drawn.
        /// </summary>
        public FxRenderer(TextureManager textureManager, MapShaderDataLoader shaderData,
            PrefabManager prefabManager, FxRandom random, Transform root)
        {
            m_TextureManager = textureManager;
            m_ShaderData = shaderData;
            m_PrefabManager = prefabManager;
            m_Random = random;
            m_Root = root;
        }

        /// <summary>
        /// Number of distinct batches touched since the last EndFrame.
        /// </summary>
        public Int32 QueuedBatchCount => m_QueuedBatches.Count;

        /// <summary>
        /// Must come before the frame's Add calls, because it advances m_Frame, which EndFrame uses
        /// to release lights and models. A null view keeps the previous view basis.
        /// </summary>
        public void BeginFrame(Transform view, Single fieldOfViewX, Single floatTime)
        {
            m_Frame++;
            m_FloatTime = floatTime;
            m_FovX = fieldOfViewX;
            if (view != null)
            {
                m_ViewOrigin = FxMath.ToQuakePoint(view.position);
                m_ViewAxis0 = FxMath.ToQuakeDirection(view.forward);
                m_ViewAxis1 = FxMath.ToQuakeDirection(-view.right);
                m_ViewAxis2 = FxMath.ToQuakeDirection(view.up);
            }
        }

        /// <summary>
        /// Flushes batches before releasing resources. Lights and models that were not re-added
        /// since BeginFrame are disabled or returned to the pool.
        /// </summary>
        public void EndFrame()
        {
            for (Int32 i = 0; i < m_QueuedBatches.Count; i++)
            {
                m_QueuedBatches[i].Flush();
            }
            m_QueuedBatches.Clear();
            ReleaseUnusedLights();
            ReleaseUnusedModels();
        }

        /// <summary>
        /// Destroys batches and owned materials and resets the shader table to its placeholder, so
        /// shader handles from before no longer match. Lights, model pools and model registrations
        /// are left untouched.
        /// </summary>
        public void Dispose()
        {
            for (Int32 i = 0; i < m_AllBatches.Count; i++)
            {
                m_AllBatches[i].Destroy();
            }
            for (Int32 i = 0; i < m_Materials.Count; i++)
            {
                UnityEngine.Object.Destroy(m_Materials[i]);
            }
            m_AllBatches.Clear();
            m_QueuedBatches.Clear();
            m_Materials.Clear();
            m_Shaders.Clear();
            m_Shaders.Add(null);
            m_ShaderHandles.Clear();
        }

        /// <summary>
        /// Empty names give 0. Lookups hit the cache first, including cached failures, so
        /// BuildShader runs at most once per name.
        /// </summary>
        public Int32 RegisterShader(String shaderName)
        {
            if (String.IsNullOrEmpty(shaderName))
            {
                return 0;
            }
            if (m_ShaderHandles.TryGetValue(shaderName, out Int32 existingShader))
            {
                return existingShader;
            }

            FxShader shader = BuildShader(shaderName);
            Int32 handle = 0;
            if (shader != null)
            {
                handle = m_Shaders.Count;
                m_Shaders.Add(shader);
            }
            m_ShaderHandles[shaderName] = handle;
            return handle;
        }

        /// <summary>
        /// Wraps a caller-owned material as a one-pass shader with vertex color and alpha. The
        /// material is not added to m_Materials, so Dispose does not destroy it. A name whose
        /// earlier build failed (handle 0) is replaced, while an existing valid handle is returned
        /// as it is and the new material is ignored.
        /// </summary>
        public Int32 RegisterMaterial(String shaderName, Material material)
        {
            if (material == null || String.IsNullOrEmpty(shaderName))
            {
                return 0;
            }
            if (m_ShaderHandles.TryGetValue(shaderName, out Int32 existingHandle) && existingHandle != 0)
            {
                return existingHandle;
            }

            FxShaderPass pass = new FxShaderPass
            {
                Stage = new MapShaderStage { Texture = shaderName },
                Frames = new[] { material },
                Batches = new[] { CreateBatch(material) },
                ColorGen = FxColorGen.Vertex,
                AlphaGen = FxAlphaGen.Vertex
            };
            Int32 shaderHandle = m_Shaders.Count;
            m_Shaders.Add(new FxShader { Name = shaderName, Passes = new[] { pass } });
            m_ShaderHandles[shaderName] = shaderHandle;
            return shaderHandle;
        }

        /// <summary>
        /// Paths are normalized to forward slashes and lower case before lookup. Only a handle is
        /// reserved here; the prefab loads on first AddModel.
        /// </summary>
        public Int32 RegisterModel(String modelPath)
        {
            if (String.IsNullOrEmpty(modelPath))
            {
                return 0;
            }
            String key = modelPath.Replace('\\', '/').ToLowerInvariant();
            if (m_ModelHandles.TryGetValue(key, out Int32 existingModel))
            {
                return existingModel;
            }

            Int32 handle = m_ModelKeys.Count;
            m_ModelKeys.Add(key);
            m_ModelPrefabs.Add(null);
            m_ModelLoadAttempted.Add(false);
            m_ModelHandles[key] = handle;
            return handle;
        }

        /// <summary>
        /// Reuses the pooled light owned by lightId, or takes a free one. Once 16 lights are in
        /// use, further ids are dropped for that frame. Range is radius times 0.0254, so 200 gives
        /// 5.08. Each channel is clamped to 0..1.
        /// </summary>
        public void AddLight(Int32 lightId, Vector3 origin, Single radius, Single red, Single green, Single blue)
        {
            if (radius <= 0f || !DynamicLights.IsEnabled)
            {
                return;
            }
            PooledLight pooled = FindLight(lightId);
            if (pooled == null)
            {
                return;
            }
            pooled.OwnerId = lightId;
            pooled.LastFrame = m_Frame;
            Light light = pooled.Light;
            light.transform.position = FxMath.ToUnityPoint(origin);
            light.range = radius * 0.0254f;
            light.color = new Color(Mathf.Clamp01(red), Mathf.Clamp01(green), Mathf.Clamp01(blue));
            if (!light.enabled)
            {
                light.enabled = true;
            }
        }

        /// <summary>
        /// Reuses the instance record for instanceId and swaps the pooled GameObject when the model
        /// handle changes. Stamping LastFrame keeps the instance active through EndFrame.
        /// </summary>
        public void AddModel(Int32 instanceId, Int32 model, Vector3 origin, Vector3 axis0, Vector3 axis1,
            Vector3 axis2, Color32 rgba)
        {
            GameObject prefab = GetModelPrefab(model);
            if (prefab == null)
            {
                return;
            }
            if (!m_ModelInstances.TryGetValue(instanceId, out ModelInstance instance))
            {
                instance = new ModelInstance();
                m_ModelInstances[instanceId] = instance;
            }
            if (instance.Instance == null || instance.Model != model)
            {
                ReturnModel(instance);
                instance.Instance = RentModel(model, prefab);
                instance.Model = model;
            }
            instance.LastFrame = m_Frame;
            ApplyModelTransform(instance.Instance.transform, origin, axis0, axis1, axis2);
        }

        /// <summary>
        /// Negated axis1 becomes forward and axis2 becomes up. Scale comes from the axis lengths,
        /// so axes of lengths 2, 1 and 1 give scale (2,1,1). With a zero-length axis1 or axis2 the
        /// previous rotation is kept.
        /// </summary>
        private static void ApplyModelTransform(Transform transform, Vector3 origin, Vector3 axis0, Vector3 axis1,
            Vector3 axis2)
        {
            Vector3 forward = -FxMath.ToUnityDirection(axis1);
            Vector3 up = FxMath.ToUnityDirection(axis2);
            Single scaleX = axis0.magnitude;
            Single scaleZ = axis2.magnitude;
            Single scaleY = axis1.magnitude;
            transform.position = FxMath.ToUnityPoint(origin);
            if (scaleY > 0f && scaleZ > 0f)
            {
                transform.rotation = Quaternion.LookRotation(forward, up);
            }
            transform.localScale = new Vector3(scaleX, scaleZ, scaleY);
        }

        /// <summary>
        /// Loading is tried only once per handle. A failed load stays null, so AddModel keeps
        /// ignoring that model.
        /// </summary>
        private GameObject GetModelPrefab(Int32 model)
        {
            if (model <= 0 || model >= m_ModelKeys.Count)
            {
                return null;
            }
            if (!m_ModelLoadAttempted[model])
            {
                m_ModelLoadAttempted[model] = true;
                m_ModelPrefabs[model] = m_PrefabManager?.LoadPrefab<GameObject>(m_ModelKeys[model]);
            }
            return m_ModelPrefabs[model];
        }

        /// <summary>
        /// A pooled object is reactivated as it is. Only a freshly instantiated one is named and
        /// textured.
        /// </summary>
        private GameObject RentModel(Int32 model, GameObject prefab)
        {
            if (m_ModelPools.TryGetValue(model, out Stack<GameObject> pool) && pool.Count > 0)
            {
                GameObject pooled = pool.Pop();
                pooled.SetActive(true);
                return pooled;
            }

            GameObject instance = UnityEngine.Object.Instantiate(prefab, m_Root);
            instance.name = "FxModel_" + m_ModelKeys[model];
            PrefabTextureApplier.ApplyTextures(instance, m_ModelKeys[model]);
            return instance;
        }

        /// <summary>
        /// The record stays in m_ModelInstances with a null Instance, so a later AddModel with the
        /// same id rents again.
        /// </summary>
        private void ReturnModel(ModelInstance instance)
        {
            if (instance.Instance == null)
            {
                return;
            }

            instance.Instance.SetActive(false);
            if (!m_ModelPools.TryGetValue(instance.Model, out Stack<GameObject> pool))
            {
                pool = new Stack<GameObject>();
                m_ModelPools[instance.Model] = pool;
            }
            pool.Push(instance.Instance);
            instance.Instance = null;  
        }

        /// <summary>
        /// Expired ids are collected first and returned afterwards, because ReturnModel changes
        /// records during the pass.
        /// </summary>
        private void ReleaseUnusedModels()
        {
            if (m_ModelInstances.Count == 0)
            {
                return;
            }
            m_ExpiredInstances.Clear();
            foreach (KeyValuePair<Int32, ModelInstance> pair in m_ModelInstances)
            {
                if (pair.Value.LastFrame != m_Frame && pair.Value.Instance != null)
                {
                    m_ExpiredInstances.Add(pair.Key);
                }
            }
            for (Int32 i = 0; i < m_ExpiredInstances.Count; i++)
            {
                ReturnModel(m_ModelInstances[m_ExpiredInstances[i]]);
            }
        }

        /// <summary>
        /// Prefers the light already owned by lightId, then the first free one (OwnerId 0), and
        /// creates a new disabled light only while fewer than 16 exist. Returns null when all are
        /// taken. Note that a lightId of 0 matches the first free light.
        /// </summary>
        private PooledLight FindLight(Int32 lightId)
        {
            PooledLight free = null;
            for (Int32 i = 0; i < m_Lights.Count; i++)
            {
                PooledLight candidate = m_Lights[i];
                if (candidate.OwnerId == lightId)
                {
                    return candidate;
                }
                if (candidate.OwnerId == 0 && free == null)
                {
                    free = candidate;
                }
            }
            if (free != null || m_Lights.Count >= k_MaxLights)
            {
                return free;
            }

            GameObject go = new GameObject("FxLight");
            go.transform.SetParent(m_Root, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.intensity = k_LightIntensity;
            light.enabled = false;
            var pooled = new PooledLight { Light = light };
            m_Lights.Add(pooled);
            return pooled;
        }

        /// <summary>
        /// Frees every owned light that was not updated this frame and disables it so it stops
        /// lighting the scene.
        /// </summary>
        private void ReleaseUnusedLights()
        {
            for (Int32 i = 0; i < m_Lights.Count; i++)
            {
                PooledLight pooled = m_Lights[i];
                if (pooled.OwnerId != 0 && pooled.LastFrame != m_Frame)
                {
                    pooled.OwnerId = 0;
                    pooled.Light.enabled = false;
                }
            }
        }

        /// <summary>
        /// OwnerId 0 marks a light as free; LastFrame records the frame it was last used in.
        /// </summary>
        private sealed class PooledLight
        {
            public Light Light;
            public Int32 OwnerId;
            public Int32 LastFrame;
        }

        /// <summary>
        /// Links a caller instance id to its rented GameObject, the model handle it was rented for,
        /// and the frame it was last drawn in.
        /// </summary>
        private sealed class ModelInstance
        {
            public GameObject Instance;
            public Int32 Model;
            public Int32 LastFrame;
        }
    }
}
