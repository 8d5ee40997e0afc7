/*
 * Converts between degree angles, direction vectors and 16-bit angle values for the movement code,
 * using Unity's axes with +z forward, +x right and +y up. AngleVectors, YawVectors and VectorToYaw
 * agree with one another, and CommandAngle turns a command's float pitch or yaw into the 16-bit
 * form.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class PmoveMath
    {
        public const int k_Pitch = 0;
        public const int k_Yaw = 1;
        public const int k_Roll = 2;

        // SHORT2ANGLE(x) = (x)*(360.0f/65536).
        private const float k_ShortRange = 65536f;
        private const double k_DegreesPerShort = 360.0 / 65536.0;
        private const int k_ShortMask = 0xFFFF;
        private const float k_FullCircle = 360f;

        public static void AngleVectors(
            Vector3 angles,
            out Vector3 forward,
            out Vector3 right,
            out Vector3 up)
        {
            // Pitch is x, yaw is y and roll is z. With all three at zero, forward is (0,0,1),
            // right is (1,0,0) and up is (0,1,0). A yaw of 90 gives forward (1,0,0) and right
            // (0,0,-1), and a positive pitch lowers forward's y.
            float pitch = angles.x * Mathf.Deg2Rad;
            float yaw = angles.y * Mathf.Deg2Rad;
            float roll = angles.z * Mathf.Deg2Rad;

            float sp = Mathf.Sin(pitch);
            float cp = Mathf.Cos(pitch);
            float sy = Mathf.Sin(yaw);
            float cy = Mathf.Cos(yaw);
            float sr = Mathf.Sin(roll);
            float cr = Mathf.Cos(roll);

            forward = new Vector3(cp * sy, -sp, cp * cy);
            right = new Vector3(
                cr * cy - sr * sp * sy,
                -sr * cp,
                -cr * sy - sr * sp * cy);
            up = new Vector3(
                cr * sp * sy + sr * cy,
                cr * cp,
                cr * sp * cy - sr * sy);
        }

        /// <summary>
        /// Gives the same result as AngleVectors with pitch and roll at zero, without the extra
        /// trigonometry.
        /// </summary>
        public static void YawVectors(float yaw, out Vector3 forward, out Vector3 right)
        {
            float radians = yaw * Mathf.Deg2Rad;
            float sy = Mathf.Sin(radians);
            float cy = Mathf.Cos(radians);

            forward = new Vector3(sy, 0f, cy);
            right = new Vector3(cy, 0f, -sy);
        }

        /// <summary>
        /// This is the inverse of YawVectors' forward: (1,0,0) gives 90, and (-1,0,0) gives -90,
        /// which wraps to 270, so the result lies in [0, 360). A vector with no horizontal part,
        /// including straight up, yields 0.
        /// </summary>
        public static float VectorToYaw(Vector3 vector)
        {
            if (vector.x == 0f && vector.z == 0f)
            {
                return 0f;
            }

            float yaw = Mathf.Atan2(vector.x, vector.z) * Mathf.Rad2Deg;
            return yaw < 0f ? yaw + k_FullCircle : yaw;
        }

        /// <summary>
        /// Returns the length before scaling. A zero vector is left unchanged and reports a length
        /// of 0.
        /// </summary>
        public static float VectorNormalize(ref Vector3 vector)
        {
            float length = Mathf.Sqrt(
                vector.x * vector.x + vector.y * vector.y + vector.z * vector.z);
            if (length != 0f)
            {
                float factor = 1f / length;
                vector.x *= factor;
                vector.y *= factor;
                vector.z *= factor;
            }

            return length;
        }

        /// <summary>
        /// Truncates toward zero, then masks to 16 bits. For example, 90 gives 16384, and -90 gives
        /// -16384, which masks to 49152; ShortToAngle reads that back as 270. An angle of 360 wraps
        /// to 0.
        /// </summary>
        public static int AngleToShort(float angle)
        {
            return (int)(angle * k_ShortRange / k_FullCircle) & k_ShortMask;
        }

        public static float ShortToAngle(int value)
        {
            return (float)(value * k_DegreesPerShort);
        }

        /// <summary>
        /// Roll and any other axis give 0, since the command carries only pitch and yaw.
        /// </summary>
        public static int CommandAngle(in PlayerCommand cmd, int axis)
        {
            return axis switch
            {
                k_Pitch => AngleToShort(cmd.pitch),
                k_Yaw => AngleToShort(cmd.yaw),
                _ => 0,
            };
        }

        /// <summary>
        /// PM_SnapVector: round each component to whole Quake units.
        /// </summary>
        public static Vector3 SnapVector(Vector3 vector)
        {
            // Rounding happens in Quake units, not meters. Mathf.Round sends exact halves to the
            // even integer.
            return new Vector3(
                Jk2Units.ToMeters(Mathf.Round(Jk2Units.ToQuakeUnits(vector.x))),
                Jk2Units.ToMeters(Mathf.Round(Jk2Units.ToQuakeUnits(vector.y))),
                Jk2Units.ToMeters(Mathf.Round(Jk2Units.ToQuakeUnits(vector.z))));
        }
    }
}
