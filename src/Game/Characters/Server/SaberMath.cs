/*
 * Angle and collision helpers for server saber code. Vectors are stored in Unity axes. The Quake*
 * accessors remap them so that x comes from z, y from -x and z from y. VecToYaw and VecToAngles
 * measure angles in that frame and mirror yaw back. AngleForward and AngleVectors go the other
 * way, from Unity pitch, yaw and roll degrees to direction vectors. TraceBox sweeps a box against
 * one static box by clipping the segment against the six faces of an expanded target, and fills a
 * PmoveTrace.
 */
using UnityEngine;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    internal static class SaberMath
    {
        /// <summary>
        /// 65536 divided by 360, which converts degrees into 16-bit angle units.
        /// </summary>
        private const float k_ShortsPerDegree = 182.04445f;
        private const int k_ShortMask = 65535;
        private const float k_FullCircle = 360f;
        private const float k_HalfCircle = 180f;
        private const int k_BoxPlaneCount = 6;
        /// <summary>
        /// Distance by which a trace stops short of a face, so the reported end position stays just
        /// outside the box.
        /// </summary>
        private const float k_SurfaceClipEpsilon = .003175f;
        public static readonly Vector3 s_FallbackDirection = Vector3.left;

        public static float QuakeX(Vector3 vector)
        {
            return vector.z;
        }

        public static float QuakeY(Vector3 vector)
        {
            return -vector.x;
        }

        public static float QuakeZ(Vector3 vector)
        {
            return vector.y;
        }

        /// <summary>
        /// Positive pitch tilts the vector downward (negative y). Yaw 0 points along +z and yaw 90
        /// points along +x. Roll is ignored.
        /// </summary>
        public static Vector3 AngleForward(Vector3 angles)
        {
            float pitch = angles.x * Mathf.Deg2Rad;
            float yaw = angles.y * Mathf.Deg2Rad;
            float cp = Mathf.Cos(pitch);

            return new Vector3(
                Mathf.Sin(yaw) * cp,
                -Mathf.Sin(pitch),
                Mathf.Cos(yaw) * cp);
        }

        /// <summary>
        /// Forward matches AngleForward, and right is the roll-adjusted perpendicular; with all
        /// angles zero, forward is (0,0,1) and right is (1,0,0).
        /// </summary>
        public static void AngleVectors(Vector3 angles, out Vector3 forward, out Vector3 right)
        {
            float pitch = angles.x * Mathf.Deg2Rad;
            float yaw = angles.y * Mathf.Deg2Rad;
            float roll = angles.z * Mathf.Deg2Rad;

            float sp = Mathf.Sin(pitch);
            float cp = Mathf.Cos(pitch);
            float sy = Mathf.Sin(yaw);
            float cy = Mathf.Cos(yaw);
            float sr = Mathf.Sin(roll);
            float cr = Mathf.Cos(roll);

            forward = new Vector3(sy * cp, -sp, cy * cp);
            right = new Vector3(
                -sr * sp * sy + cr * cy,
                -sr * cp,
                -sr * sp * cy - cr * sy);
        }

        /// <summary>
        /// Matches the right vector of AngleVectors when pitch and roll are zero; for example, yaw
        /// 90 gives (0,0,-1).
        /// </summary>
        public static Vector3 YawRight(float yaw)
        {
            float radians = yaw * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(radians), 0f, -Mathf.Sin(radians));
        }

        public static bool InFront(
            Vector3 spot,
            Vector3 from,
            Vector3 fromAngles,
            float threshold)
        {
            // Only the horizontal direction counts. If spot is directly above or below from,
            // Normalize leaves a zero vector, the dot is 0, and the result is 0 > threshold.
            Vector3 direction = spot - from;
            direction.y = 0f;
            direction.Normalize();

            // Pitch is dropped so that the comparison stays horizontal; the roll passed here has
            // no effect on AngleForward.
            Vector3 forward = AngleForward(new Vector3(0f, fromAngles.y, fromAngles.z));
            return Vector3.Dot(direction, forward) > threshold;
        }

        public static float VecToYaw(Vector3 direction)
        {
            // Example: direction (1,0,0) gives x 0 and y -1. Quake yaw is then 270, and the
            // returned value is 90, which matches AngleForward with yaw 90.
            float x = QuakeX(direction);
            float y = QuakeY(direction);
            if (x == 0f && y == 0f)
            {
                return 0f;
            }

            float quakeYaw;
            if (x != 0f)
            {
                quakeYaw = Mathf.Atan2(y, x) * Mathf.Rad2Deg;
            }
            else
            {
                quakeYaw = y > 0f ? 90f : 270f;
            }

            if (quakeYaw < 0f)
            {
                quakeYaw += k_FullCircle;
            }

            return ToUnityYaw(quakeYaw);
        }

        public static Vector3 VecToAngles(Vector3 direction)
        {
            float x = QuakeX(direction);
            float y = QuakeY(direction);
            float z = QuakeZ(direction);
            if (x == 0f && y == 0f)
            {
                return new Vector3(z > 0f ? -90f : -270f, 0f, 0f);
            }

            // Elevation is wrapped into 0..360 and then negated. So 45 degrees up gives -45, and
            // 45 degrees down gives -45 → 315 → -315.
            float quakePitch = Mathf.Atan2(z, Mathf.Sqrt(x * x + y * y)) * Mathf.Rad2Deg;
            if (quakePitch < 0f)
            {
                quakePitch += k_FullCircle;
            }

            return new Vector3(-quakePitch, VecToYaw(direction), 0f);
        }

        public static float AngleNormalize180(float angle)
        {
            // Quantizes to 16-bit units and maps back into (-180,180]; for example, 270 → 49152 →
            // 270 → -90.
            float normalized = (k_FullCircle / 65536f) * AngleToShort(angle);
            return normalized > k_HalfCircle ? normalized - k_FullCircle : normalized;
        }

        public static int AngleToShort(float angle)
        {
            // Truncates toward zero and then masks to 0..65535, so negative angles and angles of
            // 360 or more wrap; for example, -90 → -16384 → 49152.
            return (int)(angle * k_ShortsPerDegree) & k_ShortMask;
        }

        public static PmoveTrace TraceBox(
            Vector3 start,
            Vector3 mins,
            Vector3 maxs,
            Vector3 end,
            Vector3 boxOrigin,
            Vector3 boxMins,
            Vector3 boxMaxs)
        {
            // Defaults to no hit: full fraction, end reached, entityNum 1023.
            PmoveTrace result = new()
            {
                fraction = 1f,
                endpos = end,
                entityNum = 1023
            };

            // Grows the target by the moving box's extents, so the sweep becomes a point moving
            // from start to end.
            Vector3 expandedBoxMin = boxOrigin + boxMins - maxs;
            Vector3 expandedBoxMax = boxOrigin + boxMaxs - mins;
            float enterFraction = -1f;
            float leaveFraction = 1f;
            bool started = false;
            bool hasSeparatingAxis = false;
            Vector3 enterNormal = Vector3.zero;

            // Index / 2 selects the axis and odd indices are max faces. Distances are positive
            // outside the face.
            for (int axisPair = 0; axisPair < k_BoxPlaneCount; axisPair++)
            {
                int axis = axisPair / 2;
                bool maxPlane = (axisPair & 1) != 0;
                float startDistance = maxPlane
                    ? start[axis] - expandedBoxMax[axis]
                    : expandedBoxMin[axis] - start[axis];
                float endDistance = maxPlane
                    ? end[axis] - expandedBoxMax[axis]
                    : expandedBoxMin[axis] - end[axis];

                // If no plane has the end point outside, the whole move ends inside the box, and
                // this is used below for allsolid.
                if (endDistance > 0f)
                {
                    started = true;
                }

                if (startDistance > 0f)
                {
                    hasSeparatingAxis = true;
                }

                // Starts outside this face and either stays outside by at least epsilon or moves
                // away from it, so the segment cannot hit the box.
                if (startDistance > 0f)
                {
                    if (endDistance >= k_SurfaceClipEpsilon || endDistance >= startDistance)
                    {
                        return result;
                    }
                }

                if (startDistance <= 0f && endDistance <= 0f)
                {
                    continue;
                }

                // Entering this face. The latest entry among all faces wins and stops epsilon
                // short. Example: start 1 and end -1 give (1 - 0.003175) / 2 ≈ 0.498. The normal
                // points out of the face crossed.
                if (startDistance > endDistance)
                {
                    float enter = Mathf.Max(0f, (startDistance - k_SurfaceClipEpsilon) / (startDistance - endDistance));
                    if (enter > enterFraction)
                    {
                        enterFraction = enter;
                        enterNormal = Vector3.zero;
                        enterNormal[axis] = maxPlane ? 1f : -1f;
                    }
                }
                else
                {
                    // Leaving this face; the earliest exit is kept. The denominator cannot be zero
                    // here, because equal positive distances already returned and equal
                    // non-positive ones continued.
                    float leave = Mathf.Min(1f, (startDistance + k_SurfaceClipEpsilon) / (startDistance - endDistance));
                    leaveFraction = Mathf.Min(leaveFraction, leave);
                }
            }

            // The start lies inside every face. allsolid and fraction 0 are set only when the end
            // is also inside.
            if (!hasSeparatingAxis)
            {
                result.startsolid = true;
                if (!started)
                {
                    result.allsolid = true;
                    result.fraction = 0f;
                    result.endpos = start;
                    result.contents = 262144;
                }

                return result;
            }

            // A hit needs at least one entering face whose entry comes before the earliest exit.
            if (enterFraction < leaveFraction && enterFraction > -1f)
            {
                result.fraction = Mathf.Max(0f, enterFraction);
                result.endpos = start + (end - start) * result.fraction;
                result.planeNormal = enterNormal;
                result.contents = 262144;
            }

            return result;
        }

        private static float ToUnityYaw(float quakeYaw)
        {
            // Mirrors yaw as 360 minus it, but keeps 0 as 0 instead of 360.
            return quakeYaw == 0f ? 0f : k_FullCircle - quakeYaw;
        }
    }
}
