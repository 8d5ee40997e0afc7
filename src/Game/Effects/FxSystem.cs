/*
 * Owns a fixed table of live effect primitives and drives their per-frame life cycle. Callers
 * first set the clock and view with AdjustTime_Pos, or only the view with AdjustPos. FX_Add then
 * expires, updates, culls and draws each table entry before handing off to the marks and
 * local-entity helpers. Each FX_Add* creator takes a primitive from a reuse pool and fills its
 * start and end values and curve parameters. It then places the primitive either in a free table
 * slot or inside a cloud whose generation still matches the caller's handle. Released primitives
 * return to the pool with their generation bumped, which is how stale cloud handles are detected.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.EffectManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// A null table entry is a free slot. Effects added to a cloud do not take a table slot; only
    /// the cloud itself does.
    /// </summary>
    public sealed class FxSystem
    {
        public const int k_MaxEffects = 1800;
        /// <summary>
        /// Lifetime that FX_AddCloud gives every cloud; like other kill times, it is added to Time
        /// when the cloud is placed.
        /// </summary>
        public const int k_CloudKillTime = 99999;
        public const int SURF_NOIMPACT = 0x80000;
        public const float DEFAULT_GRAVITY = 800.0f;
        /// <summary>
        /// Scales the random draw into the integer seed stored on each electricity bolt.
        /// </summary>
        private const float k_ElectricitySeedRange = 1265536.0f;

        private readonly FxPrimitive[] m_EffectList = new FxPrimitive[k_MaxEffects];
        /// <summary>
        /// Released primitives wait here, and Allocate reuses them before constructing any new
        /// object.
        /// </summary>
        private readonly Stack<FxPrimitive> m_Pool = new Stack<FxPrimitive>();
        /// <summary>
        /// Scratch buffer reused by DrawPoly for world-space corners; its size matches the
        /// five-corner limit that FX_AddPoly enforces.
        /// </summary>
        private readonly Vector3[] m_PolyVerts = new Vector3[5];

        private int m_NextPrimitiveId = 1;
        /// <summary>
        /// Slot to try first when placing an effect; FX_FreeMember sets it to the index it just
        /// freed.
        /// </summary>
        private int m_NextValidEffect;
        /// <summary>
        /// Limits the out-of-effects warning to once per FxSystem instance.
        /// </summary>
        private bool m_HasWarnedOutOfEffects;
        private bool m_IsAdvancing = true;

        public FxSystem(IFxWorld world, IFxRenderer renderer, FxRandom random, Func<string, EffectDefinition> effectLookup)
        {
            // World, Renderer and Random must be non-null, or the constructor throws; the three
            // helpers are created last and each receives this system.
            World = world ?? throw new ArgumentNullException(nameof(world));
            Renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
            Random = random ?? throw new ArgumentNullException(nameof(random));
            Scheduler = new FxScheduler(this, effectLookup);
            Marks = new FxMarks(this);
            LocalEntities = new FxLocalEntities(this);
        }

        public int Time { get; private set; }
        public int OldTime { get; private set; }
        public int FrameTime { get; private set; }
        public Vector3 ViewOrigin { get; private set; }
        public Vector3 ViewAxis0 { get; private set; }
        public int ActiveFx { get; private set; }
        public int DrawnFx { get; private set; }
        public bool IsFrozen { get; set; }

        public IFxWorld World { get; }
        public IFxRenderer Renderer { get; }
        public FxRandom Random { get; }
        public FxScheduler Scheduler { get; }
        public FxMarks Marks { get; }
        public FxLocalEntities LocalEntities { get; }

        public void AdjustTime_Pos(int time, Vector3 viewOrigin, Vector3 viewAxis0)
        {
            // While frozen, the clock and view stay put and FrameTime is zeroed, so FX_Add skips
            // updates and every creator refuses to add effects.
            if (IsFrozen)
            {
                FrameTime = 0;
                return;
            }

            ViewOrigin = viewOrigin;
            ViewAxis0 = viewAxis0;
            // Example: a previous Time of 1000 and a new time of 1016 give FrameTime 16. A time
            // earlier than the last one makes FrameTime negative, which FX_Add and the creators
            // treat like a frozen frame.
            OldTime = Time;
            Time = time;
            FrameTime = Time - OldTime;
        }

        public void AdjustPos(Vector3 viewOrigin, Vector3 viewAxis0)
        {
            // Updates only the view; Time and FrameTime stay as they were.
            if (!IsFrozen)
            {
                ViewOrigin = viewOrigin;
                ViewAxis0 = viewAxis0;
            }
        }

        public void FX_Add(bool isAdvancing = true)
        {
            // Passing false draws effects without updating them and also stops local entities from
            // advancing during this pass.
            m_IsAdvancing = isAdvancing;
            DrawnFx = 0;
            for (int i = 0; i < k_MaxEffects; i++)
            {
                FxPrimitive effect = m_EffectList[i];
                if (effect == null)
                {
                    continue;
                }

                // Expiry is checked before Update, so an effect past KillTime is freed without a
                // final update; the flag bit is cleared before FX_FreeMember runs Die.
                if (Time > effect.KillTime)
                {
                    effect.Flags &= ~0x40000000;
                    FX_FreeMember(i);
                    continue;
                }

                // Update returning false ends the effect early. Update is skipped entirely when no
                // time has passed.
                if (FrameTime > 0 && m_IsAdvancing && !effect.Update(this))
                {
                    FX_FreeMember(i);
                    continue;
                }

                // A true result from Cull keeps the effect alive but leaves it uncounted and
                // undrawn this frame.
                if (!effect.Cull(this))
                {
                    DrawnFx++;
                    effect.Draw(this);
                }
            }

            // Marks and local entities are processed after all table effects each frame.
            Marks.AddMarks();
            LocalEntities.AddLocalEntities(FrameTime > 0 && m_IsAdvancing);
        }

        public void FX_Stop()
        {
            // Scheduled work is cleared first. Then every table entry, including cloud children,
            // goes back to the pool without Die being called, unlike FX_FreeMember.
            Scheduler.Clean();
            for (int i = 0; i < k_MaxEffects; i++)
            {
                FxPrimitive effect = m_EffectList[i];
                if (effect != null)
                {
                    ReleaseTree(effect);
                    m_EffectList[i] = null;
                }
            }

            ActiveFx = 0;
            // The slot search restarts from the first slot.
            m_NextValidEffect = 0;
            Marks.Clear();
            LocalEntities.Clear();
        }

        internal FxCloudHandle FX_AddCloud()
        {
            // A cloud always takes a table slot. The handle records its current generation so
            // later effects can detect whether the cloud was freed and reused.
            FxPrimitive cloud = Allocate(FxPrimitiveKind.Cloud);
            FX_AddPrimitive(cloud, null, 0, k_CloudKillTime);
            return new FxCloudHandle(cloud);
        }

        internal FxPrimitive FX_AddParticle(FxCloudHandle effectCloud,
            Vector3 org,
            Vector3 vel,
            Vector3 accel,
            float size1,
            float size2,
            float sizeParm,
            float alpha1,
            float alpha2,
            float alphaParm,
            Vector3 sRGB,
            Vector3 eRGB,
            float rgbParm,
            float rotation,
            float rotationDelta,
            Vector3 min,
            Vector3 max,
            float elasticity,
            int deathID,
            int impactID,
            int killTime,
            int shader,
            int flags)
        {
            // Nothing is created unless time advanced this frame, so callers must handle a null
            // result.
            if (FrameTime < 1)
            {
                return null;
            }

            FxPrimitive effect = Allocate(FxPrimitiveKind.Particle);
            effect.Origin1 = org;
            effect.Vel = vel;
            effect.Accel = accel;
            // The curve selectors come from the flags argument, not effect.Flags, which is
            // assigned afterwards.
            SetRGB(effect, sRGB, eRGB, rgbParm, flags, killTime);
            SetAlpha(effect, alpha1, alpha2, alphaParm, flags, killTime);
            SetSize(effect, size1, size2, sizeParm, flags, killTime);
            effect.Flags = flags;
            effect.RefShader = shader;
            effect.RefRotation = rotation;
            effect.RotationDelta = rotationDelta;
            effect.Elasticity = elasticity;
            effect.Min = min;
            effect.Max = max;
            effect.DeathFxID = deathID;
            effect.ImpactFxID = impactID;
            // Finish returns null and sends the particle back to the pool if the cloud handle is
            // stale.
            return Finish(effect, effectCloud, killTime);
        }

        internal FxPrimitive FX_AddLine(FxCloudHandle effectCloud,
            Vector3 start,
            Vector3 end,
            float size1,
            float size2,
            float sizeParm,
            float alpha1,
            float alpha2,
            float alphaParm,
            Vector3 sRGB,
            Vector3 eRGB,
            float rgbParm,
            int killTime,
            int shader,
            int flags)
        {
            if (FrameTime < 1)
            {
                return null;
            }

            FxPrimitive effect = Allocate(FxPrimitiveKind.Line);
            effect.Origin1 = start;
            effect.Origin2 = end;
            SetRGB(effect, sRGB, eRGB, rgbParm, flags, killTime);
            SetAlpha(effect, alpha1, alpha2, alphaParm, flags, killTime);
            SetSize(effect, size1, size2, sizeParm, flags, killTime);
            effect.RefShader = shader;
            effect.Flags = flags;
            return Finish(effect, effectCloud, killTime);
        }

        internal FxPrimitive FX_AddElectricity(FxCloudHandle effectCloud,
            Vector3 start,
            Vector3 end,
            float size1,
            float size2,
            float sizeParm,
            float alpha1,
            float alpha2,
            float alphaParm,
            Vector3 sRGB,
            Vector3 eRGB,
            float rgbParm,
            float chaos,
            int killTime,
            int shader,
            int flags)
        {
            if (FrameTime < 1)
            {
                return null;
            }

            FxPrimitive effect = Allocate(FxPrimitiveKind.Electricity);
            effect.Origin1 = start;
            effect.Origin2 = end;
            SetRGB(effect, sRGB, eRGB, rgbParm, flags, killTime);
            SetAlpha(effect, alpha1, alpha2, alphaParm, flags, killTime);
            SetSize(effect, size1, size2, sizeParm, flags, killTime);
            effect.RefShader = shader;
            effect.Flags = flags;
            effect.Chaos = chaos;
            // Seed and end time are set only after placement succeeds, because a rejected
            // primitive is already back in the pool.
            if (Finish(effect, effectCloud, killTime) == null)
            {
                return null;
            }

            effect.ElectricitySeed = (int)(Random.random() * k_ElectricitySeedRange);
            // The bolt's span comes from the TimeStart and TimeEnd that Finish just set.
            effect.ElectricityEndTime = Time + (effect.TimeEnd - effect.TimeStart);
            return effect;
        }

        internal FxPrimitive FX_AddTail(FxCloudHandle effectCloud,
            Vector3 org,
            Vector3 vel,
            Vector3 accel,
            float size1,
            float size2,
            float sizeParm,
            float length1,
            float length2,
            float lengthParm,
            float alpha1,
            float alpha2,
            float alphaParm,
            Vector3 sRGB,
            Vector3 eRGB,
            float rgbParm,
            Vector3 min,
            Vector3 max,
            float elasticity,
            int deathID,
            int impactID,
            int killTime,
            int shader,
            int flags)
        {
            if (FrameTime < 1)
            {
                return null;
            }

            FxPrimitive effect = Allocate(FxPrimitiveKind.Tail);
            effect.Origin1 = org;
            effect.Vel = vel;
            effect.Accel = accel;
            SetRGB(effect, sRGB, eRGB, rgbParm, flags, killTime);
            SetAlpha(effect, alpha1, alpha2, alphaParm, flags, killTime);
            SetSize(effect, size1, size2, sizeParm, flags, killTime);
            // Length reads its curve selector from flag bits 12 to 15.
            SetLength(effect, length1, length2, lengthParm, flags, killTime);
            effect.Flags = flags;
            effect.RefShader = shader;
            effect.Elasticity = elasticity;
            effect.Min = min;
            effect.Max = max;
            effect.DeathFxID = deathID;
            effect.ImpactFxID = impactID;
            return Finish(effect, effectCloud, killTime);
        }

        internal FxPrimitive FX_AddCylinder(FxCloudHandle effectCloud,
            Vector3 start,
            Vector3 normal,
            float size1s,
            float size1e,
            float size1Parm,
            float size2s,
            float size2e,
            float size2Parm,
            float length1,
            float length2,
            float lengthParm,
            float alpha1,
            float alpha2,
            float alphaParm,
            Vector3 rgb1,
            Vector3 rgb2,
            float rgbParm,
            int killTime,
            int shader,
            int flags)
        {
            if (FrameTime < 1)
            {
                return null;
            }

            FxPrimitive effect = Allocate(FxPrimitiveKind.Cylinder);
            effect.Origin1 = start;
            effect.RefAxis0 = normal;
            SetRGB(effect, rgb1, rgb2, rgbParm, flags, killTime);
            SetSize(effect, size1s, size1e, size1Parm, flags, killTime);
            effect.Size2Start = size2s;
            effect.Size2End = size2e;
            // The second size takes its curve selector from flag bits 16 to 19, the field just
            // above length.
            effect.Size2Parm = FxCurves.ConvertParm((flags >> 16) & 15, size2Parm, killTime, Time);
            SetLength(effect, length1, length2, lengthParm, flags, killTime);
            SetAlpha(effect, alpha1, alpha2, alphaParm, flags, killTime);
            effect.RefShader = shader;
            effect.Flags = flags;
            return Finish(effect, effectCloud, killTime);
        }

        internal FxPrimitive FX_AddEmitter(Vector3 org,
            Vector3 vel,
            Vector3 accel,
            float size1,
            float size2,
            float sizeParm,
            float alpha1,
            float alpha2,
            float alphaParm,
            Vector3 rgb1,
            Vector3 rgb2,
            float rgbParm,
            Vector3 angs,
            Vector3 deltaAngs,
            Vector3 min,
            Vector3 max,
            float elasticity,
            int deathID,
            int impactID,
            int emitterID,
            float density,
            float variance,
            int killTime,
            int model,
            int flags)
        {
            if (FrameTime < 1)
            {
                return null;
            }

            // Emitters never join a cloud: the default handle has no cloud, so they always take a
            // table slot.
            FxPrimitive effect = Allocate(FxPrimitiveKind.Emitter);
            effect.Origin1 = org;
            effect.Vel = vel;
            effect.Accel = accel;
            SetRGB(effect, rgb1, rgb2, rgbParm, flags, killTime);
            SetSize(effect, size1, size2, sizeParm, flags, killTime);
            SetAlpha(effect, alpha1, alpha2, alphaParm, flags, killTime);
            effect.Angles = angs;
            effect.AngleDelta = deltaAngs;
            effect.Flags = flags;
            effect.RefModel = model;
            effect.Elasticity = elasticity;
            effect.Min = min;
            effect.Max = max;
            effect.DeathFxID = deathID;
            effect.ImpactFxID = impactID;
            effect.EmitterFxID = emitterID;
            effect.Density = density;
            effect.Variance = variance;
            // Tracking starts from the creation frame's Time and initial velocity, with a fully
            // opaque white tint.
            effect.OldTime = Time;
            effect.OldVelocity = vel;
            effect.RefShaderRGBA = new Color32(255, 255, 255, 255);
            return Finish(effect, default, killTime);
        }

        internal FxPrimitive FX_AddLight(Vector3 org,
            float size1,
            float size2,
            float sizeParm,
            Vector3 rgb1,
            Vector3 rgb2,
            float rgbParm,
            int killTime,
            int flags)
        {
            if (FrameTime < 1)
            {
                return null;
            }

            FxPrimitive effect = Allocate(FxPrimitiveKind.Light);
            effect.Origin1 = org;
            SetRGB(effect, rgb1, rgb2, rgbParm, flags, killTime);
            SetSize(effect, size1, size2, sizeParm, flags, killTime);
            effect.Flags = flags;
            return Finish(effect, default, killTime);
        }

        internal FxPrimitive FX_AddOrientedParticle(FxCloudHandle effectCloud,
            Vector3 org,
            Vector3 norm,
            Vector3 vel,
            Vector3 accel,
            float size1,
            float size2,
            float sizeParm,
            float alpha1,
            float alpha2,
            float alphaParm,
            Vector3 rgb1,
            Vector3 rgb2,
            float rgbParm,
            float rotation,
            float rotationDelta,
            Vector3 min,
            Vector3 max,
            float bounce,
            int deathID,
            int impactID,
            int killTime,
            int shader,
            int flags)
        {
            if (FrameTime < 1)
            {
                return null;
            }

            FxPrimitive effect = Allocate(FxPrimitiveKind.OrientedParticle);
            effect.Origin1 = org;
            effect.Normal = norm;
            effect.Vel = vel;
            effect.Accel = accel;
            SetRGB(effect, rgb1, rgb2, rgbParm, flags, killTime);
            SetAlpha(effect, alpha1, alpha2, alphaParm, flags, killTime);
            SetSize(effect, size1, size2, sizeParm, flags, killTime);
            effect.Flags = flags;
            effect.RefShader = shader;
            effect.RefRotation = rotation;
            effect.RotationDelta = rotationDelta;
            effect.Elasticity = bounce;
            effect.Min = min;
            effect.Max = max;
            effect.DeathFxID = deathID;
            effect.ImpactFxID = impactID;
            return Finish(effect, effectCloud, killTime);
        }

        public bool FX_AddPoly(Vector3[] verts,
            Vector2[] st,
            int numVerts,
            Vector3 vel,
            Vector3 accel,
            float alpha1,
            float alpha2,
            float alphaParm,
            Vector3 rgb1,
            Vector3 rgb2,
            float rgbParm,
            Vector3 rotationDelta,
            float bounce,
            int motionDelay,
            int killTime,
            int shader,
            int flags)
        {
            // Returns false when no time passed, verts is null or more than five corners are
            // given, since DrawPoly's scratch buffer holds five.
            if (FrameTime < 1 || verts == null || numVerts > 5)
            {
                return false;
            }

            FxPrimitive effect = Allocate(FxPrimitiveKind.Poly);
            effect.EnsurePolyBuffers();
            for (int i = 0; i < numVerts; i++)
            {
                effect.Org[i] = verts[i];
                effect.ST[i] = st[i];
            }

            effect.Vel = vel;
            effect.Accel = accel;
            SetRGB(effect, rgb1, rgb2, rgbParm, flags, killTime);
            SetAlpha(effect, alpha1, alpha2, alphaParm, flags, killTime);
            effect.Flags = flags;
            effect.RefShader = shader;
            effect.RotDelta = rotationDelta;
            effect.Elasticity = bounce;
            // TimeStamp is set motionDelay past the current Time.
            effect.TimeStamp = Time + motionDelay;
            effect.Count = numVerts;
            // PolyInit runs before placement, after the corners, velocity, flags and count have
            // been copied in.
            effect.PolyInit(this);
            return Finish(effect, default, killTime) != null;
        }

        private FxPrimitive Finish(FxPrimitive effect, FxCloudHandle effectCloud, int killTime)
        {
            // A default handle has a null Cloud, which routes the effect to a table slot instead
            // of a cloud.
            return FX_AddPrimitive(effect, effectCloud.Cloud, effectCloud.Generation, killTime) ? effect : null;
        }

        /// <summary>
        /// Each attribute's curve mode sits in its own 4-bit field of flags: alpha in bits 0–3, RGB
        /// in 4–7, size in 8–11 and length in 12–15. Example: flags 0x0310 selects RGB mode 1, size
        /// mode 3 and alpha mode 0.
        /// </summary>
        private void SetRGB(FxPrimitive effect, Vector3 start, Vector3 end, float parm, int flags, int killTime)
        {
            effect.RGBStart = start;
            effect.RGBEnd = end;
            effect.RGBParm = FxCurves.ConvertParm((flags >> 4) & 15, parm, killTime, Time);
        }

        private void SetAlpha(FxPrimitive effect, float start, float end, float parm, int flags, int killTime)
        {
            effect.AlphaStart = start;
            effect.AlphaEnd = end;
            effect.AlphaParm = FxCurves.ConvertParm(flags & 15, parm, killTime, Time);
        }

        private void SetSize(FxPrimitive effect, float start, float end, float parm, int flags, int killTime)
        {
            effect.SizeStart = start;
            effect.SizeEnd = end;
            effect.SizeParm = FxCurves.ConvertParm((flags >> 8) & 15, parm, killTime, Time);
        }

        private void SetLength(FxPrimitive effect, float start, float end, float parm, int flags, int killTime)
        {
            effect.LengthStart = start;
            effect.LengthEnd = end;
            effect.LengthParm = FxCurves.ConvertParm((flags >> 12) & 15, parm, killTime, Time);
        }

        internal bool IsCloudOutstanding(FxPrimitive cloud, int generation)
        {
            // A handle goes stale once its cloud is released, which sets Kind to Free, or once the
            // object is reused, since every release bumps Generation.
            return cloud != null && cloud.Kind == FxPrimitiveKind.Cloud && cloud.Generation == generation;
        }

        internal void ReleasePrimitive(FxPrimitive effect)
        {
            // Any table slot holding the primitive is left as it is; callers must clear it
            // themselves.
            effect.Kind = FxPrimitiveKind.Free;
            effect.Generation++;
            effect.Next = null;
            ActiveFx--;
            m_Pool.Push(effect);
        }

        internal void DrawPoly(FxPrimitive poly)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                // Poly corners are stored relative to Origin1 and are turned into world positions
                // here.
                m_PolyVerts[i] = poly.Origin1 + poly.Org[i];
            }

            Renderer.AddPoly(poly.RefShader, poly.RefShaderTime, m_PolyVerts, poly.ST, poly.Count, poly.RefShaderRGBA);
        }

        private FxPrimitive Allocate(FxPrimitiveKind kind)
        {
            // New primitives get increasing ids, while pooled ones keep the id they were built
            // with; Reset prepares either for the requested kind.
            FxPrimitive effect = m_Pool.Count > 0 ? m_Pool.Pop() : new FxPrimitive(m_NextPrimitiveId++);
            effect.Reset(kind);
            return effect;
        }

        private void FX_FreeMember(int index)
        {
            FxPrimitive effect = m_EffectList[index];
            // Die runs while the primitive still has its live kind; the release then marks it Free
            // and returns it to the pool.
            effect.Die(this);
            ReleasePrimitive(effect);
            m_EffectList[index] = null;
            // The freed index becomes the hint, so the next placement reuses it without scanning.
            m_NextValidEffect = index;
        }

        private int FX_GetValidEffect()
        {
            if (m_EffectList[m_NextValidEffect] == null)
            {
                return m_NextValidEffect;
            }

            // The hint slot is taken, so the table is scanned from slot 0 for the first free
            // entry.
            for (int i = 0; i < k_MaxEffects; i++)
            {
                if (m_EffectList[i] == null)
                {
                    return i;
                }
            }

            if (!m_HasWarnedOutOfEffects)
            {
                m_HasWarnedOutOfEffects = true;
                Debug.LogWarning("[FxSystem] FX system out of effects");
            }

            // With every slot full, the effect in slot 0 is evicted, with Die run on it, to make
            // room for the new one.
            FX_FreeMember(0);
            return 0;
        }

        private bool FX_AddPrimitive(FxPrimitive effect, FxPrimitive effectCloud, int cloudGeneration, int killTime)
        {
            // ActiveFx counts the effect before the cloud check, and a rejection undoes this
            // through the decrement in ReleasePrimitive.
            ActiveFx++;
            if (effectCloud == null)
            {
                int index = FX_GetValidEffect();
                m_EffectList[index] = effect;
            }
            else if (!IsCloudOutstanding(effectCloud, cloudGeneration))
            {
                ReleasePrimitive(effect);
                return false;
            }
            else
            {
                effectCloud.AddEffect(effect);
            }

            // Kill time is relative to the current Time. Example: Time 5000 with killTime 300
            // expires on the first FX_Add where Time exceeds 5300.
            effect.KillTime = Time + killTime;
            effect.SetTimeStart(Time);
            effect.TimeEnd = Time + killTime;
            return true;
        }

        private void ReleaseTree(FxPrimitive effect)
        {
            // Only the cloud's Next chain is released. Each child's Next is read before its
            // release because ReleasePrimitive nulls it.
            if (effect.Kind == FxPrimitiveKind.Cloud)
            {
                FxPrimitive child = effect.Next;
                while (child != null)
                {
                    FxPrimitive next = child.Next;
                    ReleasePrimitive(child);
                    child = next;
                }
            }

            ReleasePrimitive(effect);
        }
    }

    /// <summary>
    /// Pairs a cloud with the generation it had when the handle was made, so IsCloudOutstanding can
    /// tell when the same object has been freed or reused.
    /// </summary>
    internal readonly struct FxCloudHandle
    {
        public readonly FxPrimitive Cloud;
        public readonly int Generation;

        public FxCloudHandle(FxPrimitive cloud)
        {
            Cloud = cloud;
            // A null cloud gives generation 0 and a handle whose effects go to table slots.
            Generation = cloud != null ? cloud.Generation : 0;
        }
    }

    /// <summary>
    /// Holds three axis vectors exactly as given, without normalizing them.
    /// </summary>
    public readonly struct FxAxis
    {
        public readonly Vector3 Axis0;
        public readonly Vector3 Axis1;
        public readonly Vector3 Axis2;

        public FxAxis(Vector3 axis0, Vector3 axis1, Vector3 axis2)
        {
            Axis0 = axis0;
            Axis1 = axis1;
            Axis2 = axis2;
        }
    }
}
