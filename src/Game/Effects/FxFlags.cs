#nullable enable

using System;
using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// Effect flags. Usage holds per-primitive flags; use holds PlayEffect
    /// spawn/group flags. Group-value flags are shifted into place by the
    /// caller, so they double as WAVE/LINEAR masks when the group word is
    /// re-ORed back together by the primitive.
    /// </summary>
    public static class FxFlags
    {
        // OR-mask groupings shared between usage and use flags.
        public const int FX_PARM_MASK = 0x0C;   // FX_NONLINEAR | FX_WAVE
        /// <summary>
        /// The four selector bits of one group fit in a nibble. Each group shift below is a
        /// multiple of 4, so groups never overlap: a size wave is 0x08 &lt;&lt; 8 = 0x800.
        /// </summary>
        public const int FX_GENERIC_MASK = 0x0F; // FX_LINEAR | FX_RAND | FX_NONLINEAR | FX_WAVE

        // Value selectors (group-encoded).
        public const int FX_LINEAR = 0x01;
        public const int FX_RAND = 0x02;
        public const int FX_NONLINEAR = 0x04;
        public const int FX_WAVE = 0x08;
        /// <summary>
        /// Clamp sets both the nonlinear and wave bits. A single-bit test for either also matches
        /// clamp, so compare the masked value with FX_CLAMP to tell them apart.
        /// </summary>
        public const int FX_CLAMP = 0x0C;      // FX_NONLINEAR | FX_WAVE

        // Primitive usage flags (bits 0-23 of the usage word).
        public const int FX_ALPHA_SHIFT = 0;
        /// <summary>
        /// Shifts step by 4, giving each group its own nibble. SIZE2 ends at bit 19, which leaves
        /// bits 20-23 for the single flags.
        /// </summary>
        public const int FX_RGB_SHIFT = 4;
        public const int FX_SIZE_SHIFT = 8;
        public const int FX_LENGTH_SHIFT = 12;
        public const int FX_SIZE2_SHIFT = 16;

        /// <summary>
        /// Each group's mask is FX_PARM_MASK moved to that group's nibble. For RGB, 0x0C &lt;&lt; 4
        /// = 0xC0.
        /// </summary>
        public const int FX_ALPHA_PARM_MASK = 0x0C << 0;
        public const int FX_ALPHA_WAVE = 0x08 << 0;
        public const int FX_RGB_PARM_MASK = 0x0C << 4;
        public const int FX_RGB_WAVE = 0x08 << 4;
        public const int FX_SIZE_PARM_MASK = 0x0C << 8;
        public const int FX_SIZE_WAVE = 0x08 << 8;
        public const int FX_LENGTH_PARM_MASK = 0x0C << 12;
        public const int FX_LENGTH_WAVE = 0x08 << 12;
        public const int FX_SIZE2_PARM_MASK = 0x0C << 16;
        public const int FX_SIZE2_WAVE = 0x08 << 16;

        public const int FX_DEPTH_HACK = 0x01 << 20;
        public const int FX_RELATIVE = 0x01 << 21;
        public const int FX_SET_SHADER_TIME = 0x01 << 22;
        public const int FX_EXPENSIVE_PHYSICS = 0x01 << 23;

        // Primitive use flags (bits 24-31 of the usage word).
        public const int FX_ATTACHED_MODEL = 0x01 << 24;
        public const int FX_APPLY_PHYSICS = 0x01 << 25;
        public const int FX_USE_BBOX = 0x01 << 26;
        public const int FX_USE_ALPHA = 0x01 << 27;
        public const int FX_EMIT_FX = 0x01 << 28;
        public const int FX_DEATH_RUNS_FX = 0x01 << 29;
        public const int FX_KILL_ON_IMPACT = 0x01 << 30;
        /// <summary>
        /// This is the sign bit, so a usage word with it set is negative. Test it with a nonzero
        /// AND result, not with a greater-than-zero check.
        /// </summary>
        public const int FX_IMPACT_RUNS_FX = unchecked((int)(0x01u << 31));

        // Group flags (four effect groups share one use word), shifted into place
        // by the caller, so they can be properly re-ORed into the primitive.
        public const int FX_TAPER = 0x01 << 24;
        public const int FX_BRANCH = 0x01 << 25;
        public const int FX_GROW = 0x01 << 26;

        // PlayEffect spawn flags.
        public const int FX_ORG_ON_SPHERE = 0x01;
        public const int FX_AXIS_FROM_SPHERE = 0x02;
        public const int FX_ORG_ON_CYLINDER = 0x04;
        public const int FX_ORG2_FROM_TRACE = 0x10;
        public const int FX_TRACE_IMPACT_FX = 0x20;
        public const int FX_ORG2_IS_OFFSET = 0x40;
        public const int FX_CHEAP_ORG_CALC = 0x100;
        public const int FX_CHEAP_ORG2_CALC = 0x200;
        public const int FX_VEL_IS_ABSOLUTE = 0x400;
        public const int FX_ACCEL_IS_ABSOLUTE = 0x800;
        public const int FX_RAND_ROT_AROUND_FWD = 0x1000;
        public const int FX_EVEN_DISTRIBUTION = 0x2000;
        public const int FX_RGB_COMPONENT_INTERP = 0x4000;
        public const int FX_AFFECTED_BY_WIND = 0x10000;

        // Named usage flags as they appear in .efx files, mapped to their bit.
        static readonly Dictionary<string, int> s_PrimitiveFlags = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "useModel", FX_ATTACHED_MODEL },
            { "useBBox", FX_USE_BBOX },
            { "usePhysics", FX_APPLY_PHYSICS },
            { "expensivePhysics", FX_EXPENSIVE_PHYSICS },
            { "impactKills", FX_KILL_ON_IMPACT },
            { "impactFx", FX_IMPACT_RUNS_FX },
            { "deathFx", FX_DEATH_RUNS_FX },
            { "useAlpha", FX_USE_ALPHA },
            { "emitFx", FX_EMIT_FX },
            { "depthHack", FX_DEPTH_HACK },
            { "relative", FX_RELATIVE },
            { "setShaderTime", FX_SET_SHADER_TIME },
        };

        /// <summary>
        /// Lookup ignores case, so "randrotaroundfwd" matches whatever casing the file uses.
        /// </summary>
        static readonly Dictionary<string, int> s_SpawnFlags = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "org2fromTrace", FX_ORG2_FROM_TRACE },
            { "traceImpactFx", FX_TRACE_IMPACT_FX },
            { "org2isOffset", FX_ORG2_IS_OFFSET },
            { "cheapOrgCalc", FX_CHEAP_ORG_CALC },
            { "cheapOrg2Calc", FX_CHEAP_ORG2_CALC },
            { "absoluteVel", FX_VEL_IS_ABSOLUTE },
            { "absoluteAccel", FX_ACCEL_IS_ABSOLUTE },
            { "orgOnSphere", FX_ORG_ON_SPHERE },
            { "orgOnCylinder", FX_ORG_ON_CYLINDER },
            { "axisFromSphere", FX_AXIS_FROM_SPHERE },
            { "randrotaroundfwd", FX_RAND_ROT_AROUND_FWD },
            { "evenDistribution", FX_EVEN_DISTRIBUTION },
            { "rgbComponentInterpolation", FX_RGB_COMPONENT_INTERP },
            { "affectedByWind", FX_AFFECTED_BY_WIND },
        };

        // Group-value names as they appear in .efx files, shifted into place by
        // the caller so they double as the group's WAVE/LINEAR masks.
        static readonly Dictionary<string, int> s_GroupFlags = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "linear", FX_LINEAR },
            { "nonlinear", FX_NONLINEAR },
            { "wave", FX_WAVE },
            { "random", FX_RAND },
            { "clamp", FX_CLAMP },
        };

        /// <summary>
        /// ORs the named usage flags formed by a <c>usage { ... }</c> block into
        /// their combined bit value. Unknown names are ignored.
        /// </summary>
        public static int ParseFlags(List<string>? names)
        {
            return Combine(names, s_PrimitiveFlags);
        }

        /// <summary>
        /// ORs the named spawn flags formed by PlayEffect into their combined bit
        /// value. Unknown names are ignored.
        /// </summary>
        public static int ParseSpawnFlags(List<string>? names)
        {
            return Combine(names, s_SpawnFlags);
        }

        /// <summary>
        /// ORs the named group-value flags formed by <c>taper</c>/<c>grow</c>/
        /// <c>branch u { ... }</c> into their combined bit value, shifted into the
        /// group's range. Unknown names are ignored.
        /// </summary>
        public static int ParseGroupFlags(List<string>? names, int shift)
        {
            // The shift is applied after the OR. With "wave" and "linear" and a shift of 8, the
            // result is 0x09 << 8 = 0x900.
            return Combine(names, s_GroupFlags) << shift;
        }

        /// <summary>
        /// A null or empty list yields 0. Duplicate names are harmless because ORing the same bit
        /// twice changes nothing.
        /// </summary>
        static int Combine(List<string>? names, Dictionary<string, int> known)
        {
            int value = 0;
            if (names == null)
            {
                return value;
            }

            for (int i = 0; i < names.Count; i++)
            {
                // Names missing from the table are skipped silently rather than rejected.
                if (known.TryGetValue(names[i], out int bit))
                {
                    value |= bit;
                }
            }

            return value;
        }
    }
}
