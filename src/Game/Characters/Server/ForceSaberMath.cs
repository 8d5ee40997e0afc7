/*
 * Holds per-client force state fields and a set of angle helpers. Angles are in degrees, with x as
 * pitch and y as yaw. AngleVectors and VecToAngles use the same convention, so a direction turned
 * into angles and back points the same way. InFieldOfVision compares wrapped angle pairs, and
 * InFront works only on the horizontal plane.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class ForceClientState
    {
        public int saberLevel;
        public int selectedFP;
        public bool setForce;
        public int updateUITime;
        public bool fjDidJump;
        public int dangerTime;
        public int invulnerableTimer;
        public string forcePowers = string.Empty;
    }

    internal static class ForceMath
    {
        private const float k_FullCircle = 360f;
        private const float k_HalfCircle = 180f;
        private const int k_AngleSteps = 65536;

        /// <summary>
        /// A positive pitch x tilts forward downward because forward's y is -sin; roll is ignored
        /// and right stays horizontal. Angles (0, 90, 0) give forward (1,0,0) and right (0,0,-1).
        /// </summary>
        public static void AngleVectors(UnityEngine.Vector3 angles, out UnityEngine.Vector3 forward, out UnityEngine.Vector3 right)
        {
            float angleX = angles.x * UnityEngine.Mathf.Deg2Rad;
            float angleY = angles.y * UnityEngine.Mathf.Deg2Rad;
            float sinX = UnityEngine.Mathf.Sin(angleX);
            float cosX = UnityEngine.Mathf.Cos(angleX);
            float sinY = UnityEngine.Mathf.Sin(angleY);
            float cosY = UnityEngine.Mathf.Cos(angleY);
            forward = new UnityEngine.Vector3(sinY * cosX, -sinX, cosY * cosX);
            right = new UnityEngine.Vector3(cosY, 0f, -sinY);
        }

        public static UnityEngine.Vector3 Forward(UnityEngine.Vector3 angles)
        {
            AngleVectors(angles, out UnityEngine.Vector3 forward, out _);
            return forward;
        }

        /// <summary>
        /// Inverts AngleVectors: yaw comes from atan2(x, z), and pitch is negated to match its
        /// -sin, so (1,0,0) gives (0,90,0). A purely vertical vector gets yaw 0 and pitch 90 or
        /// 270, which means the zero vector is treated as pointing down.
        /// </summary>
        public static UnityEngine.Vector3 VecToAngles(UnityEngine.Vector3 value)
        {
            float yaw;
            float pitch;
            if (value.x == 0f && value.z == 0f)
            {
                yaw = 0f;
                pitch = value.y > 0f ? 90f : 270f;
            }
            else
            {
                yaw = UnityEngine.Mathf.Atan2(value.x, value.z) * UnityEngine.Mathf.Rad2Deg;
                if (yaw < 0f) yaw += k_FullCircle;
                float planarLength = UnityEngine.Mathf.Sqrt(value.x * value.x + value.z * value.z);
                pitch = UnityEngine.Mathf.Atan2(value.y, planarLength) * UnityEngine.Mathf.Rad2Deg;
                if (pitch < 0f) pitch += k_FullCircle;
            }
            return new UnityEngine.Vector3(-pitch, yaw, 0f);
        }

        /// <summary>
        /// Quantizes to 65536 steps per turn, truncating toward zero, and masks into [0, 360); -90
        /// becomes step -16384, which masks to 49152, or 270 degrees.
        /// </summary>
        public static float AngleMod(float angle)
        {
            return (360f / k_AngleSteps) * ((int)(angle * (k_AngleSteps / 360f)) & (k_AngleSteps - 1));
        }

        /// <summary>
        /// Checks pitch, then yaw, against the same fov. Each difference is wrapped into [-180,
        /// 180] so crossing 0 works: view 350 and target 10 give -340, which wraps to 20, inside a
        /// fov of 90.
        /// </summary>
        public static bool InFieldOfVision(UnityEngine.Vector3 viewangles, float fov, UnityEngine.Vector3 angles)
        {
            const float fullCircle = k_FullCircle;
            const float halfCircle = k_HalfCircle;
            for (int index = 0; index < 2; index++)
            {
                float fromAngle = AngleMod(viewangles[index]);
                float toAngle = AngleMod(angles[index]);
                float angle = toAngle - fromAngle;
                if (toAngle > fromAngle)
                {
                    if (angle > halfCircle)
                    {
                        angle -= fullCircle;
                    }
                }
                else if (angle < -halfCircle)
                {
                    angle += fullCircle;
                }
                if (UnityEngine.Mathf.Abs(angle) > fov * 0.5f) return false;
            }
            return true;
        }

        /// <summary>
        /// Only yaw matters: height is flattened, and forward is built with zero pitch (its z is
        /// roll, which AngleVectors ignores), so threshHold acts as the cosine of the allowed
        /// horizontal angle. A spot at or directly above from normalizes to zero and passes only if
        /// threshHold is negative.
        /// </summary>
        public static bool InFront(UnityEngine.Vector3 spot, UnityEngine.Vector3 from, UnityEngine.Vector3 fromAngles, float threshHold)
        {
            UnityEngine.Vector3 vector = spot - from;
            vector.y = 0f;
            vector.Normalize();
            UnityEngine.Vector3 forward = Forward(new UnityEngine.Vector3(0f, fromAngles.y, fromAngles.z));
            return UnityEngine.Vector3.Dot(vector, forward) > threshHold;
        }
    }
}
