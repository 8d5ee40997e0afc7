/*
 * Two degree helpers for angles. One snaps an angle to 65536 steps and wraps it into [0, 360). The
 * other folds a difference into [-180, 180].
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Server {
internal static class SentryAngles
{
    private const float k_FullCircle = 360.0f;
    private const float k_HalfCircle = 180.0f;
    private const int k_AngleSteps = 65536;

    public static float AngleNormalize360(float angle)
    {
        // The cast truncates toward zero and the mask keeps the low 16 bits, so -90 gives -16384 &
        // 65535 = 49152, which is 270.
        return 360.0f / k_AngleSteps * ((int)(angle * (k_AngleSteps / 360.0f)) & (k_AngleSteps - 1));
    }

    public static float AngleSubtract(float a1, float a2)
    {
        var a = a1 - a2;
        // For example, 350 - 10 = 340 becomes -20.
        while (a > k_HalfCircle)
        {
            a -= k_FullCircle;
        }

        while (a < -k_HalfCircle)
        {
            a += k_FullCircle;
        }

        return a;
    }
}
}
