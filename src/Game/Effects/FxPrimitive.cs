using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// One live primitive of the effect system, its kind telling how it moves and draws. FxSystem
    /// sets the start values; each advancing frame Update moves it and evaluates its size, length,
    /// colour and alpha curves over its life, and Draw hands the result to the renderer. A cloud
    /// holds the primitives of one played effect through Next and updates and draws them.
    /// </summary>
    internal sealed class FxPrimitive
    {
        private const int k_MaxPolyVerts = 5;
        /// <summary>
        /// A bounce off an upward-facing surface that leaves less upward speed than this (units/s)
        /// stops the primitive.
        /// </summary>
        private const float k_StopSpeed = 10f;

        private static readonly Vector3 s_AxisX = new Vector3(1f, 0f, 0f);
        private static readonly Vector3 s_AxisY = new Vector3(0f, 1f, 0f);
        private static readonly Vector3 s_AxisZ = new Vector3(0f, 0f, 1f);

        /// <summary>Kept for the object's whole life; the renderer keys models and lights by it.</summary>
        public readonly int Id;

        public FxPrimitiveKind Kind;
        /// <summary>Bumped on every release, so a cloud handle taken earlier no longer matches.</summary>
        public int Generation;
        /// <summary>A cloud's first child, and each child's next sibling.</summary>
        public FxPrimitive Next;
        /// <summary>Queued spawns that will still join this cloud; it lives while any remain.</summary>
        public int NumPending;

        public int Flags;
        public int KillTime;
        public int TimeStart;
        public int TimeEnd;

        public Vector3 Origin1;
        public Vector3 Origin2;
        public Vector3 Vel;
        public Vector3 Accel;
        public Vector3 Normal;
        public Vector3 Min;
        public Vector3 Max;
        public Vector3 RefAxis0;

        public Vector3 RGBStart;
        public Vector3 RGBEnd;
        public float RGBParm;
        public float AlphaStart;
        public float AlphaEnd;
        public float AlphaParm;
        public float SizeStart;
        public float SizeEnd;
        public float SizeParm;
        public float Size2Start;
        public float Size2End;
        public float Size2Parm;
        public float LengthStart;
        public float LengthEnd;
        public float LengthParm;

        public int RefShader;
        public int RefModel;
        /// <summary>Seconds; with FX_SET_SHADER_TIME the shader animates from the start time.</summary>
        public float RefShaderTime;
        public Color32 RefShaderRGBA;
        /// <summary>Degrees, turning by RotationDelta degrees per second.</summary>
        public float RefRotation;
        public float RotationDelta;
        public float Elasticity;

        public int DeathFxID;
        public int ImpactFxID;
        public int EmitterFxID;
        /// <summary>Emitters: units travelled between two emitted effects, stretched by up to Variance.</summary>
        public float Density;
        public float Variance;
        /// <summary>Emitters: time and velocity at the last emission.</summary>
        public int OldTime;
        public Vector3 OldVelocity;
        /// <summary>Emitters: model angles in degrees, turning by AngleDelta degrees per second.</summary>
        public Vector3 Angles;
        public Vector3 AngleDelta;

        public float Chaos;
        public int ElectricitySeed;
        public int ElectricityEndTime;

        /// <summary>Polys: vertices relative to Origin1, texture coordinates and vertex count.</summary>
        public Vector3[] Org;
        public Vector2[] ST;
        public int Count;
        /// <summary>Polys: degrees per second about the x, y and z axes.</summary>
        public Vector3 RotDelta;
        /// <summary>Polys: the time from which they move.</summary>
        public int TimeStamp;

        private float m_Size;
        private float m_Size2;
        private float m_Length;
        private Vector3 m_RGB;

        public FxPrimitive(int id)
        {
            Id = id;
        }

        /// <summary>Clears every value but Id, Generation and the poly buffers.</summary>
        public void Reset(FxPrimitiveKind kind)
        {
            Kind = kind;
            Next = null;
            NumPending = 0;
            Flags = 0;
            KillTime = TimeStart = TimeEnd = 0;
            Origin1 = Origin2 = Vel = Accel = Normal = Min = Max = RefAxis0 = Vector3.zero;
            RGBStart = RGBEnd = Vector3.zero;
            RGBParm = AlphaStart = AlphaEnd = AlphaParm = 0f;
            SizeStart = SizeEnd = SizeParm = Size2Start = Size2End = Size2Parm = 0f;
            LengthStart = LengthEnd = LengthParm = 0f;
            RefShader = RefModel = 0;
            RefShaderTime = RefRotation = RotationDelta = Elasticity = 0f;
            RefShaderRGBA = default;
            DeathFxID = ImpactFxID = EmitterFxID = 0;
            Density = Variance = 0f;
            OldTime = 0;
            OldVelocity = Angles = AngleDelta = RotDelta = Vector3.zero;
            Chaos = 0f;
            ElectricitySeed = ElectricityEndTime = 0;
            Count = TimeStamp = 0;
            m_Size = m_Size2 = m_Length = 0f;
            m_RGB = Vector3.zero;
        }

        /// <summary>Flags must be set first: they decide whether the shader time follows the start.</summary>
        public void SetTimeStart(int time)
        {
            TimeStart = time;
            RefShaderTime = (Flags & FxFlags.FX_SET_SHADER_TIME) != 0 ? time * 0.001f : 0f;
        }

        /// <summary>Clouds only: the newest child goes first.</summary>
        public void AddEffect(FxPrimitive effect)
        {
            effect.Next = Next;
            Next = effect;
        }

        public void EnsurePolyBuffers()
        {
            if (Org == null)
            {
                Org = new Vector3[k_MaxPolyVerts];
                ST = new Vector2[k_MaxPolyVerts];
            }
        }

        /// <summary>
        /// Moves the poly's origin to the centre of its vertices and stores them relative to it,
        /// so they can turn about that centre.
        /// </summary>
        public void PolyInit(FxSystem system)
        {
            Vector3 center = Vector3.zero;
            for (int i = 0; i < Count; i++)
            {
                center += Org[i];
            }

            center /= Count;
            for (int i = 0; i < Count; i++)
            {
                Org[i] -= center;
            }

            Origin1 = center;
        }

        /// <summary>
        /// Advances one frame. False ends the primitive: a cloud with no children and no pending
        /// spawns, or a moving primitive that hit something it dies on.
        /// </summary>
        public bool Update(FxSystem system)
        {
            switch (Kind)
            {
                case FxPrimitiveKind.Cloud:
                    return UpdateCloud(system);
                case FxPrimitiveKind.Particle:
                case FxPrimitiveKind.OrientedParticle:
                case FxPrimitiveKind.Tail:
                    if (!UpdateOrigin(system))
                    {
                        return false;
                    }
                    RefRotation += RotationDelta * system.FrameTime * 0.001f;
                    break;
                case FxPrimitiveKind.Emitter:
                    if (!UpdateOrigin(system))
                    {
                        return false;
                    }
                    Angles += AngleDelta * (system.FrameTime * 0.001f);
                    Emit(system);
                    break;
                case FxPrimitiveKind.Poly:
                    // A poly holds still until its motion delay has passed.
                    if (system.Time >= TimeStamp)
                    {
                        if (!UpdateOrigin(system))
                        {
                            return false;
                        }
                        RotatePoly(system.FrameTime * 0.001f);
                    }
                    break;
            }

            m_Size = Evaluate(system, FxFlags.FX_SIZE_SHIFT, SizeStart, SizeEnd, SizeParm);
            m_Size2 = Evaluate(system, FxFlags.FX_SIZE2_SHIFT, Size2Start, Size2End, Size2Parm);
            m_Length = Evaluate(system, FxFlags.FX_LENGTH_SHIFT, LengthStart, LengthEnd, LengthParm);
            float percent = Percent(system, FxFlags.FX_RGB_SHIFT, RGBParm);
            m_RGB = new Vector3(
                FxCurves.Interpolate(RGBStart.x, RGBEnd.x, percent),
                FxCurves.Interpolate(RGBStart.y, RGBEnd.y, percent),
                FxCurves.Interpolate(RGBStart.z, RGBEnd.z, percent));
            float alpha = Evaluate(system, FxFlags.FX_ALPHA_SHIFT, AlphaStart, AlphaEnd, AlphaParm);
            // With useAlpha the shader blends by the alpha channel; otherwise the colour itself
            // fades, which is what additive shaders show.
            RefShaderRGBA = (Flags & FxFlags.FX_USE_ALPHA) != 0
                ? FxCurves.ClampVec(m_RGB, (byte)Mathf.Clamp((int)(alpha * 255f), 0, 255))
                : FxCurves.ClampVec(m_RGB * alpha, 255);
            return true;
        }

        /// <summary>True skips the draw: a point primitive further behind the view than its extent.</summary>
        public bool Cull(FxSystem system)
        {
            switch (Kind)
            {
                case FxPrimitiveKind.Particle:
                case FxPrimitiveKind.OrientedParticle:
                case FxPrimitiveKind.Tail:
                case FxPrimitiveKind.Emitter:
                    return Vector3.Dot(Origin1 - system.ViewOrigin, system.ViewAxis0) < -(m_Size + m_Length);
                default:
                    return false;
            }
        }

        public void Draw(FxSystem system)
        {
            IFxRenderer renderer = system.Renderer;
            bool depthHack = (Flags & FxFlags.FX_DEPTH_HACK) != 0;
            switch (Kind)
            {
                case FxPrimitiveKind.Cloud:
                    for (FxPrimitive child = Next; child != null; child = child.Next)
                    {
                        if (!child.Cull(system))
                        {
                            child.Draw(system);
                        }
                    }
                    break;
                case FxPrimitiveKind.Particle:
                    renderer.AddSprite(RefShader, RefShaderTime, Origin1, m_Size, RefRotation, RefShaderRGBA, depthHack);
                    break;
                case FxPrimitiveKind.OrientedParticle:
                    renderer.AddOrientedQuad(RefShader, RefShaderTime, Origin1, Normal, m_Size, RefRotation, RefShaderRGBA, depthHack);
                    break;
                case FxPrimitiveKind.Line:
                    renderer.AddLine(RefShader, RefShaderTime, Origin1, Origin2, m_Size, RefShaderRGBA, depthHack);
                    break;
                case FxPrimitiveKind.Electricity:
                    renderer.AddElectricity(RefShader, RefShaderTime, Origin1, Origin2, m_Size, Chaos, ElectricitySeed,
                        (Flags & FxFlags.FX_TAPER) != 0, GrowPercent(system), RefShaderRGBA, depthHack);
                    break;
                case FxPrimitiveKind.Tail:
                    // The tail trails its head against the direction of travel; at rest it has
                    // no direction and is not drawn.
                    Vector3 direction = Vel;
                    if (FxMath.VectorNormalize(ref direction) > 0f)
                    {
                        renderer.AddLine(RefShader, RefShaderTime, Origin1, Origin1 - m_Length * direction, m_Size,
                            RefShaderRGBA, depthHack);
                    }
                    break;
                case FxPrimitiveKind.Cylinder:
                    renderer.AddCylinder(RefShader, RefShaderTime, Origin1, Origin1 + m_Length * RefAxis0, RefAxis0,
                        m_Size, m_Size2, RefShaderRGBA, depthHack);
                    break;
                case FxPrimitiveKind.Emitter:
                    // The size scales the model.
                    FxMath.AnglesToAxis(Angles, out Vector3 axis0, out Vector3 axis1, out Vector3 axis2);
                    renderer.AddModel(Id, RefModel, Origin1, axis0 * m_Size, axis1 * m_Size, axis2 * m_Size, RefShaderRGBA);
                    break;
                case FxPrimitiveKind.Light:
                    renderer.AddLight(Id, Origin1, m_Size, m_RGB.x, m_RGB.y, m_RGB.z);
                    break;
                case FxPrimitiveKind.Poly:
                    system.DrawPoly(this);
                    break;
            }
        }

        /// <summary>
        /// Runs just before release. FX_Add clears FX_KILL_ON_IMPACT on expiry, so the bit is still
        /// set only when an impact ended the primitive: it then gets no death effect, as its impact
        /// effect has played. A cloud's children die with it.
        /// </summary>
        public void Die(FxSystem system)
        {
            if (Kind == FxPrimitiveKind.Cloud)
            {
                FxPrimitive child = Next;
                Next = null;
                while (child != null)
                {
                    // Next must be read first, because ReleasePrimitive nulls it.
                    FxPrimitive next = child.Next;
                    child.Die(system);
                    system.ReleasePrimitive(child);
                    child = next;
                }
                return;
            }

            if ((Flags & FxFlags.FX_DEATH_RUNS_FX) != 0 && (Flags & FxFlags.FX_KILL_ON_IMPACT) == 0)
            {
                system.Scheduler.PlayEffect(DeathFxID, Origin1);
            }
        }

        /// <summary>
        /// Updates the children and frees those that expired or ended, as FX_Add does for the
        /// top-level slots. The cloud lives while it has children or pending spawns.
        /// </summary>
        private bool UpdateCloud(FxSystem system)
        {
            FxPrimitive previous = null;
            FxPrimitive child = Next;
            while (child != null)
            {
                FxPrimitive next = child.Next;
                bool isAlive;
                if (system.Time > child.KillTime)
                {
                    child.Flags &= ~FxFlags.FX_KILL_ON_IMPACT;
                    isAlive = false;
                }
                else
                {
                    isAlive = child.Update(system);
                }

                if (isAlive)
                {
                    previous = child;
                }
                else
                {
                    if (previous == null)
                    {
                        Next = next;
                    }
                    else
                    {
                        previous.Next = next;
                    }

                    child.Die(system);
                    system.ReleasePrimitive(child);
                }

                child = next;
            }

            return Next != null || NumPending > 0;
        }

        /// <summary>
        /// Moves the origin by velocity and acceleration over the frame (exact for a constant
        /// acceleration: 0.5 s at rest under -800 falls 100 units). With FX_APPLY_PHYSICS the move
        /// is checked against the world; false means the primitive dies there.
        /// </summary>
        private bool UpdateOrigin(FxSystem system)
        {
            float seconds = system.FrameTime * 0.001f;
            Vector3 newOrigin = Origin1 + seconds * Vel + (0.5f * seconds * seconds) * Accel;
            Vel += seconds * Accel;
            if ((Flags & FxFlags.FX_APPLY_PHYSICS) != 0 && !Collide(system, ref newOrigin))
            {
                return false;
            }

            Origin1 = newOrigin;
            return true;
        }

        /// <summary>
        /// Without FX_EXPENSIVE_PHYSICS only a new origin inside something solid is traced, so a
        /// fast primitive can pass through a thin wall. A hit plays the impact effect, then kills
        /// the primitive (FX_KILL_ON_IMPACT) or bounces it, keeping Elasticity of its speed. A
        /// no-impact surface such as the sky swallows it without an impact.
        /// </summary>
        private bool Collide(FxSystem system, ref Vector3 newOrigin)
        {
            if ((Flags & FxFlags.FX_EXPENSIVE_PHYSICS) == 0 && !system.World.IsPointSolid(newOrigin))
            {
                return true;
            }

            system.World.Trace(out FxTrace trace, Origin1, (Flags & FxFlags.FX_USE_BBOX) != 0, Min, Max, newOrigin);
            if (trace.fraction >= 1f)
            {
                return true;
            }

            if ((trace.surfaceFlags & FxSystem.SURF_NOIMPACT) != 0)
            {
                return false;
            }

            if ((Flags & FxFlags.FX_IMPACT_RUNS_FX) != 0)
            {
                system.Scheduler.PlayEffect(ImpactFxID, trace.endpos, trace.planeNormal);
            }

            if ((Flags & FxFlags.FX_KILL_ON_IMPACT) != 0)
            {
                return false;
            }

            // Mirrors the velocity off the plane: v - 2(v.n)n, then keeps Elasticity of it.
            float intoPlane = Vector3.Dot(Vel, trace.planeNormal);
            Vel = (Vel - 2f * intoPlane * trace.planeNormal) * Elasticity;
            newOrigin = trace.endpos;
            // Resting on a floor: it stays there from now on.
            if (trace.planeNormal.z > 0f && Vel.z < k_StopSpeed)
            {
                Vel = Vector3.zero;
                Accel = Vector3.zero;
            }

            return true;
        }

        /// <summary>
        /// Emits the emitter's effect along the way travelled since the last emission, one every
        /// Density units plus up to Variance: 100 units travelled at density 30 give three.
        /// </summary>
        private void Emit(FxSystem system)
        {
            if ((Flags & FxFlags.FX_EMIT_FX) == 0 || EmitterFxID <= 0)
            {
                return;
            }

            Vector3 travel = (OldVelocity + Vel) * (0.5f * (system.Time - OldTime) * 0.001f);
            float distance = travel.magnitude;
            float step = Mathf.Max(1f, Density + system.Random.random() * Variance);
            if (distance < step)
            {
                return;
            }

            Vector3 direction = travel / distance;
            for (float along = step; along <= distance; along += step)
            {
                system.Scheduler.PlayEffect(EmitterFxID, Origin1 - (distance - along) * direction, direction);
            }

            OldTime = system.Time;
            OldVelocity = Vel;
        }

        private void RotatePoly(float seconds)
        {
            Vector3 degrees = RotDelta * seconds;
            for (int i = 0; i < Count; i++)
            {
                Vector3 point = Org[i];
                if (degrees.x != 0f)
                {
                    point = FxMath.RotatePointAroundVector(s_AxisX, point, degrees.x);
                }
                if (degrees.y != 0f)
                {
                    point = FxMath.RotatePointAroundVector(s_AxisY, point, degrees.y);
                }
                if (degrees.z != 0f)
                {
                    point = FxMath.RotatePointAroundVector(s_AxisZ, point, degrees.z);
                }
                Org[i] = point;
            }
        }

        /// <summary>
        /// With FX_GROW the bolt is drawn from its start out to its end over its life; otherwise
        /// whole.
        /// </summary>
        private float GrowPercent(FxSystem system)
        {
            if ((Flags & FxFlags.FX_GROW) == 0 || ElectricityEndTime <= TimeStart)
            {
                return 1f;
            }

            return Mathf.Clamp01((system.Time - TimeStart) / (float)(ElectricityEndTime - TimeStart));
        }

        /// <summary>
        /// The curve position of one flag group: 1 gives the start value, 0 the end value. A
        /// random group flickers: a fresh draw scales the position each frame.
        /// </summary>
        private float Percent(FxSystem system, int shift, float parm)
        {
            int groupFlags = (Flags >> shift) & FxFlags.FX_GENERIC_MASK;
            float percent = FxCurves.ComputePercent(groupFlags, system.Time, TimeStart, TimeEnd, parm);
            if ((groupFlags & FxFlags.FX_RAND) != 0)
            {
                percent *= system.Random.random();
            }

            return percent;
        }

        private float Evaluate(FxSystem system, int shift, float start, float end, float parm)
        {
            return FxCurves.Interpolate(start, end, Percent(system, shift, parm));
        }
    }
}
