/*
 * Turns registered effect definitions into spawned particles, lines, decals, lights, sounds and
 * camera shakes. RegisterEffect loads a definition by normalized name, builds a template of up to
 * 24 primitives and registers the effects those primitives reference, returning an integer handle.
 * PlayEffect creates one cloud per playback. Primitives with a delay under 1 spawn at once; the
 * rest go into a queue of pooled ScheduledEffect entries that count as pending on the cloud.
 * AddScheduledEffects fires due entries each frame. CreateEffect resolves each spawn's position,
 * axes, motion, endpoint and color, and AddPrimitive hands them to the matching FxSystem call.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.EffectManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    public sealed class FxScheduler
    {
        /// <summary>
        /// Length of the ray cast along axis0 for traced lines; the trace's stopping point becomes
        /// the line's end.
        /// </summary>
        public const float k_MaxTraceDistance = 16384f;
        /// <summary>
        /// Cap on stored primitives per effect; RegisterEffect drops any beyond it.
        /// </summary>
        public const int k_MaxEffectComponents = 24;
        /// <summary>
        /// Client count at which PlayEffect starts shrinking cull ranges.
        /// </summary>
        private const int k_AutoLodClientCount = 8;

        private const string k_EffectFileExtension = ".efx";
        private const string k_EffectsRootPrefix = "effects/";

        /// <summary>
        /// Bit flags tested against FxPrimitiveTemplate.SpawnFlags; several may be set at once.
        /// </summary>
        private const int EFX_SPHERICAL = 1;
        private const int EFX_AXIS_FROM_SPHERICAL = 2;
        private const int EFX_CYLINDRICAL = 4;
        private const int EFX_TRACE = 16;
        private const int EFX_IMPACT = 32;
        private const int EFX_ORIGIN2_FROM_ORIGIN = 64;
        private const int EFX_ORIGIN_ABSOLUTE = 256;
        private const int EFX_ORIGIN2_ABSOLUTE = 512;
        private const int EFX_VEL_ABSOLUTE = 1024;
        private const int EFX_ACCEL_ABSOLUTE = 2048;
        private const int EFX_DUP_PREV_AXIS = 4096;
        private const int EFX_SPREAD_AUTO = 8192;
        private const int EFX_RGB_TOGETHER = 16384;
        private const int EFX_WIND = 65536;

        private readonly FxSystem m_System;
        private readonly Func<string, EffectDefinition> m_EffectLookup;
        /// <summary>
        /// Index 0 holds null so handle 0 can mean no effect: PlayEffect rejects ids below 1 and
        /// RegisterEffect returns 0 on failure.
        /// </summary>
        private readonly List<FxEffectTemplate> m_EffectTemplates = new() { null };
        /// <summary>
        /// Keys are normalized names compared without case; failed loads are stored as 0 so they
        /// are not looked up again.
        /// </summary>
        private readonly Dictionary<string, int> m_EffectIDs = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<ScheduledEffect> m_FxSchedule = new();
        /// <summary>
        /// ScheduledEffect objects returned by Clean and AddScheduledEffects, reused by PlayEffect
        /// before allocating new ones.
        /// </summary>
        private readonly Stack<ScheduledEffect> m_ScheduledPool = new();

        /// <summary>
        /// Set by CameraShake only when the shake origin is within range of the view; nothing in
        /// this class clears them.
        /// </summary>
        public float LastCameraShakeIntensity { get; private set; }
        public int LastCameraShakeTime { get; private set; }
        /// <summary>
        /// Number of clients used to scale cull ranges down; values below 8 leave ranges unchanged.
        /// </summary>
        public int AutoLodClientCount { get; set; }
        public int NumScheduledFx => m_FxSchedule.Count;

        internal FxScheduler(FxSystem system, Func<string, EffectDefinition> effectLookup)
        {
            m_System = system;
            m_EffectLookup = effectLookup ?? throw new ArgumentNullException(nameof(effectLookup));
        }

        /// <summary>
        /// Computes where and how one primitive spawns, then passes the results to AddPrimitive.
        /// lateTime is how many milliseconds the spawn is behind its scheduled time; for moving
        /// types it advances the start position and velocity. All random values come from the
        /// shared m_System.Random, so the order of draws here affects every later result.
        /// </summary>
        internal void CreateEffect(FxPrimitiveTemplate fx, Vector3 origin, FxAxis axis, int lateTime, FxCloudHandle effectCloud)
        {
            FxRandom random = m_System.Random;
            Vector3 endpoint = Vector3.zero;
            Vector3 rotatedPoint = Vector3.zero;
            Vector3 velocity = Vector3.zero;
            Vector3 acceleration = Vector3.zero;
            Vector3 startRgb = Vector3.zero;
            Vector3 endRgb = Vector3.zero;

            // Axes start from the caller's frame and are used for relative origins, velocity,
            // acceleration and endpoints unless a flag below replaces them.
            Vector3 axis0 = axis.Axis0;
            Vector3 axis1 = axis.Axis1;
            Vector3 axis2 = axis.Axis2;
            // Gives each spawn a random roll: axis1 is spun 0 to 360 degrees about axis0 and axis2
            // is rebuilt as their cross product, so axis0 is kept.
            if ((fx.SpawnFlags & EFX_DUP_PREV_AXIS) != 0)
            {
                axis1 = FxMath.RotatePointAroundVector(axis0, axis.Axis1, random.random() * 360f);
                axis2 = Vector3.Cross(axis0, axis1);
            }

            Vector3 baseOrigin;
            // With the absolute flag the three origin values are world offsets; otherwise they are
            // measured along axis0, axis1 and axis2. Either way the result is added to origin.
            if ((fx.SpawnFlags & EFX_ORIGIN_ABSOLUTE) != 0)
            {
                baseOrigin = new Vector3(
                    fx.Origin1X.GetVal(random),
                    fx.Origin1Y.GetVal(random),
                    fx.Origin1Z.GetVal(random));
            }
            else
            {
                baseOrigin = axis0 * fx.Origin1X.GetVal(random)
                    + (fx.Origin1Y.GetVal(random) * axis1)
                    + (fx.Origin1Z.GetVal(random) * axis2);
            }
            baseOrigin += origin;

            // Adds a random point on an ellipsoid in world axes, not the axis frame: x and y scale
            // with radius times sin(angle2), z with height times cos(angle2). E.g. angle2 of 90
            // degrees puts the point on the horizontal ring of the given radius.
            if ((fx.SpawnFlags & EFX_SPHERICAL) != 0)
            {
                float angle1 = random.random() * 360f * Mathf.Deg2Rad;
                float angle2 = random.random() * 180f * Mathf.Deg2Rad;
                float radius = fx.Radius.GetVal(random);
                float height = fx.Height.GetVal(random);
                rotatedPoint = new Vector3(
                    Mathf.Sin(angle1) * radius * Mathf.Sin(angle2),
                    Mathf.Cos(angle1) * radius * Mathf.Sin(angle2),
                    Mathf.Cos(angle2) * height);
                baseOrigin += rotatedPoint;
                // The sphere point's direction becomes axis0, and the other two axes are built
                // perpendicular to it.
                if ((fx.SpawnFlags & EFX_AXIS_FROM_SPHERICAL) != 0)
                {
                    axis0 = rotatedPoint;
                    FxMath.VectorNormalize(ref axis0);
                    FxMath.MakeNormalVectors(axis0, out axis1, out axis2);
                }
            }
            else if ((fx.SpawnFlags & EFX_CYLINDRICAL) != 0)
            {
                // Starts at radius along axis1, shifted along axis0 by crandom times half the
                // height, then spins that point a random angle about axis0 so it lands on a
                // cylinder around axis0.
                Vector3 upVector = axis1 * fx.Radius.GetVal(random);
                upVector += (random.crandom() * 0.5f * fx.Height.GetVal(random)) * axis0;
                rotatedPoint = FxMath.RotatePointAroundVector(axis0, upVector, random.random() * 360f);
                baseOrigin += rotatedPoint;
                // Here axis0 points outward from the cylinder. World z serves as the helper for
                // the cross products, switching to world y when axis0 is exactly world up, where
                // the cross product with z would be zero.
                if ((fx.SpawnFlags & EFX_AXIS_FROM_SPHERICAL) != 0)
                {
                    Vector3 arbitraryAxis = new Vector3(0f, 0f, 1f);
                    axis0 = rotatedPoint;
                    FxMath.VectorNormalize(ref axis0);
                    if (axis0.z == 1f)
                    {
                        arbitraryAxis = new Vector3(0f, 1f, 0f);
                    }

                    axis1 = Vector3.Cross(arbitraryAxis, axis0);
                    axis2 = Vector3.Cross(axis0, axis1);
                }
            }

            // Only these moving types get velocity and acceleration; for all others both stay
            // zero.
            if (fx.Type == FxPrimitiveType.Particle ||
                fx.Type == FxPrimitiveType.OrientedParticle ||
                fx.Type == FxPrimitiveType.Tail ||
                fx.Type == FxPrimitiveType.Emitter)
            {
                if ((fx.SpawnFlags & EFX_VEL_ABSOLUTE) != 0)
                {
                    velocity = new Vector3(fx.VelX.GetVal(random), fx.VelY.GetVal(random), fx.VelZ.GetVal(random));
                }
                else
                {
                    velocity = axis0 * fx.VelX.GetVal(random)
                        + (fx.VelY.GetVal(random) * axis1)
                        + (fx.VelZ.GetVal(random) * axis2);
                }

                // Wind adds the world wind vector times the template modifier times 0.01, e.g. a
                // modifier of 50 adds half the wind vector.
                if ((fx.SpawnFlags & EFX_WIND) != 0)
                {
                    velocity += 0.01f * fx.WindModifier.GetVal(random) * m_System.World.WindVector;
                }

                if ((fx.SpawnFlags & EFX_ACCEL_ABSOLUTE) != 0)
                {
                    acceleration = new Vector3(fx.AccelX.GetVal(random), fx.AccelY.GetVal(random), fx.AccelZ.GetVal(random));
                }
                else
                {
                    acceleration = axis0 * fx.AccelX.GetVal(random)
                        + (fx.AccelY.GetVal(random) * axis1)
                        + (fx.AccelZ.GetVal(random) * axis2);
                }

                // Gravity is added to world z after the axis conversion, so the axis frame never
                // rotates it.
                acceleration.z += fx.Gravity.GetVal(random);

                // Catches up a late spawn: lateTime 500 gives seconds 0.5 and gravityTerm 0.125.
                // Velocity first gains 0.5 times acceleration, then origin moves by 0.5 times that
                // updated velocity plus 0.125 times acceleration.
                if (lateTime > 0)
                {
                    float seconds = lateTime * 0.001f;
                    float gravityTerm = seconds * seconds * 0.5f;
                    velocity += seconds * acceleration;
                    baseOrigin += (seconds * velocity) + (gravityTerm * acceleration);
                }
            }

            // Lines and electricity need a second point; all other types leave endpoint at zero.
            if (fx.Type == FxPrimitiveType.Line || fx.Type == FxPrimitiveType.Electricity)
            {
                // Casts from the spawn point 16384 units along axis0, optionally shifted by the
                // second origin, and ends the line where the trace stops.
                if ((fx.SpawnFlags & EFX_TRACE) != 0)
                {
                    endpoint = baseOrigin + (k_MaxTraceDistance * axis0);
                    if ((fx.SpawnFlags & EFX_ORIGIN2_FROM_ORIGIN) != 0)
                    {
                        if ((fx.SpawnFlags & EFX_ORIGIN2_ABSOLUTE) != 0)
                        {
                            rotatedPoint = new Vector3(fx.Origin2X.GetVal(random), fx.Origin2Y.GetVal(random), fx.Origin2Z.GetVal(random));
                            endpoint += rotatedPoint;
                        }
                        else
                        {
                            endpoint += fx.Origin2X.GetVal(random) * axis0;
                            endpoint += fx.Origin2Y.GetVal(random) * axis1;
                            endpoint += fx.Origin2Z.GetVal(random) * axis2;
                        }
                    }

                    m_System.World.Trace(out FxTrace trace, baseOrigin, useBounds: false, Vector3.zero, Vector3.zero, endpoint);
                    endpoint = trace.endpos;
                    // The impact effect plays at the hit point facing along the surface normal;
                    // the forward overload of PlayEffect skips it when that normal is zero.
                    if ((fx.SpawnFlags & EFX_IMPACT) != 0)
                    {
                        PlayEffect(fx.ImpactFxHandles.GetHandle(random), endpoint, trace.planeNormal);
                    }
                }
                else
                {
                    // Without a trace the second origin is relative to the caller's origin, not
                    // baseOrigin, so spherical, cylindrical and first-origin offsets do not move
                    // the endpoint. The absolute form is offset by origin as well.
                    if ((fx.SpawnFlags & EFX_ORIGIN2_ABSOLUTE) != 0)
                    {
                        endpoint = new Vector3(fx.Origin2X.GetVal(random), fx.Origin2Y.GetVal(random), fx.Origin2Z.GetVal(random));
                    }
                    else
                    {
                        endpoint = axis0 * fx.Origin2X.GetVal(random)
                            + (fx.Origin2Y.GetVal(random) * axis1)
                            + (fx.Origin2Z.GetVal(random) * axis2);
                    }
                    endpoint += origin;
                }
            }

            // Sounds, effect runners and camera shakes use no color, so their start and end colors
            // stay zero.
            if (fx.Type != FxPrimitiveType.Sound &&
                fx.Type != FxPrimitiveType.FxRunner &&
                fx.Type != FxPrimitiveType.CameraShake)
            {
                // One random value is drawn and passed to all six channel GetVal calls instead of
                // drawing once per channel.
                if ((fx.SpawnFlags & EFX_RGB_TOGETHER) != 0)
                {
                    float colorVal = random.random();
                    startRgb = new Vector3(fx.RedStart.GetVal(colorVal), fx.GreenStart.GetVal(colorVal), fx.BlueStart.GetVal(colorVal));
                    endRgb = new Vector3(fx.RedEnd.GetVal(colorVal), fx.GreenEnd.GetVal(colorVal), fx.BlueEnd.GetVal(colorVal));
                }
                else
                {
                    startRgb = new Vector3(fx.RedStart.GetVal(random), fx.GreenStart.GetVal(random), fx.BlueStart.GetVal(random));
                    endRgb = new Vector3(fx.RedEnd.GetVal(random), fx.GreenEnd.GetVal(random), fx.BlueEnd.GetVal(random));
                }
            }

            AddPrimitive(fx, effectCloud, baseOrigin, endpoint, velocity, acceleration, startRgb, endRgb, new FxAxis(axis0, axis1, axis2));
        }

        /// <summary>
        /// Dispatches one resolved primitive to its FxSystem call by type. Arguments are evaluated
        /// left to right, so any random draws for the remaining template values happen in the
        /// listed order. A type with no case adds nothing.
        /// </summary>
        private void AddPrimitive(FxPrimitiveTemplate fx, FxCloudHandle effectCloud, Vector3 org, Vector3 org2, Vector3 vel, Vector3 accel, Vector3 sRGB, Vector3 eRGB, FxAxis ax)
        {
            FxRandom random = m_System.Random;
            switch (fx.Type)
            {
                case FxPrimitiveType.Particle:
                {
                    m_System.FX_AddParticle(
                        effectCloud,
                        org,
                        vel,
                        accel,
                        fx.SizeStart.GetVal(random),
                        fx.SizeEnd.GetVal(random),
                        fx.SizeParm.GetVal(random),
                        fx.AlphaStart.GetVal(random),
                        fx.AlphaEnd.GetVal(random),
                        fx.AlphaParm.GetVal(random),
                        sRGB,
                        eRGB,
                        fx.RGBParm.GetVal(random),
                        fx.Rotation.GetVal(random),
                        fx.RotationDelta.GetVal(random),
                        fx.Min,
                        fx.Max,
                        fx.Elasticity.GetVal(random),
                        fx.DeathFxHandles.GetHandle(random),
                        fx.ImpactFxHandles.GetHandle(random),
                        (int)fx.Life.GetVal(random),
                        fx.MediaHandles.GetHandle(random),
                        fx.Flags);
                    break;
                }
                case FxPrimitiveType.Line:
                {
                    m_System.FX_AddLine(
                        effectCloud,
                        org,
                        org2,
                        fx.SizeStart.GetVal(random),
                        fx.SizeEnd.GetVal(random),
                        fx.SizeParm.GetVal(random),
                        fx.AlphaStart.GetVal(random),
                        fx.AlphaEnd.GetVal(random),
                        fx.AlphaParm.GetVal(random),
                        sRGB,
                        eRGB,
                        fx.RGBParm.GetVal(random),
                        (int)fx.Life.GetVal(random),
                        fx.MediaHandles.GetHandle(random),
                        fx.Flags);
                    break;
                }
                case FxPrimitiveType.Tail:
                {
                    m_System.FX_AddTail(
                        effectCloud,
                        org,
                        vel,
                        accel,
                        fx.SizeStart.GetVal(random),
                        fx.SizeEnd.GetVal(random),
                        fx.SizeParm.GetVal(random),
                        fx.LengthStart.GetVal(random),
                        fx.LengthEnd.GetVal(random),
                        fx.LengthParm.GetVal(random),
                        fx.AlphaStart.GetVal(random),
                        fx.AlphaEnd.GetVal(random),
                        fx.AlphaParm.GetVal(random),
                        sRGB,
                        eRGB,
                        fx.RGBParm.GetVal(random),
                        fx.Min,
                        fx.Max,
                        fx.Elasticity.GetVal(random),
                        fx.DeathFxHandles.GetHandle(random),
                        fx.ImpactFxHandles.GetHandle(random),
                        (int)fx.Life.GetVal(random),
                        fx.MediaHandles.GetHandle(random),
                        fx.Flags);
                    break;
                }
                case FxPrimitiveType.Electricity:
                {
                    m_System.FX_AddElectricity(
                        effectCloud,
                        org,
                        org2,
                        fx.SizeStart.GetVal(random),
                        fx.SizeEnd.GetVal(random),
                        fx.SizeParm.GetVal(random),
                        fx.AlphaStart.GetVal(random),
                        fx.AlphaEnd.GetVal(random),
                        fx.AlphaParm.GetVal(random),
                        sRGB,
                        eRGB,
                        fx.RGBParm.GetVal(random),
                        fx.Elasticity.GetVal(random),
                        (int)fx.Life.GetVal(random),
                        fx.MediaHandles.GetHandle(random),
                        fx.Flags);
                    break;
                }
                case FxPrimitiveType.Cylinder:
                {
                    m_System.FX_AddCylinder(
                        effectCloud,
                        org,
                        ax.Axis0,
                        fx.SizeStart.GetVal(random),
                        fx.SizeEnd.GetVal(random),
                        fx.SizeParm.GetVal(random),
                        fx.Size2Start.GetVal(random),
                        fx.Size2End.GetVal(random),
                        fx.Size2Parm.GetVal(random),
                        fx.LengthStart.GetVal(random),
                        fx.LengthEnd.GetVal(random),
                        fx.LengthParm.GetVal(random),
                        fx.AlphaStart.GetVal(random),
                        fx.AlphaEnd.GetVal(random),
                        fx.AlphaParm.GetVal(random),
                        sRGB,
                        eRGB,
                        fx.RGBParm.GetVal(random),
                        (int)fx.Life.GetVal(random),
                        fx.MediaHandles.GetHandle(random),
                        fx.Flags);
                    break;
                }
                case FxPrimitiveType.Emitter:
                {
                    AddEmitter(fx, org, vel, accel, sRGB, eRGB, ax);
                    break;
                }
                case FxPrimitiveType.Decal:
                {
                    // The start color's x, y and z are passed as the mark's red, green and blue,
                    // and the start size as its size.
                    m_System.Marks.ImpactMark(
                        fx.MediaHandles.GetHandle(random),
                        org,
                        ax.Axis0,
                        fx.Rotation.GetVal(random),
                        sRGB.x,
                        sRGB.y,
                        sRGB.z,
                        fx.AlphaStart.GetVal(random),
                        alphaFade: true,
                        fx.SizeStart.GetVal(random));
                    break;
                }
                case FxPrimitiveType.OrientedParticle:
                {
                    m_System.FX_AddOrientedParticle(
                        effectCloud,
                        org,
                        ax.Axis0,
                        vel,
                        accel,
                        fx.SizeStart.GetVal(random),
                        fx.SizeEnd.GetVal(random),
                        fx.SizeParm.GetVal(random),
                        fx.AlphaStart.GetVal(random),
                        fx.AlphaEnd.GetVal(random),
                        fx.AlphaParm.GetVal(random),
                        sRGB,
                        eRGB,
                        fx.RGBParm.GetVal(random),
                        fx.Rotation.GetVal(random),
                        fx.RotationDelta.GetVal(random),
                        fx.Min,
                        fx.Max,
                        fx.Elasticity.GetVal(random),
                        fx.DeathFxHandles.GetHandle(random),
                        fx.ImpactFxHandles.GetHandle(random),
                        (int)fx.Life.GetVal(random),
                        fx.MediaHandles.GetHandle(random),
                        fx.Flags);
                    break;
                }
                case FxPrimitiveType.Sound:
                {
                    m_System.World.PlaySound(org, fx.MediaHandles.GetHandle(random));
                    break;
                }
                case FxPrimitiveType.FxRunner:
                {
                    // Plays another registered effect at the spawn point with the resolved axes,
                    // so an effect can nest others; handle 0 is ignored by PlayEffect.
                    PlayEffect(fx.PlayFxHandles.GetHandle(random), org, ax);
                    break;
                }
                case FxPrimitiveType.Light:
                {
                    m_System.FX_AddLight(
                        org,
                        fx.SizeStart.GetVal(random),
                        fx.SizeEnd.GetVal(random),
                        fx.SizeParm.GetVal(random),
                        sRGB,
                        eRGB,
                        fx.RGBParm.GetVal(random),
                        (int)fx.Life.GetVal(random),
                        fx.Flags);
                    break;
                }
                case FxPrimitiveType.CameraShake:
                {
                    // Camera shake reads its intensity from Elasticity, its radius from Radius and
                    // its duration from Life.
                    CameraShake(org, fx.Elasticity.GetVal(random), (int)fx.Radius.GetVal(random), (int)fx.Life.GetVal(random));
                    break;
                }
            }
        }

        /// <summary>
        /// Emitter angles are the template's three angle values added to the angles
        /// FxMath.vectoangles gives for axis0; the delta angles pass through unchanged. Unlike the
        /// other types, no cloud is passed.
        /// </summary>
        private void AddEmitter(FxPrimitiveTemplate fx, Vector3 org, Vector3 vel, Vector3 accel, Vector3 sRGB, Vector3 eRGB, FxAxis ax)
        {
            FxRandom random = m_System.Random;
            Vector3 angles = new Vector3(fx.Angle1.GetVal(random), fx.Angle2.GetVal(random), fx.Angle3.GetVal(random));
            angles += FxMath.vectoangles(ax.Axis0);

            Vector3 deltaAngles = new Vector3(fx.Angle1Delta.GetVal(random), fx.Angle2Delta.GetVal(random), fx.Angle3Delta.GetVal(random));

            int mediaShader = fx.MediaHandles.GetHandle(random);
            m_System.FX_AddEmitter(
                org,
                vel,
                accel,
                fx.SizeStart.GetVal(random),
                fx.SizeEnd.GetVal(random),
                fx.SizeParm.GetVal(random),
                fx.AlphaStart.GetVal(random),
                fx.AlphaEnd.GetVal(random),
                fx.AlphaParm.GetVal(random),
                sRGB,
                eRGB,
                fx.RGBParm.GetVal(random),
                angles,
                deltaAngles,
                fx.Min,
                fx.Max,
                fx.Elasticity.GetVal(random),
                fx.DeathFxHandles.GetHandle(random),
                fx.ImpactFxHandles.GetHandle(random),
                fx.EmitterFxHandles.GetHandle(random),
                fx.Density.GetVal(random),
                fx.Variance.GetVal(random),
                (int)fx.Life.GetVal(random),
                mediaShader,
                fx.Flags);
        }

        /// <summary>
        /// Records a shake whose strength falls off linearly with distance from the view origin,
        /// using a 512-unit cutoff beyond which nothing is recorded. E.g. intensity 10 at 128 units
        /// gives 10 * (1 - 128/512) = 7.5.
        /// </summary>
        private void CameraShake(Vector3 origin, float intensity, int radius, int time)
        {
            Vector3 deltaOrigin = m_System.ViewOrigin - origin;
            float torigin = FxMath.VectorNormalize(ref deltaOrigin);
            radius = 512;
            if (torigin > radius)
            {
                return;
            }

            float newIntensity = intensity * (1f - (torigin / radius));
            LastCameraShakeIntensity = newIntensity;
            LastCameraShakeTime = time;
        }

        /// <summary>
        /// Drops every queued spawn and returns each to the pool. Pending counts are decremented
        /// only for clouds that IsCloudOutstanding still accepts with the stored generation.
        /// </summary>
        public void Clean()
        {
            for (int i = 0; i < m_FxSchedule.Count; i++)
            {
                ScheduledEffect scheduledEffect = m_FxSchedule[i];
                if (m_System.IsCloudOutstanding(scheduledEffect.Parent.Cloud, scheduledEffect.Parent.Generation))
                {
                    scheduledEffect.Parent.Cloud.NumPending--;
                }
                m_ScheduledPool.Push(scheduledEffect);
            }
            m_FxSchedule.Clear();
        }

        /// <summary>
        /// Returns the handle for a named effect, loading it on first use; null or empty names and
        /// failed loads return 0. The handle and name mapping are stored before primitives are
        /// parsed, so a primitive that names its own effect, directly or through other effects,
        /// gets the existing handle instead of recursing.
        /// </summary>
        public int RegisterEffect(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return 0;
            }

            string normalized = NormalizeEffectName(file);
            if (m_EffectIDs.TryGetValue(normalized, out int existing))
            {
                return existing;
            }

            EffectDefinition definition = m_EffectLookup(normalized);
            if (definition?.Primitives == null)
            {
                Debug.LogWarning($"[FxScheduler] Effect file load failed: {normalized}");
                m_EffectIDs[normalized] = 0;
                return 0;
            }

            FxEffectTemplate effectTemplate = new()
            {
                EffectName = normalized
            };
            int handle = m_EffectTemplates.Count;
            m_EffectTemplates.Add(effectTemplate);
            m_EffectIDs[normalized] = handle;

            for (int i = 0; i < definition.Primitives.Count; i++)
            {
                // Stops at 24 stored primitives; primitives that ParsePrimitive rejects do not
                // count toward the limit.
                if (effectTemplate.Primitives.Count >= k_MaxEffectComponents)
                {
                    Debug.LogWarning($"[FxScheduler] Error--too many primitives in an effect: {normalized}");
                    break;
                }

                FxPrimitiveTemplate primitive = ParsePrimitive(definition.Primitives[i]);
                if (primitive != null)
                {
                    effectTemplate.Primitives.Add(primitive);
                }
            }

            return handle;
        }
        /// <summary>
        /// Uses a fixed frame: axis0 along world z, axis1 along x and axis2 along y.
        /// </summary>
        public void PlayEffect(int id, Vector3 origin)
        {
            FxAxis defaultAxis = new(
                new Vector3(0f, 0f, 1f),
                new Vector3(1f, 0f, 0f),
                new Vector3(0f, 1f, 0f));
            PlayEffect(id, origin, defaultAxis, -1);
        }

        /// <summary>
        /// A zero forward vector cannot form a frame, so nothing plays; otherwise two perpendicular
        /// vectors are derived from it.
        /// </summary>
        public void PlayEffect(int id, Vector3 origin, Vector3 forward)
        {
            if (forward.x == 0f && forward.y == 0f && forward.z == 0f)
            {
                return;
            }

            FxMath.MakeNormalVectors(forward, out Vector3 right, out Vector3 up);
            PlayEffect(id, origin, new FxAxis(forward, right, up), -1);
        }

        /// <summary>
        /// Starts one playback of effect id. Each primitive is culled by distance, then spawns its
        /// count of copies; copies with a delay under 1 are created now and later ones are queued
        /// with the origin captured now. When entNum is not -1 and its lerp origin is available,
        /// that position replaces origin at spawn time.
        /// </summary>
        public void PlayEffect(int id, Vector3 origin, FxAxis axis, int entNum = -1)
        {
            if (id < 1 || id >= m_EffectTemplates.Count)
            {
                return;
            }

            if (m_System.IsFrozen)
            {
                return;
            }

            FxEffectTemplate effectTemplate = m_EffectTemplates[id];
            // One cloud groups every primitive of this playback, queued ones included; each queued
            // copy increments NumPending on it.
            FxCloudHandle cloudHandle = m_System.FX_AddCloud();
            float squaredDistance = (origin - m_System.ViewOrigin).sqrMagnitude;

            FxRandom random = m_System.Random;
            for (int i = 0; i < effectTemplate.Primitives.Count; i++)
            {
                FxPrimitiveTemplate fx = effectTemplate.Primitives[i];
                // CullRange 0 disables culling. The range is compared with the squared distance,
                // so it is in squared units. With 8 or more clients it shrinks by 8 over the
                // count, e.g. 16 clients halve it.
                if (fx.CullRange != 0)
                {
                    float cullRange = fx.CullRange;
                    if (AutoLodClientCount >= k_AutoLodClientCount)
                    {
                        cullRange *= k_AutoLodClientCount / (float)AutoLodClientCount;
                    }

                    if (squaredDistance > cullRange)
                    {
                        continue;
                    }
                }

                int count = fx.SpawnCount.GetRoundedVal(random);
                float timeSlot = 0f;
                // Spreads copies evenly over the width of the delay range, starting at 0: a range
                // of 100 to 300 with 4 copies gives a slot of 50 and delays 0, 50, 100 and 150.
                if ((fx.SpawnFlags & EFX_SPREAD_AUTO) != 0)
                {
                    timeSlot = Mathf.Abs(fx.SpawnDelay.Max - fx.SpawnDelay.Min) / count;
                }

                for (int j = 0; j < count; j++)
                {
                    int spawnDelay = (fx.SpawnFlags & EFX_SPREAD_AUTO) != 0
                        ? (int)(j * timeSlot)
                        : (int)fx.SpawnDelay.GetVal(random);

                    // A negative delay becomes a positive lateTime, so that spawn starts already
                    // advanced by that many milliseconds.
                    if (spawnDelay < 1)
                    {
                        if (entNum != -1 && m_System.World.TryGetLerpOrigin(entNum, out Vector3 entityOrigin))
                        {
                            CreateEffect(fx, entityOrigin, axis, -spawnDelay, cloudHandle);
                        }
                        else
                        {
                            CreateEffect(fx, origin, axis, -spawnDelay, cloudHandle);
                        }
                        continue;
                    }

                    ScheduledEffect scheduledEffect = m_ScheduledPool.Count > 0
                        ? m_ScheduledPool.Pop()
                        : new ScheduledEffect();
                    scheduledEffect.Parent = cloudHandle;
                    // The entry fires once m_System.Time reaches StartTime.
                    scheduledEffect.StartTime = m_System.Time + spawnDelay;
                    scheduledEffect.Template = fx;
                    scheduledEffect.EntNum = entNum;
                    scheduledEffect.Origin = origin;
                    scheduledEffect.Axis = axis;
                    if (m_System.IsCloudOutstanding(cloudHandle.Cloud, cloudHandle.Generation))
                    {
                        cloudHandle.Cloud.NumPending++;
                    }
                    m_FxSchedule.Add(scheduledEffect);
                }
            }
        }

        /// <summary>
        /// Fires every due queued spawn, then calls FX_Add with isAdvancing. The list is walked
        /// backward so RemoveAt does not skip the next entry. Due entries whose cloud is no longer
        /// outstanding are discarded without spawning. The time past StartTime becomes lateTime, so
        /// an entry due at 1000 handled at 1040 spawns 40 ms advanced.
        /// </summary>
        public void AddScheduledEffects(bool isAdvancing = true)
        {
            for (int i = m_FxSchedule.Count - 1; i >= 0; i--)
            {
                ScheduledEffect scheduledEffect = m_FxSchedule[i];
                if (scheduledEffect.StartTime > m_System.Time)
                {
                    continue;
                }

                FxCloudHandle parent = scheduledEffect.Parent;
                if (m_System.IsCloudOutstanding(parent.Cloud, parent.Generation))
                {
                    int timeOffset = m_System.Time - scheduledEffect.StartTime;
                    if (scheduledEffect.EntNum != -1 && m_System.World.TryGetLerpOrigin(scheduledEffect.EntNum, out Vector3 entityOrigin))
                    {
                        CreateEffect(scheduledEffect.Template, entityOrigin, scheduledEffect.Axis, timeOffset, parent);
                    }
                    else
                    {
                        CreateEffect(scheduledEffect.Template, scheduledEffect.Origin, scheduledEffect.Axis, timeOffset, parent);
                    }

                    if (m_System.IsCloudOutstanding(parent.Cloud, parent.Generation))
                    {
                        parent.Cloud.NumPending--;
                    }
                }

                m_FxSchedule.RemoveAt(i);
                // Clearing Template drops the pooled entry's reference to the primitive template.
                scheduledEffect.Template = null;
                m_ScheduledPool.Push(scheduledEffect);
            }

            m_System.FX_Add(isAdvancing);
        }

        /// <summary>
        /// Maps a path to its registry key: trims, turns backslashes into slashes and lowercases,
        /// then strips a trailing ".efx" and a leading "effects/". E.g. " Effects\Saber\Spark.EFX"
        /// becomes "saber/spark". A null name throws at Trim.
        /// </summary>
        public static string NormalizeEffectName(string file)
        {
            string normalized = file.Trim().Replace('\\', '/').ToLowerInvariant();
            if (normalized.EndsWith(k_EffectFileExtension, StringComparison.Ordinal))
            {
                normalized = normalized[..^k_EffectFileExtension.Length];
            }

            if (normalized.StartsWith(k_EffectsRootPrefix, StringComparison.Ordinal))
            {
                normalized = normalized[k_EffectsRootPrefix.Length..];
            }

            return normalized;
        }

        private enum MediaKind
        {
            Shader,
            Model,
            Sound
        }

        /// <summary>
        /// One queued copy of a primitive; Origin and Axis are the values given to PlayEffect,
        /// while an EntNum other than -1 is looked up again when the entry fires.
        /// </summary>
        private sealed class ScheduledEffect
        {
            public FxPrimitiveTemplate Template;
            public int StartTime;
            public FxCloudHandle Parent;
            public int EntNum;
            public Vector3 Origin;
            public FxAxis Axis;
        }

        /// <summary>
        /// Returns null for None and ScreenFlash, which RegisterEffect skips. Media and the four
        /// referenced effect lists are registered here, so loading an effect also loads every
        /// effect it names.
        /// </summary>
        private FxPrimitiveTemplate ParsePrimitive(EffectPrimitive source)
        {
            FxPrimitiveTemplate fx = FxPrimitiveTemplate.FromDefinition(source);
            if (fx.Type == FxPrimitiveType.None || fx.Type == FxPrimitiveType.ScreenFlash)
            {
                return null;
            }

            fx.MediaHandles = RegisterMedia(source, fx.Type);
            fx.ImpactFxHandles = RegisterEffects(source.ImpactFx);
            fx.DeathFxHandles = RegisterEffects(source.DeathFx);
            fx.EmitterFxHandles = RegisterEffects(source.EmitFx);
            fx.PlayFxHandles = RegisterEffects(source.PlayFx);
            return fx;
        }

        /// <summary>
        /// Shaders, models and sounds are appended into one handle list in that order, so a
        /// primitive mixing kinds draws from all of them; a Sound primitive with no entries only
        /// logs a warning.
        /// </summary>
        private FxMediaHandles RegisterMedia(EffectPrimitive source, FxPrimitiveType type)
        {
            List<int> list = new();
            AddHandles(list, source.Shaders, MediaKind.Shader);
            AddHandles(list, source.Models, MediaKind.Model);
            AddHandles(list, source.Sounds, MediaKind.Sound);

            if (list.Count == 0 && type == FxPrimitiveType.Sound)
            {
                Debug.LogWarning("[FxScheduler] Sound primitive without sounds.");
            }

            return new FxMediaHandles(list.ToArray());
        }

        private void AddHandles(List<int> handles, List<string> names, MediaKind kind)
        {
            if (names == null)
            {
                return;
            }

            for (int i = 0; i < names.Count; i++)
            {
                int handle = kind switch
                {
                    MediaKind.Shader => m_System.Renderer.RegisterShader(names[i]),
                    MediaKind.Model => m_System.Renderer.RegisterModel(names[i]),
                    MediaKind.Sound => m_System.World.RegisterSound(names[i]),
                    _ => 0
                };
                handles.Add(handle);
            }
        }

        /// <summary>
        /// Returns default when there are no names. Each name goes through RegisterEffect, so
        /// failed names keep a 0 handle in the array.
        /// </summary>
        private FxMediaHandles RegisterEffects(List<string> names)
        {
            if (names == null || names.Count == 0)
            {
                return default;
            }

            int[] handles = new int[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                handles[i] = RegisterEffect(names[i]);
            }

            return new FxMediaHandles(handles);
        }
    }
}
