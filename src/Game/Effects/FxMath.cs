#nullable enable

using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// Quake III to Unity axis and angle conversions and the vector helpers the
    /// effect system uses to orient spawned primitives.
    /// </summary>
    public static class FxMath
    {
        /// <summary>Metres per Quake III unit.</summary>
        public const float k_UnitScale = 0.0254f;

        private const float k_Deg2Rad = 0.017453292f;

        /// <summary>Converts a Unity point to Quake III, dividing by 0.0254.</summary>
        public static Vector3 ToQuakePoint(Vector3 unity)
        {
            // (x, y, z) -> (-x, -z, y) / 0.0254
            return new Vector3(-unity.x, -unity.z, unity.y) / k_UnitScale;
        }

        /// <summary>Converts a Unity direction to Quake III with no unit scaling.</summary>
        public static Vector3 ToQuakeDirection(Vector3 unity)
        {
            // (x, y, z) -> (-x, -z, y)
            return new Vector3(-unity.x, -unity.z, unity.y);
        }

        /// <summary>Converts a Quake III point to Unity, multiplying by 0.0254.</summary>
        public static Vector3 ToUnityPoint(Vector3 quake)
        {
            // (x, y, z) -> (-x, z, -y) * 0.0254
            return new Vector3(-quake.x, quake.z, -quake.y) * k_UnitScale;
        }

        /// <summary>Converts a Quake III direction to Unity with no unit scaling.</summary>
        public static Vector3 ToUnityDirection(Vector3 quake)
        {
            // (x, y, z) -> (-x, z, -y)
            return new Vector3(-quake.x, quake.z, -quake.y);
        }

        /// <summary>
        /// Normalizes v in place and returns the original length, guarding
        /// against a zero-length vector. Computes Sqrt as a float.
        /// </summary>
        public static float VectorNormalize(ref Vector3 v)
        {
            float length = Mathf.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);

            // A zero vector is left unchanged. The returned 0 lets callers detect it.
            if (length != 0f)
            {
                float ilength = 1f / length;
                v.x *= ilength;
                v.y *= ilength;
                v.z *= ilength;
            }

            return length;
        }

        /// <summary>
        /// Builds right and up vectors for forward. forward must already be
        /// normalized to unit length.
        /// </summary>
        public static void MakeNormalVectors(Vector3 forward, out Vector3 right, out Vector3 up)
        {
            // this rotate and negate guarantees a vector not colinear with the
            // original
            right = new Vector3(forward.z, -forward.x, forward.y);

            // Subtracting the projection onto forward only yields a perpendicular vector when
            // forward has unit length.
            float d = Vector3.Dot(right, forward);
            right = right - d * forward;
            VectorNormalize(ref right);
            up = Vector3.Cross(right, forward);
        }

        /// <summary>Returns a unit vector perpendicular to src.</summary>
        public static Vector3 PerpendicularVector(Vector3 src)
        {
            // find the smallest magnitude axially aligned vector
            int pos = 0;
            // Starting at 1 picks the smallest component of a unit vector, and ties keep the
            // earlier axis. If no component is below 1, the x axis is used.
            float minelem = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(src[i]) < minelem)
                {
                    pos = i;
                    minelem = Mathf.Abs(src[i]);
                }
            }

            Vector3 tempvec = new Vector3(0f, 0f, 0f);
            tempvec[pos] = 1f;

            // project the point onto the plane defined by src
            float invSrcSqLen = 1f / Vector3.Dot(src, src);
            float d = Vector3.Dot(src, tempvec) * invSrcSqLen;
            Vector3 dst = tempvec - d * (src * invSrcSqLen);

            // normalize the result
            VectorNormalize(ref dst);

            return dst;
        }

        /// <summary>
        /// Rotates point by degrees around dir. dir must already be normalized
        /// to unit length.
        /// </summary>
        public static Vector3 RotatePointAroundVector(Vector3 dir, Vector3 point, float degrees)
        {
            Vector3 vr = dir;
            Vector3 vup = PerpendicularVector(dir);
            // vup, vf and dir form the basis that the rotation is done in.
            Vector3 vf = Vector3.Cross(vup, vr);

            float rad = degrees * k_Deg2Rad;
            float im = Mathf.Cos(rad);
            float jm = Mathf.Sin(rad);

            float rt = Vector3.Dot(point, vup);
            float lt = Vector3.Dot(point, vf);
            float fw = Vector3.Dot(point, vr);

            // The rotation happens in the vup/vf plane while the component along dir is kept. At
            // 90 degrees, rtf = lt and ltf = -rt.
            float rtf = im * rt + jm * lt;
            float ltf = -jm * rt + im * lt;

            return vup * rtf + vf * ltf + vr * fw;
        }

        /// <summary>
        /// Converts a forward vector to angles. The forward vector must be in
        /// Quake III coordinates in units. Note the returned pitch is negated.
        /// </summary>
        public static Vector3 vectoangles(Vector3 value)
        {
            float yaw;
            float pitch;

            // A straight up or down vector gives yaw 0 and pitch 90 or 270. A zero vector gives
            // 270.
            if (value.y == 0f && value.x == 0f)
            {
                yaw = 0f;
                pitch = value.z > 0f ? 90f : 270f;
            }
            else
            {
                if (value.x != 0f)
                {
                    yaw = Mathf.Atan2(value.y, value.x) * 180f / Mathf.PI;
                }
                else if (value.y > 0f)
                {
                    yaw = 90f;
                }
                else
                {
                    yaw = 270f;
                }

                if (yaw < 0f)
                {
                    yaw += 360f;
                }

                float length = Mathf.Sqrt(value.x * value.x + value.y * value.y);
                pitch = Mathf.Atan2(value.z, length) * 180f / Mathf.PI;
                // Pitch is wrapped into 0-360 before the negation below. A direction 45 degrees
                // below horizontal therefore returns -315, and one 45 degrees above returns -45.
                if (pitch < 0f)
                {
                    pitch += 360f;
                }
            }

            return new Vector3(-pitch, yaw, 0f);
        }

        /// <summary>
        /// Converts angles to an axis. angles must already be in Quake III
        /// coordinates (degrees) and are not normalized. Note axis1 is negated.
        /// </summary>
        public static void AnglesToAxis(Vector3 angles, out Vector3 axis0, out Vector3 axis1, out Vector3 axis2)
        {
            float angle = angles.y * k_Deg2Rad;
            float sy = Mathf.Sin(angle);
            float cy = Mathf.Cos(angle);

            angle = angles.x * k_Deg2Rad;
            float sp = Mathf.Sin(angle);
            float cp = Mathf.Cos(angle);

            angle = angles.z * k_Deg2Rad;
            float sr = Mathf.Sin(angle);
            float cr = Mathf.Cos(angle);

            // All-zero angles give the axes (1,0,0), (0,1,0) and (0,0,1), the same identity
            // fragments start with.
            axis0 = new Vector3(cp * cy, cp * sy, -sp);
            Vector3 floatAxis1 = new Vector3(
                -1f * sr * sp * cy + -1f * cr * -sy,
                -1f * sr * sp * sy + -1f * cr * cy,
                -1f * sr * cp);
            // Negating turns the right vector into left, so the axes are forward, left and up.
            axis1 = -floatAxis1;
            axis2 = new Vector3(
                cr * sp * cy + -sr * -sy,
                cr * sp * sy + -sr * cy,
                cr * cp);
        }
    }
}
