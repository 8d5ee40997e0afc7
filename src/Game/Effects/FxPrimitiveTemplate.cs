/*
 * Turns one primitive definition of a registered effect into a template of ranges; each spawn
 * later draws its values from these ranges with FxRange. FromDefinition reads the definition's
 * arrays through Scalar and Component, so a missing or short array becomes a fixed fallback value
 * and never throws. Colour and alpha fall back to 1, the spawn count to 1, and everything else to
 * 0. The handle fields are left at their default value, so GetHandle gives 0 for them until they
 * are assigned.
 */
using System;
using Synotia.JediArena.Runtime.EffectManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// A value drawn between Min and Max. GetVal(random) always draws once, even when Min equals
    /// Max, so the draw order does not depend on the data.
    /// </summary>
    internal readonly struct FxRange
    {
        /// <summary>
        /// Min need not be below Max: GetVal simply interpolates from Min towards Max.
        /// </summary>
        public readonly float Min;
        public readonly float Max;

        public FxRange(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public float GetVal(FxRandom random)
        {
            // The draw is passed as the percent to the overload below, so a draw of 0.25 on a
            // 10-20 range gives 12.5.
            return GetVal(random.random());
        }

        /// <summary>percent 0 gives Min, 1 gives Max.</summary>
        public float GetVal(float percent)
        {
            // No clamping is applied: a reversed 20-10 range at 0.25 gives 17.5, and a percent
            // outside 0-1 lands outside the range.
            return Min + (Max - Min) * percent;
        }

        /// <summary>Rounded to the nearest whole number: a 1-3 range gives 1, 2 or 3.</summary>
        public int GetRoundedVal(FxRandom random)
        {
            // Mathf.RoundToInt sends an exact half to the even number, so 2.5 gives 2 and 3.5
            // gives 4.
            return Mathf.RoundToInt(GetVal(random));
        }
    }

    /// <summary>
    /// One primitive of a registered effect: its type, flags and the ranges each spawn draws from.
    /// </summary>
    internal sealed class FxPrimitiveTemplate
    {
        public FxPrimitiveType Type;
        /// <summary>The FxScheduler EFX_ bits: where and how instances are placed.</summary>
        public int SpawnFlags;
        /// <summary>The primitive's usage word: curve groups in bits 0-19, single flags above.</summary>
        public int Flags;
        /// <summary>Squared, as PlayEffect compares it with a squared distance.</summary>
        public float CullRange;
        /// <summary>Collision box used with the useBBox flag.</summary>
        public Vector3 Min;
        public Vector3 Max;

        /// <summary>
        /// Each spawn draws its own value from every range, so instances of one primitive can
        /// differ in all of these.
        /// </summary>
        public FxRange SpawnCount;
        public FxRange SpawnDelay;
        public FxRange Life;
        public FxRange Origin1X;
        public FxRange Origin1Y;
        public FxRange Origin1Z;
        public FxRange Origin2X;
        public FxRange Origin2Y;
        public FxRange Origin2Z;
        public FxRange Radius;
        public FxRange Height;
        public FxRange VelX;
        public FxRange VelY;
        public FxRange VelZ;
        public FxRange AccelX;
        public FxRange AccelY;
        public FxRange AccelZ;
        public FxRange Gravity;
        public FxRange WindModifier;
        public FxRange RedStart;
        public FxRange GreenStart;
        public FxRange BlueStart;
        public FxRange RedEnd;
        public FxRange GreenEnd;
        public FxRange BlueEnd;
        public FxRange RGBParm;
        public FxRange AlphaStart;
        public FxRange AlphaEnd;
        public FxRange AlphaParm;
        public FxRange SizeStart;
        public FxRange SizeEnd;
        public FxRange SizeParm;
        public FxRange Size2Start;
        public FxRange Size2End;
        public FxRange Size2Parm;
        public FxRange LengthStart;
        public FxRange LengthEnd;
        public FxRange LengthParm;
        public FxRange Rotation;
        public FxRange RotationDelta;
        public FxRange Elasticity;
        public FxRange Angle1;
        public FxRange Angle2;
        public FxRange Angle3;
        public FxRange Angle1Delta;
        public FxRange Angle2Delta;
        public FxRange Angle3Delta;
        public FxRange Density;
        public FxRange Variance;

        /// <summary>
        /// The default value of these handles holds none and gives 0.
        /// </summary>
        public FxMediaHandles MediaHandles;
        public FxMediaHandles ImpactFxHandles;
        public FxMediaHandles DeathFxHandles;
        public FxMediaHandles EmitterFxHandles;
        public FxMediaHandles PlayFxHandles;

        /// <summary>
        /// Reads everything but the handles, which FxScheduler registers. A type name FxPrimitiveType
        /// does not hold gives None.
        /// </summary>
        public static FxPrimitiveTemplate FromDefinition(EffectPrimitive source)
        {
            FxPrimitiveTemplate fx = new FxPrimitiveTemplate();
            // Matching ignores case, so "particle" and "Particle" give the same type; TryParse
            // writes straight into fx.Type.
            if (!Enum.TryParse(source.Type, true, out fx.Type))
            {
                fx.Type = FxPrimitiveType.None;
            }

            // Spawn flags are parsed into their own field and are not combined with the usage word
            // below.
            fx.SpawnFlags = FxFlags.ParseSpawnFlags(source.SpawnFlags);
            // Each curve group's names go to its own nibble, e.g. a size "wave" to 0x800.
            fx.Flags = FxFlags.ParseFlags(source.Flags)
                | FxFlags.ParseGroupFlags(source.AlphaFlags, FxFlags.FX_ALPHA_SHIFT)
                | FxFlags.ParseGroupFlags(source.RgbFlags, FxFlags.FX_RGB_SHIFT)
                | FxFlags.ParseGroupFlags(source.SizeFlags, FxFlags.FX_SIZE_SHIFT)
                | FxFlags.ParseGroupFlags(source.LengthFlags, FxFlags.FX_LENGTH_SHIFT)
                | FxFlags.ParseGroupFlags(source.Size2Flags, FxFlags.FX_SIZE2_SHIFT);
            // Squaring drops the sign, so a cull of -100 or 100 both give 10000, and a missing
            // cull gives 0.
            fx.CullRange = source.Cull * source.Cull;
            // Fewer than three values give a zero box, so a definition without a box collides as a
            // point.
            fx.Min = ToVector(source.Min);
            fx.Max = ToVector(source.Max);

            // A missing count falls back to a fixed 1, so the primitive spawns once; a missing
            // delay or life falls back to 0.
            fx.SpawnCount = Scalar(source.Count, 1f);
            fx.SpawnDelay = Scalar(source.Delay, 0f);
            fx.Life = Scalar(source.Life, 0f);
            fx.Origin1X = Component(source.Origin, 0, 0f);
            fx.Origin1Y = Component(source.Origin, 1, 0f);
            fx.Origin1Z = Component(source.Origin, 2, 0f);
            fx.Origin2X = Component(source.Origin2, 0, 0f);
            fx.Origin2Y = Component(source.Origin2, 1, 0f);
            fx.Origin2Z = Component(source.Origin2, 2, 0f);
            fx.Radius = Scalar(source.Radius, 0f);
            fx.Height = Scalar(source.Height, 0f);
            fx.VelX = Component(source.Velocity, 0, 0f);
            fx.VelY = Component(source.Velocity, 1, 0f);
            fx.VelZ = Component(source.Velocity, 2, 0f);
            fx.AccelX = Component(source.Acceleration, 0, 0f);
            fx.AccelY = Component(source.Acceleration, 1, 0f);
            fx.AccelZ = Component(source.Acceleration, 2, 0f);
            fx.Gravity = Scalar(source.Gravity, 0f);
            fx.WindModifier = Scalar(source.Wind, 0f);
            // Colour channels fall back to 1 at both ends, so a primitive without colours stays
            // white.
            fx.RedStart = Component(source.RgbStart, 0, 1f);
            fx.GreenStart = Component(source.RgbStart, 1, 1f);
            fx.BlueStart = Component(source.RgbStart, 2, 1f);
            fx.RedEnd = Component(source.RgbEnd, 0, 1f);
            fx.GreenEnd = Component(source.RgbEnd, 1, 1f);
            fx.BlueEnd = Component(source.RgbEnd, 2, 1f);
            fx.RGBParm = Scalar(source.RgbParm, 0f);
            // Alpha also falls back to 1 at both ends, so it stays fully visible unless the
            // definition says otherwise.
            fx.AlphaStart = Scalar(source.AlphaStart, 1f);
            fx.AlphaEnd = Scalar(source.AlphaEnd, 1f);
            fx.AlphaParm = Scalar(source.AlphaParm, 0f);
            // Sizes and lengths fall back to 0, so a primitive without them is drawn with no
            // extent.
            fx.SizeStart = Scalar(source.SizeStart, 0f);
            fx.SizeEnd = Scalar(source.SizeEnd, 0f);
            fx.SizeParm = Scalar(source.SizeParm, 0f);
            fx.Size2Start = Scalar(source.Size2Start, 0f);
            fx.Size2End = Scalar(source.Size2End, 0f);
            fx.Size2Parm = Scalar(source.Size2Parm, 0f);
            fx.LengthStart = Scalar(source.LengthStart, 0f);
            fx.LengthEnd = Scalar(source.LengthEnd, 0f);
            fx.LengthParm = Scalar(source.LengthParm, 0f);
            fx.Rotation = Scalar(source.Rotation, 0f);
            fx.RotationDelta = Scalar(source.RotationDelta, 0f);
            fx.Elasticity = Scalar(source.Elasticity, 0f);
            fx.Angle1 = Component(source.Angles, 0, 0f);
            fx.Angle2 = Component(source.Angles, 1, 0f);
            fx.Angle3 = Component(source.Angles, 2, 0f);
            fx.Angle1Delta = Component(source.AngleDelta, 0, 0f);
            fx.Angle2Delta = Component(source.AngleDelta, 1, 0f);
            fx.Angle3Delta = Component(source.AngleDelta, 2, 0f);
            fx.Density = Scalar(source.Density, 0f);
            fx.Variance = Scalar(source.Variance, 0f);
            // The five handle fields are left untouched here and still hold none.
            return fx;
        }

        /// <summary>One value is fixed; two are a min and a max.</summary>
        private static FxRange Scalar(float[] values, float fallback)
        {
            // A null or empty array gives a fixed range at the fallback value.
            if (values == null || values.Length == 0)
            {
                return new FxRange(fallback, fallback);
            }

            // [2, 5] gives the range 2-5 and [4] gives 4-4; any values past the second are
            // ignored.
            return new FxRange(values[0], values.Length > 1 ? values[1] : values[0]);
        }

        /// <summary>Three values are a fixed vector; six are the min vector then the max vector.</summary>
        private static FxRange Component(float[] values, int axis, float fallback)
        {
            // An array of one or two values, such as a single number, is too short to hold a
            // vector and also falls back.
            if (values == null || values.Length < 3)
            {
                return new FxRange(fallback, fallback);
            }

            // With [1, 2, 3, 4, 5, 6] axis 1 gives 2-5; four or five values are read as a fixed
            // vector from the first three, and values past the sixth are ignored.
            return new FxRange(values[axis], values.Length >= 6 ? values[axis + 3] : values[axis]);
        }

        private static Vector3 ToVector(float[] values)
        {
            // Only the first three values are read; a null array or one shorter than three gives
            // the zero vector.
            return values != null && values.Length >= 3 ? new Vector3(values[0], values[1], values[2]) : Vector3.zero;
        }
    }
}
