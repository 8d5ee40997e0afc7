/*
 * Mutable value type that describes motion from trBase starting at trTime in milliseconds.
 * Stationary returns trBase. Every other type adds trDelta per second, and TR_GRAVITY also
 * subtracts a constant acceleration. Evaluate gives the position and EvaluateDelta its matching
 * velocity. EvaluateAngles applies the same rule to angles, with a separate drop on z.
 */
using UnityEngine;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public struct SaberTrajectory
    {
        private const float k_MillisecondsToSeconds = 0.001f;
        private const float k_GravityMetersPerSecondSquared = 20.32f;

        public SaberTrajectoryType trType;
        public int trTime;
        public Vector3 trBase;
        public Vector3 trDelta;

        public readonly Vector3 Evaluate(int atTime)
        {
            if (trType == SaberTrajectoryType.TR_STATIONARY)
            {
                return trBase;
            }

            // Times before trTime give negative seconds and extrapolate backward. Example under
            // gravity: trDelta.y 10 after 1000 ms gives 10 - 10.16 = -0.16 above trBase.
            float seconds = (atTime - trTime) * k_MillisecondsToSeconds;
            Vector3 result = trBase + trDelta * seconds;
            if (trType == SaberTrajectoryType.TR_GRAVITY)
            {
                result.y -= 0.5f * k_GravityMetersPerSecondSquared * seconds * seconds;
            }

            return result;
        }

        public readonly Vector3 EvaluateAngles(int atTime)
        {
            if (trType == SaberTrajectoryType.TR_STATIONARY)
            {
                return trBase;
            }

            float seconds = (atTime - trTime) * k_MillisecondsToSeconds;
            Vector3 result = trBase + trDelta * seconds;
            if (trType == SaberTrajectoryType.TR_GRAVITY)
            {
                // Angles use their own fixed coefficient on z, not the position gravity constant.
                result.z -= 400f * seconds * seconds;
            }

            return result;
        }

        public readonly Vector3 EvaluateDelta(int atTime)
        {
            if (trType == SaberTrajectoryType.TR_STATIONARY)
            {
                return Vector3.zero;
            }

            Vector3 result = trDelta;
            if (trType == SaberTrajectoryType.TR_GRAVITY)
            {
                float seconds = (atTime - trTime) * k_MillisecondsToSeconds;
                // Derivative of Evaluate: under gravity, y velocity drops by 20.32 per elapsed
                // second.
                result.y -= k_GravityMetersPerSecondSquared * seconds;
            }

            return result;
        }
    }
}
