/*
 * Evaluates time-driven shader animation: periodic waveforms, animation frame indices and
 * texture-coordinate modifiers. EvalWaveForm turns time into a position using a wave's phase and
 * frequency, then passes it to TableValue, which picks a shape by function name. ApplyTcMods feeds
 * a texture coordinate through each modifier of a stage in list order, and the stretch modifier
 * reuses EvalWaveForm for its zoom. Noise waveforms interpolate smoothly between hashed integer
 * lattice values, so the same position always gives the same value. No state is kept; every method
 * works only from its arguments.
 */
using Synotia.JediArena.Runtime.Management.MapManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    public static class FxShaderMath
    {
        public static float EvalWaveForm(MapShaderWave wave, float shaderTime)
        {
            // A missing wave yields 1, so a stretch modifier without a wave gets zoom 1/1 and
            // leaves coordinates unchanged.
            if (wave == null)
            {
                return 1.0f;
            }

            // Example: Phase 0.25, Frequency 2 and time 1.5 give position 3.25, which TableValue
            // wraps to 0.25; sine there is 1, so the result is Base + Amplitude.
            float position = wave.Phase + (shaderTime * wave.Frequency);
            return wave.Base + (TableValue(wave.Func, position) * wave.Amplitude);
        }

        public static float TableValue(string function, float position)
        {
            // Floor rounds toward negative infinity, so the fraction stays in [0,1) for negative
            // positions too: -0.25 becomes 0.75.
            float value = position - Mathf.Floor(position);
            switch (function)
            {
                case "square":
                    return value < 0.5f ? 1.0f : -1.0f;
                case "sawtooth":
                    return value;
                case "inversesawtooth":
                    return 1.0f - value;
                // Triangle rises from 0 to 1 over the first quarter, falls from 1 to -1 through
                // the middle half, and climbs from -1 to 0 in the last quarter; at 0.5 the middle
                // branch gives 0.
                case "triangle":
                    if (value < 0.25f)
                    {
                        return value * 4.0f;
                    }
                    if (value < 0.75f)
                    {
                        return 2.0f - (value * 4.0f);
                    }

                    return (value * 4.0f) - 4.0f;
                // Noise takes the unwrapped position, so it does not repeat every period as the
                // other shapes do.
                case "random":
                case "noise":
                    return ValueNoise(position);
                case "const":
                    return 0.0f;
                default:
                    // Any name not matched above gives one sine cycle per unit of position.
                    return Mathf.Sin(value * Mathf.PI * 2.0f);
            }
        }

        public static int AnimationFrame(float shaderTime, float frequency, int frameCount, bool isOneShot)
        {
            // Zero, one or a negative count gives frame 0, which also keeps the modulo below from
            // dividing by zero.
            if (frameCount <= 1)
            {
                return 0;
            }

            int frame = Mathf.FloorToInt(shaderTime * frequency);
            if (frame < 0)
            {
                frame = 0;
            }

            // Example: time 2.5, frequency 4 and 3 frames give frame 10; looping returns 10 % 3 =
            // 1, while one-shot holds at the last frame, 2.
            return isOneShot ? Mathf.Min(frame, frameCount - 1) : frame % frameCount;
        }

        public static Vector2 ApplyTcMods(MapShaderStage stage, Vector2 st, float shaderTime)
        {
            if (stage?.TcMods == null)
            {
                return st;
            }

            // Each modifier takes the previous one's output, so reordering them changes the
            // result; scale then scroll differs from scroll then scale.
            for (int i = 0; i < stage.TcMods.Count; i++)
            {
                st = ApplyTcMod(stage.TcMods[i], st, shaderTime);
            }

            return st;
        }

        private static Vector2 ApplyTcMod(MapShaderTcMod mod, Vector2 st, float shaderTime)
        {
            float[] values = mod.Values;
            switch (mod.Type)
            {
                case "scroll":
                {
                    if (values != null && values.Length >= 2)
                    {
                        // Only the fractional part of the offset is added, so coordinates do not
                        // grow without bound as time increases.
                        float u = values[0] * shaderTime;
                        float v = values[1] * shaderTime;
                        st.x += u - Mathf.Floor(u);
                        st.y += v - Mathf.Floor(v);
                    }
                    return st;
                }

                case "scale":
                {
                    if (values != null && values.Length >= 2)
                    {
                        st.x *= values[0];
                        st.y *= values[1];
                    }

                    return st;
                }

                case "rotate":
                {
                    if (values == null || values.Length < 1)
                    {
                        return st;
                    }

                    // The angle is negated before the matrix is built, and half and halfY
                    // translate the result so the rotation pivots about (0.5, 0.5); that point
                    // maps to itself for any angle.
                    float degrees = -values[0] * shaderTime;
                    float sin = Mathf.Sin(degrees * Mathf.Deg2Rad);
                    float cos = Mathf.Cos(degrees * Mathf.Deg2Rad);
                    float half = (0.5f - 0.5f * cos) + (0.5f * sin);
                    float halfY = 0.5f - (0.5f * sin) - (0.5f * cos);
                    return new Vector2(
                        (st.x * cos) + (st.y * -sin) + half,
                        (st.x * sin) + (st.y * cos) + halfY);
                }

                case "stretch":
                {
                    float wave = EvalWaveForm(mod.Wave, shaderTime);
                    // Zoom is the reciprocal of the wave, so a wave of 2 gives zoom 0.5. A wave
                    // near zero falls back to zoom 1 instead of dividing by zero. The offset 0.5 -
                    // 0.5*zoom keeps (0.5, 0.5) fixed.
                    float zoom = Mathf.Approximately(wave, 0.0f) ? 1.0f : 1.0f / wave;
                    return new Vector2(
                        (st.x * zoom) + (0.5f - (0.5f * zoom)),
                        (st.y * zoom) + (0.5f - (0.5f * zoom)));
                }

                case "transform":
                {
                    if (values == null || values.Length < 6)
                    {
                        return st;
                    }

                    // Values are read as a 2x2 matrix followed by a translation: s' = s*v0 + t*v2
                    // + v4 and t' = s*v1 + t*v3 + v5.
                    return new Vector2(
                        (st.x * values[0]) + (st.y * values[2]) + values[4],
                        (st.x * values[1]) + (st.y * values[3]) + values[5]);
                }

                default:
                    return st;
            }
        }

        private static float ValueNoise(float position)
        {
            // Example: position 2.3 blends Hash(2) toward Hash(3) with weight 0.3*0.3*(3-0.6) =
            // 0.216. This smoothstep curve flattens at the lattice points.
            int index = Mathf.FloorToInt(position);
            float frac = position - index;
            float start = Hash(index);
            float end = Hash(index + 1);
            float blend = frac * frac * (3.0f - (2.0f * frac));
            return Mathf.Lerp(start, end, blend);
        }

        private static float Hash(int value)
        {
            unchecked
            {
                // The integer mixing relies on unchecked wraparound. The low 16 bits give a bucket
                // of 0..65535, which is scaled to -1..1; 0 maps to -1 and 65535 maps to 1.
                int hashed = (value * 374761393) + 668265263;
                hashed = (hashed ^ (int)((uint)hashed >> 13)) * 1274126177;
                uint bucket = (uint)((hashed ^ (int)((uint)hashed >> 16)) & 0xffff);
                return (bucket / 32767.5f) - 1.0f;
            }
        }
    }
}
