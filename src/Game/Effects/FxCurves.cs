/*
 * Time-based curve helpers for particle parameters. Flag bits select a decay, pulse or strobe
 * function, optionally mixed with a linear fade. ConvertParm turns a raw parameter into the form
 * ComputePercent expects, and Interpolate blends start and end by the resulting percent. ClampVec
 * packs a color vector into bytes.
 */
#nullable enable

using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    public static class FxCurves
    {
        public const float k_Pi = 3.14159f;

        /// <summary>
        /// Bit 1 adds a linear fade. Bits 4 and 8 together select one function: 4 is decay, 8 is
        /// pulse and 12 is strobe.
        /// </summary>
        private const int k_KeyUsesPercent = 1;
        private const int k_KeyFunctionMask = 12;
        private const int k_KeyDecay = 4;
        private const int k_KeyPulse = 8;
        private const int k_KeyStrobe = 12;

        public static float ComputePercent(int groupFlags, int time, int timeStart, int timeEnd, float parm)
        {
            float percent = 1f;
            float val = 1f;

            if ((groupFlags & k_KeyUsesPercent) != 0)
            {
                // Linear from 1 at timeStart down to 0 at timeEnd, so halfway gives 0.5.
                percent = 1f - (time - timeStart) / (float)(timeEnd - timeStart);
            }

            switch (groupFlags & k_KeyFunctionMask)
            {
                case k_KeyDecay:
                    // For decay, parm is the absolute time where the fall starts. For example,
                    // time 2750, parm 2500 and timeEnd 3000 give val = 1 - 250 / 500 = 0.5.
                    if (time > parm)
                    {
                        val = 1f - (time - parm) * 1f / (timeEnd - parm);
                    }

                    // With the linear flag set, the two curves are averaged, so 0.25 and 0.5 give
                    // 0.375.
                    percent = (groupFlags & k_KeyUsesPercent) != 0
                        ? percent * 0.5f + val * 0.5f
                        : val;
                    break;
                case k_KeyPulse:
                    // Here parm is an angular rate, so the cosine can make percent negative.
                    percent *= Mathf.Cos((time - timeStart) * parm);
                    break;
                case k_KeyStrobe:
                    // Strobe falls from 1 at timeStart to 0 at time parm, and stays at 0 after
                    // that.
                    val = time < parm
                        ? (parm - time) * 1f / (parm - timeStart)
                        : 0f;
                    percent = (groupFlags & k_KeyUsesPercent) != 0
                        ? percent * 0.5f + val * 0.5f
                        : val;
                    break;
            }

            return percent;
        }

        /// <summary>
        /// perc1 weights start, so 1 gives start and 0 gives end. For example, Interpolate(10, 20,
        /// 0.25) = 17.5.
        /// </summary>
        public static float Interpolate(float start, float end, float perc1)
        {
            return start * perc1 + end * (1f - perc1);
        }

        public static float ConvertParm(int groupFlags, float parm, int killTime, int time)
        {
            switch (groupFlags & k_KeyFunctionMask)
            {
                case k_KeyPulse:
                    // An angle per unit of time. parm 1 gives about 0.00314, so the cosine reaches
                    // 0 after 500.
                    return parm * k_Pi * 0.001f;
                case k_KeyDecay:
                case k_KeyStrobe:
                    // Turns a percent of killTime into an absolute time. For example, parm 50,
                    // killTime 1000 and time 2000 give 2500.
                    return parm * 0.01f * killTime + time;
                default:
                    return 0f;
            }
        }

        public static Color32 ClampVec(Vector3 data, byte alpha)
        {
            return new Color32(ClampComponent(data.x), ClampComponent(data.y), ClampComponent(data.z), alpha);
        }

        private static byte ClampComponent(float value)
        {
            // Scales 0..1 to 0..255 by truncation, so 0.5 gives 127. Values out of range are
            // clamped.
            int converted = (int)(value * 255f);
            if (converted < 0)
            {
                converted = 0;
            }
            else if (converted > 255)
            {
                converted = 255;
            }

            return (byte)converted;
        }
    }
}
