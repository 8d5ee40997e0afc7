/*
 * Turns gameplay requests for impacts, explosions, marks, glass, debris and looping effects into
 * calls on a lazily built effect system that works in Quake units. The spawn and play methods
 * first go through EnsureSystem, which on first use builds the FxSystem, FxRenderer, UnityFxWorld
 * and an FxRunner component on a persistent GameObject, and on later calls only advances the
 * runner's frame. Positions and directions are converted with FxMath before they are handed on,
 * and lengths are divided by k_QuakeUnitsToMeters. Materials are built on demand and kept in one
 * case-insensitive cache. ClearCache destroys the runner and those materials and drops the system
 * references, so the next call rebuilds everything from scratch.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.EffectManagement;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.SoundManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    public class EffectFactory
    {
        /// <summary>
        /// Shader property ids are resolved once per type and shared by every material this class
        /// configures.
        /// </summary>
        private static readonly int s_BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int s_BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int s_SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int s_DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int s_SrcBlendAlphaId = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly int s_DstBlendAlphaId = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly int s_CullId = Shader.PropertyToID("_Cull");
        private static readonly int s_EmissionIntensityId = Shader.PropertyToID("_EmissionIntensity");
        private static readonly int s_SoftParticleRangeId = Shader.PropertyToID("_SoftParticleRange");
        private static readonly int s_LightInfluenceId = Shader.PropertyToID("_LightInfluence");
        /// <summary>
        /// Meters per Quake unit, which is one inch. Dividing a Unity length by it gives Quake
        /// units, so 1 m becomes about 39.37 units.
        /// </summary>
        private const float k_QuakeUnitsToMeters = 0.0254f;
        /// <summary>
        /// Footstep mark radius in meters, converted to Quake units where it is used (about 4.33
        /// units).
        /// </summary>
        private const float k_FootstepRadius = 0.11f;
        private const float k_FootstepAlpha = 0.45f;
        private const int k_DistortionFlags = 0x08000101;
        /// <summary>
        /// The distortion particle starts at this fraction of its final size and at this alpha,
        /// then fades to zero.
        /// </summary>
        private const float k_DistortionStartScale = 0.3f;
        private const float k_DistortionStartAlpha = 0.8f;
        private const float k_DistortionRiseSpeed = 12f;

        /// <summary>
        /// Renderer handle for the distortion material, where 0 means not yet registered.
        /// ClearCache resets it so that a rebuilt renderer gets its own registration.
        /// </summary>
        private int m_DistortionShader;

        private const string k_ParticleShaderName = "JK2/EffectParticle";
        private const string k_TrailShaderName = "JK2/ProjectileTrail";
        private const string k_DistortionShaderName = "JK2/Distortion";
        /// <summary>
        /// These suffixes and fixed keys keep the alpha, trail, distortion and fallback variants
        /// apart in the one cache, so a texture can have both an additive and an alpha-blended
        /// material.
        /// </summary>
        private const string k_AlphaKeySuffix = "_alpha";
        private const string k_TrailKeySuffix = "_trail";
        private const string k_DistortionKey = "_distortion_haze";
        private const string k_FallbackKey = "_fallback";
        private const float k_SoftParticleRange = 0.02f;
        /// <summary>
        /// Additive particles get extra emission and ignore lighting. Alpha-blended particles get
        /// plain emission and take 0.7 of the light influence.
        /// </summary>
        private const float k_AdditiveEmission = 1.5f;
        private const float k_SmokeLightInfluence = 0.7f;
        /// <summary>
        /// Puts distortion after the particle and trail materials, which both use queue 3000.
        /// </summary>
        private const int k_DistortionQueue = 3050;

        /// <summary>
        /// Keys compare ordinally without regard to case, so texture paths that differ only in case
        /// share one material.
        /// </summary>
        private readonly Dictionary<string, Material> m_MaterialCache = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolved lazily in FindTexture, and kept across ClearCache.
        /// </summary>
        private TextureManager m_TextureManager;

        /// <summary>
        /// Plays effectId at the hit point, oriented along the hit normal. An empty or unregistered
        /// id does nothing.
        /// </summary>
        public void SpawnImpactEffect(Vector3 hitPoint, Vector3 hitNormal, string effectId)
        {
            PlayEffect(effectId, hitPoint, hitNormal);
        }

        public void SpawnImpactEffect(Vector3 hitPoint, Vector3 hitNormal, string effectId, float scale)
        {
            PlayEffect(effectId, hitPoint, hitNormal);
        }

        /// <summary>
        /// Decal suppression lasts only for this one PlayEffect call. Afterwards it is set back to
        /// false, not restored to whatever value it had before.
        /// </summary>
        public void SpawnImpactEffect(Vector3 hitPoint, Vector3 hitNormal, string effectId, float scale, bool allowDecals)
        {
            if (!EnsureSystem())
            {
                return;
            }

            m_System.Marks.IsSuppressed = !allowDecals;
            PlayEffect(effectId, hitPoint, hitNormal);
            m_System.Marks.IsSuppressed = false;
        }

        /// <summary>
        /// Unlike PlayEffect, this passes no direction, so the scheduler gets only the converted
        /// point.
        /// </summary>
        public void SpawnExplosion(Vector3 position, string effectId)
        {
            if (TryGetEffect(effectId, out int id))
            {
                m_System.Scheduler.PlayEffect(id, FxMath.ToQuakePoint(position));
            }
        }

        /// <summary>
        /// Muzzle, debris and shell-casing effects all play with the full rotation converted to an
        /// axis.
        /// </summary>
        public void SpawnMuzzleEffect(Vector3 position, Quaternion rotation, string effectId)
        {
            PlayEffect(effectId, position, rotation);
        }

        public void SpawnDebris(Vector3 position, Quaternion rotation, string effectId)
        {
            PlayEffect(effectId, position, rotation);
        }

        public void SpawnShellCasing(Vector3 position, Quaternion rotation, string effectId)
        {
            PlayEffect(effectId, position, rotation);
        }

        public void SpawnDistortionEffect(Vector3 position, float size = 3f, float lifetime = 1.5f)
        {
            if (!EnsureSystem())
            {
                return;
            }

            // The material is registered once per renderer. If the distortion shader is missing,
            // nothing spawns and registration is tried again on the next call.
            if (m_DistortionShader == 0)
            {
                Material? distortionMaterial = GetDistortionMaterial();
                if (distortionMaterial == null)
                {
                    return;
                }

                m_DistortionShader = m_Renderer.RegisterMaterial(k_DistortionShaderName, distortionMaterial);
            }

            // The end size is half of size, in Quake units. The default of 3 gives 1.5 / 0.0254 ≈
            // 59.06, and the start size is 0.3 of that, about 17.7.
            float maxSize = size * 0.5f / k_QuakeUnitsToMeters;
            // White at both start and end, so only alpha changes over the particle's life.
            Vector3 rgb = Vector3.one;

            // Velocity is on the third axis, which ToQuakeBox also fills from Unity's y. killTime is
            // at least 1, so a zero or negative lifetime still gives a particle, and 1.5 s gives
            // 1500 ms.
            m_System.FX_AddParticle(default,
                FxMath.ToQuakePoint(position), vel: new Vector3(0f, 0f, k_DistortionRiseSpeed),
                accel: Vector3.zero,
                size1: maxSize * k_DistortionStartScale, size2: maxSize, sizeParm: 0f,
                alpha1: k_DistortionStartAlpha, alpha2: 0f, alphaParm: 0f,
                sRGB: rgb, eRGB: rgb, rgbParm: 0f,
                rotation: 0f, rotationDelta: 0f,
                min: Vector3.zero, max: Vector3.zero, elasticity: 0f,
                deathID: 0, impactID: 0,
                killTime: Mathf.Max(1, (int)(lifetime * 1000f)),
                shader: m_DistortionShader, flags: k_DistortionFlags);
        }

        public void SpawnFootstepDecal(Vector3 position, Vector3 normal, string texturePath, float yawDegrees, bool isLeftFoot)
        {
            // An empty texture path, or a system that can't be built, skips the mark.
            if (string.IsNullOrEmpty(texturePath) || !EnsureSystem())
            {
                return;
            }

            // The texture path is registered as a shader on every call, and the returned handle
            // identifies it to the mark system.
            int footShader = m_Renderer.RegisterShader(texturePath);
            // Places a white mark at alpha 0.45 with alphaFade on. The 0.11 m radius is passed as
            // about 4.33 Quake units.
            m_System.Marks.ImpactMark(
                footShader,
                FxMath.ToQuakePoint(position),
                FxMath.ToQuakeDirection(normal),
                yawDegrees,
                1f, 1f, 1f,
                k_FootstepAlpha,
                alphaFade: true,
                radius: k_FootstepRadius / k_QuakeUnitsToMeters);
        }

        public Material? GetMaterial(string texturePath, bool useAlphaBlend = false)
        {
            // A missing path returns the shared fallback material, which is null while the
            // particle shader is absent.
            if (string.IsNullOrEmpty(texturePath))
            {
                return GetFallbackMaterial();
            }

            // For example, "fx/spark" is cached under "fx/spark" for additive blending and under
            // "fx/spark_alpha" for alpha blending.
            string cacheKey = useAlphaBlend ? texturePath + k_AlphaKeySuffix : texturePath;
            // Unity's overloaded null check also treats destroyed materials as missing, so they
            // get rebuilt.
            if (m_MaterialCache.TryGetValue(cacheKey, out Material cached) && cached != null)
            {
                return cached;
            }

            Material? material = BuildParticleMaterial(texturePath, useAlphaBlend);
            // If the shader was missing, null is stored here, and the null check above makes the
            // next call try again.
            m_MaterialCache[cacheKey] = material!;
            return material;
        }

        public Material? GetTrailMaterial(string texturePath)
        {
            if (string.IsNullOrEmpty(texturePath))
            {
                return GetFallbackMaterial();
            }

            string cacheKey = texturePath + k_TrailKeySuffix;
            if (m_MaterialCache.TryGetValue(cacheKey, out Material cached) && cached != null)
            {
                return cached;
            }

            // Without the trail shader, the additive particle material is returned instead.
            // Nothing is cached under the trail key, so this lookup repeats on later calls.
            Shader trailShader = Shader.Find(k_TrailShaderName);
            if (trailShader == null)
            {
                return GetMaterial(texturePath);
            }

            Material material = new Material(trailShader)
            {
                name = "Trail_" + texturePath
            };
            material.SetTexture(s_BaseMapId, FindTexture(texturePath));
            material.SetColor(s_BaseColorId, Color.white);
            // SrcAlpha/One blending is additive, scaled by texel alpha. The material is drawn
            // double-sided in the transparent queue.
            material.SetFloat(s_SrcBlendId, (float)BlendMode.SrcAlpha);
            material.SetFloat(s_DstBlendId, (float)BlendMode.One);
            material.SetFloat(s_CullId, (float)CullMode.Off);
            material.renderQueue = 3000;
            m_MaterialCache[cacheKey] = material;
            return material;
        }

        public Material? GetDistortionMaterial()
        {
            if (m_MaterialCache.TryGetValue(k_DistortionKey, out Material cached) && cached != null)
            {
                return cached;
            }

            // Because nothing is cached while the shader is missing, the warning is logged on
            // every call.
            Shader shader = Shader.Find(k_DistortionShaderName);
            if (shader == null)
            {
                Debug.LogWarning("[EffectFactory] JK2/Distortion shader not found.");
                return null;
            }

            Material material = new Material(shader)
            {
                name = "Distortion_HeatHaze",
                renderQueue = k_DistortionQueue
            };

            m_MaterialCache[k_DistortionKey] = material;
            return material;
        }

        /// <summary>
        /// Destroys every cached material, including the fallback and distortion ones. Materials
        /// handed out earlier are destroyed as well, so their holders must fetch them again.
        /// </summary>
        private void ClearMaterialCache()
        {
            foreach (Material material in m_MaterialCache.Values)
            {
                if (material != null)
                {
                    Object.Destroy(material);
                }
            }

            m_MaterialCache.Clear();
        }

        private Material? BuildParticleMaterial(string texturePath, bool useAlphaBlend)
        {
            Shader shader = Shader.Find(k_ParticleShaderName);
            if (shader == null)
            {
                Debug.LogError($"[EffectFactory] Shader '{k_ParticleShaderName}' not found.");
                return null;
            }

            // A missing texture only triggers a warning. The material is still built with no base
            // map and is cached like any other.
            Texture? texture = FindTexture(texturePath);
            if (texture == null)
            {
                Debug.LogWarning($"[EffectFactory] Texture not found: {texturePath}");
            }

            Material material = new Material(shader)
            {
                name = "Effect_" + texturePath
            };

            material.SetTexture(s_BaseMapId, texture);
            ConfigureParticleMaterial(material, useAlphaBlend);
            return material;
        }

        /// <summary>
        /// One untextured additive material serves all empty paths. Nothing is cached while the
        /// particle shader is missing.
        /// </summary>
        private Material? GetFallbackMaterial()
        {
            if (m_MaterialCache.TryGetValue(k_FallbackKey, out Material cached) && cached != null)
            {
                return cached;
            }

            Shader shader = Shader.Find(k_ParticleShaderName);
            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader)
            {
                name = "Effect_Fallback"
            };

            ConfigureParticleMaterial(material, useAlphaBlend: false);
            m_MaterialCache[k_FallbackKey] = material;
            return material;
        }

        private static void ConfigureParticleMaterial(Material material, bool useAlphaBlend)
        {
            // The source factor is One in both modes, so additive blending is One/One and alpha
            // blending is One/OneMinusSrcAlpha, which is the premultiplied-alpha form. The alpha
            // channel uses the same factors.
            BlendMode dstBlend = useAlphaBlend ? BlendMode.OneMinusSrcAlpha : BlendMode.One;

            material.SetColor(s_BaseColorId, Color.white);
            material.SetFloat(s_SrcBlendId, (float)BlendMode.One);
            material.SetFloat(s_DstBlendId, (float)dstBlend);
            material.SetFloat(s_SrcBlendAlphaId, (float)BlendMode.One);
            material.SetFloat(s_DstBlendAlphaId, (float)dstBlend);
            material.SetFloat(s_CullId, (float)CullMode.Off);

            material.SetFloat(s_EmissionIntensityId, useAlphaBlend ? 1f : k_AdditiveEmission);
            material.SetFloat(s_LightInfluenceId, useAlphaBlend ? k_SmokeLightInfluence : 0f);
            material.SetFloat(s_SoftParticleRangeId, k_SoftParticleRange);
            // The same transparent queue as trails, and below the distortion queue.
            material.renderQueue = 3000;
        }

        private Texture? FindTexture(string texturePath)
        {
            // Resolved the first time it is needed. If the locator has no TextureManager, the
            // lookup repeats next time and null is returned in the meantime.
            if (m_TextureManager == null)
            {
                m_TextureManager = ServiceLocator.Get<TextureManager>();
            }

            TextureData? textureData = m_TextureManager?.GetTextureData(texturePath);
            // Returns null when the manager, the texture data or its texture is absent.
            if (textureData == null || !textureData.HasTexture())
            {
                return null;
            }

            return textureData.Texture;
        }

        private const string k_SaberBurnShader = "gfx/damage/rivetmark";
        private const string k_SaberGlowShader = "gfx/effects/saberDamageGlow";

        /// <summary>
        /// The renderer that the cached saber shader handles belong to. It is compared by
        /// reference, so a renderer rebuilt after ClearCache triggers re-registration.
        /// </summary>
        private FxRenderer m_SaberMarkRenderer;
        private int m_SaberBurnShader;
        private int m_SaberGlowShader;

        public void SpawnSaberMarks(Vector3 start, Vector3 end, Vector3 normal)
        {
            if (!EnsureSystem())
            {
                return;
            }

            if (!ReferenceEquals(m_SaberMarkRenderer, m_Renderer))
            {
                m_SaberMarkRenderer = m_Renderer;
                m_SaberBurnShader = m_Renderer.RegisterShader(k_SaberBurnShader);
                m_SaberGlowShader = m_Renderer.RegisterShader(k_SaberGlowShader);
            }

            // Places burn and glow marks along the segment from start to end, facing the converted
            // normal.
            m_System.Marks.SaberMarks(
                m_SaberBurnShader,
                m_SaberGlowShader,
                FxMath.ToQuakePoint(start),
                FxMath.ToQuakePoint(end),
                FxMath.ToQuakeDirection(normal));
        }

        /// <summary>
        /// A single reusable four-corner buffer, overwritten on each shatter call and passed as-is
        /// to GlassShatter.
        /// </summary>
        private readonly Vector3[] m_GlassVerts = new Vector3[4];

        public void SpawnGlassShatter(Vector3 origin, Vector3 direction, float radius, int maxShards, Bounds bounds)
        {
            Vector3 extents = bounds.extents;
            Vector3 center = bounds.center;

            Vector3 normal;
            Vector3 right;
            Vector3 up;
            // The thinnest extent is taken as the pane's normal, with ties going to y first, then
            // x. For example, extents (1, 0.01, 0.5) give normal up, right (1,0,0) and up
            // (0,0,0.5).
            if (extents.y <= extents.x && extents.y <= extents.z)
            {
                normal = Vector3.up;
                right = Vector3.right * extents.x;
                up = Vector3.forward * extents.z;
            }
            else if (extents.x <= extents.z)
            {
                normal = Vector3.right;
                right = Vector3.forward * extents.z;
                up = Vector3.up * extents.y;
            }
            else
            {
                normal = Vector3.forward;
                right = Vector3.right * extents.x;
                up = Vector3.up * extents.y;
            }

            // The corners run top-left, top-right, bottom-right, bottom-left around the pane in
            // the chosen plane.
            Vector3 corner0 = center - right + up;
            Vector3 corner1 = center + right + up;
            Vector3 corner2 = center + right - up;
            Vector3 corner3 = center - right - up;

            SpawnGlassShatter(corner0, corner1, corner2, corner3, normal, origin, direction, radius, maxShards);
        }

        public void SpawnGlassShatter(
            Vector3 corner0,
            Vector3 corner1,
            Vector3 corner2,
            Vector3 corner3,
            Vector3 normal,
            Vector3 origin,
            Vector3 direction,
            float radius,
            int maxShards)
        {
            if (!EnsureSystem())
            {
                return;
            }

            m_GlassVerts[0] = FxMath.ToQuakePoint(corner0);
            m_GlassVerts[1] = FxMath.ToQuakePoint(corner1);
            m_GlassVerts[2] = FxMath.ToQuakePoint(corner2);
            m_GlassVerts[3] = FxMath.ToQuakePoint(corner3);

            // Corners and origin are already converted. The radius goes from meters to Quake
            // units, so 1 m becomes about 39.37.
            m_WorldEffects.GlassShatter(
                m_GlassVerts,
                FxMath.ToQuakeDirection(normal),
                FxMath.ToQuakePoint(origin),
                FxMath.ToQuakeDirection(direction),
                radius / k_QuakeUnitsToMeters,
                maxShards);
        }

        /// <summary>
        /// Uses GlassShatter_Old with a box around origin instead of pane corners.
        /// </summary>
        public void SpawnGlassChunks(Vector3 origin, Bounds bounds)
        {
            if (!EnsureSystem())
            {
                return;
            }

            // The box is relative to origin, and bounds.center is not used.
            ToQuakeBox(bounds, out Vector3 mins, out Vector3 maxs);
            m_WorldEffects.GlassShatter_Old(FxMath.ToQuakePoint(origin), mins, maxs);
        }

        public void SpawnChunks(Vector3 origin, Bounds bounds, FxDebrisKind kind, string? bounceSound = null)
        {
            if (!EnsureSystem())
            {
                return;
            }

            ToQuakeBox(bounds, out Vector3 mins, out Vector3 maxs);
            // bounceSound may be null and is passed to RegisterSound unchanged. The debris kind
            // goes in as its int value, in the slot that the other overload fills with a model
            // handle.
            m_WorldEffects.CreateDebris(FxMath.ToQuakePoint(origin), mins, maxs,
                m_World.RegisterSound(bounceSound), (int)kind);
        }

        public void SpawnChunks(Vector3 origin, Bounds bounds, string modelPath, string? bounceSound = null)
        {
            if (!EnsureSystem())
            {
                return;
            }

            ToQuakeBox(bounds, out Vector3 mins, out Vector3 maxs);

            m_WorldEffects.CreateDebris(FxMath.ToQuakePoint(origin), mins, maxs,
                m_World.RegisterSound(bounceSound), m_Renderer.RegisterModel(modelPath));
        }

        /// <summary>
        /// Takes the half extents in Quake units and swaps y and z for the z-up order. For example,
        /// extents (0.254, 0.508, 0.127) give half (10, 20, 5), so maxs is (10, 5, 20) and mins is
        /// its negation.
        /// </summary>
        private static void ToQuakeBox(Bounds bounds, out Vector3 mins, out Vector3 maxs)
        {
            Vector3 half = bounds.extents / k_QuakeUnitsToMeters;
            maxs = new Vector3(half.x, half.z, half.y);
            mins = -maxs;
        }

        /// <summary>
        /// 0 until the system is built, and again after ClearCache.
        /// </summary>
        public int ActiveEffectCount => m_System?.ActiveFx ?? 0;

        /// <summary>
        /// Looks the definition up through the loader without building the effect system. Empty ids
        /// and a missing loader give null.
        /// </summary>
        public EffectDefinition? GetDefinition(string effectId)
        {
            if (string.IsNullOrEmpty(effectId))
            {
                return null;
            }

            if (m_EffectDataLoader == null)
            {
                m_EffectDataLoader = ServiceLocator.Get<EffectDataLoader>();
            }

            return m_EffectDataLoader?.GetById(effectId);
        }

        public bool HasEffect(string effectId)
        {
            return GetDefinition(effectId) != null;
        }

        public void PlayEffect(string effectId, Vector3 origin, Vector3 direction)
        {
            if (!TryGetEffect(effectId, out int id))
            {
                return;
            }

            // Normalizing a zero vector leaves it zero, so up is used instead.
            if (direction == Vector3.zero)
            {
                direction = Vector3.up;
            }

            m_System.Scheduler.PlayEffect(id, FxMath.ToQuakePoint(origin),
                FxMath.ToQuakeDirection(direction.normalized));
        }

        public void PlayEffect(string effectId, Vector3 origin, Quaternion rotation)
        {
            if (!TryGetEffect(effectId, out int id))
            {
                return;
            }

            // Passes -1 as the entity number, where the Transform overload passes the number bound
            // for the followed object.
            m_System.Scheduler.PlayEffect(id, FxMath.ToQuakePoint(origin), ToAxis(rotation), -1);
        }

        public void PlayEffect(string effectId, Transform follow)
        {
            if (follow == null || !TryGetEffect(effectId, out int id))
            {
                return;
            }

            // BindEntity gives the Transform an entity number. The effect starts at the
            // Transform's current pose and carries that number.
            int entityNumber = m_World.BindEntity(follow);
            m_System.Scheduler.PlayEffect(id, FxMath.ToQuakePoint(follow.position), ToAxis(follow.rotation),
                entityNumber);
        }

        /// <summary>
        /// The default intervalMs for both looping overloads, in milliseconds.
        /// </summary>
        public const int k_DefaultLoopInterval = 400;

        private const string k_RunnerObjectName = "FxSystem";

        private FxSystem m_System;
        private FxRenderer m_Renderer;
        private UnityFxWorld m_World;
        private FxRunner m_Runner;
        private FxWorldEffects m_WorldEffects;
        private EffectDataLoader m_EffectDataLoader;
        /// <summary>
        /// Set when required services are missing, so that later calls fail fast. Only ClearCache
        /// clears it.
        /// </summary>
        private bool m_HasInitializationFailed;

        public EffectHandle PlayEffectLooping(string effectId, Vector3 origin, Vector3 direction,
            int intervalMs = k_DefaultLoopInterval)
        {
            if (!TryGetEffect(effectId, out int id))
            {
                return default;
            }

            // A zero direction falls back to up. MakeNormalVectors then derives right and up from
            // forward.
            Vector3 forward = FxMath.ToQuakeDirection(direction == Vector3.zero ? Vector3.up : direction.normalized);
            FxMath.MakeNormalVectors(forward, out Vector3 right, out Vector3 up);

            // The id from StartLoop becomes the handle. A result of 0 or less gives a handle that
            // IsValid rejects.
            return new EffectHandle(m_Runner.StartLoop(id, null, FxMath.ToQuakePoint(origin),
                new FxAxis(forward, right, up), intervalMs));
        }

        public EffectHandle PlayEffectLooping(string effectId, Transform follow,
            int intervalMs = k_DefaultLoopInterval)
        {
            if (follow == null || !TryGetEffect(effectId, out int id))
            {
                return default;
            }

            // Passes the Transform along with a zero origin and a default axis.
            return new EffectHandle(m_Runner.StartLoop(id, follow, Vector3.zero, default, intervalMs));
        }

        public void StopEffect(EffectHandle handle)
        {
            // Default handles do nothing here, and so does any call made before the runner exists
            // or after ClearCache.
            if (handle.IsValid && m_Runner != null)
            {
                m_Runner.StopLoop(handle.Id);
            }
        }

        /// <summary>
        /// Stops loops and resets the world but keeps the system and materials, unlike ClearCache.
        /// </summary>
        public void StopAllEffects()
        {
            if (m_Runner != null)
            {
                m_Runner.StopAllLoops();
                m_Runner.ResetWorld();
            }

            m_System?.FX_Stop();
        }

        /// <summary>
        /// Full teardown: it stops effects, destroys the runner GameObject, drops the system
        /// references and clears the failure latch. The next spawn call therefore rebuilds
        /// everything and retries missing services. The references to the data loader and texture
        /// manager are kept.
        /// </summary>
        public void ClearCache()
        {
            m_System?.FX_Stop();

            if (m_Runner != null)
            {
                Object.Destroy(m_Runner.gameObject);
            }

            m_Runner = null;
            m_System = null;
            m_Renderer = null;
            m_World = null;
            m_WorldEffects = null;
            m_DistortionShader = 0;
            m_HasInitializationFailed = false;
            ClearMaterialCache();
        }

        private bool TryGetEffect(string effectId, out int id)
        {
            id = 0;
            // id stays 0 on failure, and the result of RegisterEffect counts only when it is
            // positive.
            if (string.IsNullOrEmpty(effectId) || !EnsureSystem())
            {
                return false;
            }

            id = m_System.Scheduler.RegisterEffect(effectId);
            return id > 0;
        }

        private bool EnsureSystem()
        {
            // Both must exist. Each later call advances the runner's frame before any effect work.
            if (m_System != null && m_Runner != null)
            {
                m_Runner.BeginFrame();
                return true;
            }

            if (m_HasInitializationFailed)
            {
                return false;
            }

            // Only these two services block startup. The sound player, shader data and prefab
            // manager are passed on without a check here.
            TextureManager textureManager = ServiceLocator.Get<TextureManager>();
            if (m_EffectDataLoader == null)
            {
                m_EffectDataLoader = ServiceLocator.Get<EffectDataLoader>();
            }

            if (textureManager == null || m_EffectDataLoader == null)
            {
                m_HasInitializationFailed = true;
                Debug.LogWarning("[EffectFactory] TextureManager or EffectDataLoader missing - effects are disabled.");
                return false;
            }

            // The runner's GameObject survives scene loads, and its transform goes to the
            // renderer. Only ClearCache destroys it.
            GameObject runnerObject = new GameObject(k_RunnerObjectName);
            Object.DontDestroyOnLoad(runnerObject);

            // A single FxRandom is shared by the renderer and the system.
            FxRandom random = new FxRandom();
            UnityFxWorld world = new UnityFxWorld(ServiceLocator.Get<SoundPlayer>());
            FxRenderer renderer = new FxRenderer(
                textureManager,
                MapShaderDataLoader.GetOrCreate(),
                ServiceLocator.Get<PrefabManager>(),
                random,
                runnerObject.transform);

            // Definitions are looked up through the loader at play time, via this delegate.
            Func<string, EffectDefinition?> definitionLookup = m_EffectDataLoader.GetById;
            FxSystem system = new FxSystem(world, renderer, random, definitionLookup);

            // All fields are set before the runner is initialized with the same system, renderer
            // and world.
            m_World = world;
            m_Renderer = renderer;
            m_System = system;
            m_WorldEffects = new FxWorldEffects(system);
            m_Runner = runnerObject.AddComponent<FxRunner>();
            m_Runner.Initialize(system, renderer, world);
            return true;
        }

        /// <summary>
        /// Builds the axis from the rotated forward, left and up vectors, each converted to a Quake
        /// direction. The second axis is Unity's left, not right.
        /// </summary>
        private static FxAxis ToAxis(Quaternion rotation)
        {
            return new FxAxis(
                FxMath.ToQuakeDirection(rotation * Vector3.forward),
                FxMath.ToQuakeDirection(rotation * Vector3.left),
                FxMath.ToQuakeDirection(rotation * Vector3.up));
        }
    }
}
