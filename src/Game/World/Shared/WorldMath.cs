/*
 * Converts Quake-style Euler angles and units into Unity space. AngleVectors builds the forward,
 * right and up basis in Quake axes and maps each vector through ToUnityDirection. Forward,
 * RotatePoint and ToUnityRotation all build on that basis.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Shared {
public static class WorldMath
{
    /// <summary>
    /// Used by ToViewAngles to turn yaw around and shift it by a quarter turn.
    /// </summary>
    public const float k_YawOffsetDegrees = 270.0f;
    private const float k_FullCircle = 360.0f;

    public static void AngleVectors(Vector3 angles, out Vector3 forward, out Vector3 right, out Vector3 up)
    {
        var pitch = angles.x * Mathf.Deg2Rad;
        var yaw = angles.y * Mathf.Deg2Rad;
        var roll = angles.z * Mathf.Deg2Rad;
        var sinPitch = Mathf.Sin(pitch);
        var cosPitch = Mathf.Cos(pitch);
        var sinYaw = Mathf.Sin(yaw);
        var cosYaw = Mathf.Cos(yaw);
        var sinRoll = Mathf.Sin(roll);
        var cosRoll = Mathf.Cos(roll);

        // The basis is computed in Quake axes first and then remapped, so the trig stays in the
        // source convention.
        forward = ToUnityDirection(cosPitch * cosYaw, cosPitch * sinYaw, -sinPitch);
        right = ToUnityDirection(
            -sinRoll * sinPitch * cosYaw + cosRoll * sinYaw,
            -sinRoll * sinPitch * sinYaw - cosRoll * cosYaw,
            -sinRoll * cosPitch);
        up = ToUnityDirection(
            cosRoll * sinPitch * cosYaw + sinRoll * sinYaw,
            cosRoll * sinPitch * sinYaw - sinRoll * cosYaw,
            cosRoll * cosPitch);
    }

    public static Vector3 Forward(Vector3 angles)
    {
        AngleVectors(angles, out var forward, out _, out _);
        return forward;
    }

    public static Vector3 ToUnityDirection(float quakeX, float quakeY, float quakeZ)
    {
        // For example, Quake forward (1, 0, 0) becomes (-1, 0, 0), and Quake up (0, 0, 1) becomes
        // Unity up (0, 1, 0).
        return new Vector3(-quakeX, quakeZ, -quakeY);
    }

    public static Vector3 RotatePoint(Vector3 point, Vector3 angles)
    {
        AngleVectors(angles, out var forward, out var right, out var up);
        // The point's x is negated along forward, its z runs along right and its y along up.
        return forward * -point.x + right * point.z + up * point.y;
    }

    public static Vector3 ToViewAngles(Vector3 angles)
    {
        // C# % keeps the sign of the dividend, so yaw 300 gives -30, which the next line lifts to
        // 330, while yaw 90 gives 180.
        var angle = (k_YawOffsetDegrees - angles.y) % k_FullCircle;
        return new Vector3(angles.x, angle < 0.0f ? angle + k_FullCircle : angle, angles.z);
    }

    public static Quaternion ToUnityRotation(Vector3 angles)
    {
        // For zero angles the basis gives right (0, 0, 1) and up (0, 1, 0), which is already
        // identity, so this just skips the trig.
        if (angles == Vector3.zero)
        {
            return Quaternion.identity;
        }

        AngleVectors(angles, out _, out var right, out var up);
        return Quaternion.LookRotation(right, up);
    }

    public static float RadiusFromBounds(Vector3 mins, Vector3 maxs)
    {
        // The farthest extent on each axis gives the corner that a sphere centred on the origin
        // must reach. For example, mins (-16, -16, -24) and maxs (16, 16, 32) give about 39.19.
        var axes = new Vector3(
            Mathf.Max(Mathf.Abs(mins.x), Mathf.Abs(maxs.x)),
            Mathf.Max(Mathf.Abs(mins.y), Mathf.Abs(maxs.y)),
            Mathf.Max(Mathf.Abs(mins.z), Mathf.Abs(maxs.z)));
        return axes.magnitude;
    }

    public static float Units(float quakeUnits)
    {
        // Treats one unit as an inch converted to metres, so 64 units become 1.6256.
        return quakeUnits * 0.0254f;
    }
}
}
