/*
 * Evaluates a parametric movement path at a scene time in milliseconds, giving either a position
 * or a velocity. The trType selects the formula. trTime is the start time and trBase the start
 * position. trDelta is the velocity or amplitude, and trDuration is the clamp length for
 * TR_LINEAR_STOP and the period for TR_SINE. Equality is exact, so any changed value is detected.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    /// <summary>
    /// Bewegungsbahn eines <c>trType_t</c> (JKA <c>bg_misc.c</c>).
    /// Zeiten <c>trTime</c>/<c>trDuration</c> sind Millisekunden der lokalen Szene,
    /// Positionen und Geschwindigkeiten Meter und Sekunden im Unity-Weltsystem.
    /// Die Formeln wurden komponentenweise aus <c>BG_EvaluateTrajectory</c>
    /// und <c>BG_EvaluateTrajectoryDelta</c> übertragen.
    /// </summary>
    public struct Trajectory : System.IEquatable<Trajectory>
    {
        private const float k_MillisecondsToSeconds = 0.001f;
        /// <summary>Aus <c>pm->ps->gravity</c> (JKA-Welt) in Meter umgerechnet.</summary>
        private const float k_GravityMetersPerSecondSquared = 20.32f;
        private const float k_HalfDerivative = 0.5f;

        public TrajectoryType trType;
        public int trTime;
        public int trDuration;
        public Vector3 trBase;
        public Vector3 trDelta;

        /// <summary>Analog <c>EV_IS_MOVING</c>.</summary>
        public readonly bool IsMoving => trType != TrajectoryType.TR_STATIONARY
               && trType != TrajectoryType.TR_INTERPOLATE;

        /// <summary>Analog <c>BG_EvaluateTrajectory</c>.</summary>
        public readonly Vector3 EvaluateTrajectory(int atTime)
        {
            switch (trType)
            {
                case TrajectoryType.TR_STATIONARY:
                case TrajectoryType.TR_INTERPOLATE:
                    // Stationary and interpolated paths ignore time and stay at trBase; IsMoving
                    // reports false for exactly these two.
                    return trBase;

                case TrajectoryType.TR_LINEAR:
                {
                    // Milliseconds become seconds, so trDelta acts as a velocity per second; times
                    // before trTime give positions behind trBase.
                    float deltaTime = (atTime - trTime) * k_MillisecondsToSeconds;
                    return trBase + (trDelta * deltaTime);
                }

                case TrajectoryType.TR_SINE:
                {
                    // Phase as a fraction of trDuration, which must be nonzero. One full sine
                    // cycle takes trDuration milliseconds, and trDelta is the peak displacement.
                    float deltaTime = (atTime - trTime) / (float)trDuration;
                    return trBase + (trDelta * Mathf.Sin(deltaTime * Mathf.PI * 2.0f));
                }

                case TrajectoryType.TR_LINEAR_STOP:
                {
                    // Clamp to the end time, then clamp below at zero so that times before trTime
                    // return trBase. Example: trTime 1000, trDuration 500 and atTime 2000 evaluate
                    // as 0.5 s.
                    if (atTime > trTime + trDuration)
                    {
                        atTime = trTime + trDuration;
                    }
                    float deltaTime = Mathf.Max((atTime - trTime) * k_MillisecondsToSeconds, 0.0f);
                    return trBase + (trDelta * deltaTime);
                }

                case TrajectoryType.TR_GRAVITY:
                {
                    float deltaTime = (atTime - trTime) * k_MillisecondsToSeconds;
                    Vector3 position = trBase + (trDelta * deltaTime);
                    // Unity's y points up, so gravity lowers y by half g times t squared; after
                    // 0.5 s that is 20.32 × 0.5 × 0.25 = 2.54.
                    position.y -= k_GravityMetersPerSecondSquared * 0.5f * deltaTime * deltaTime;
                    return position;
                }

                default:
                    throw new InvalidOperationException($"BG_EvaluateTrajectory: unbekannter trType {trType}");
            }
        }

        /// <summary>Analog <c>BG_EvaluateTrajectoryDelta</c>.</summary>
        public readonly Vector3 EvaluateTrajectoryDelta(int atTime)
        {
            switch (trType)
            {
                case TrajectoryType.TR_STATIONARY:
                case TrajectoryType.TR_INTERPOLATE:
                    return Vector3.zero;

                case TrajectoryType.TR_LINEAR:
                    return trDelta;

                case TrajectoryType.TR_SINE:
                {
                    float deltaTime = (atTime - trTime) / (float)trDuration;
                    // The velocity is trDelta scaled by half the cosine of the same phase; at
                    // phase 0 it is half of trDelta.
                    return trDelta * (Mathf.Cos(deltaTime * Mathf.PI * 2.0f) * k_HalfDerivative);
                }

                case TrajectoryType.TR_LINEAR_STOP:
                {
                    float elapsed = atTime - trTime;
                    // Returns trDelta up to the end time, including times before trTime, and zero
                    // afterwards, in line with the clamped position.
                    return elapsed <= trDuration ? trDelta : Vector3.zero;
                }

                case TrajectoryType.TR_GRAVITY:
                {
                    float deltaTime = (atTime - trTime) * k_MillisecondsToSeconds;
                    Vector3 velocity = trDelta;
                    // Vertical speed drops linearly; after 0.5 s it is 10.16 below trDelta.y.
                    velocity.y -= k_GravityMetersPerSecondSquared * deltaTime;
                    return velocity;
                }

                default:
                    throw new InvalidOperationException($"BG_EvaluateTrajectoryDelta: unbekannter trType {trType}");
            }
        }

        /// <summary>Netzwerk-wichtig: ohne diese Gleichheit sendet der Server jede Variable neu.</summary>
        public readonly bool Equals(Trajectory other)
        {
            // Vector3.Equals compares components exactly, unlike the == operator's tolerance, so
            // even a tiny change counts as different.
            return trType == other.trType
                && trTime == other.trTime
                && trDuration == other.trDuration
                && trBase.Equals(other.trBase)
                && trDelta.Equals(other.trDelta);
        }

        public override readonly bool Equals(object obj) { return obj is Trajectory other && Equals(other); }
        public override readonly int GetHashCode() { return HashCode.Combine((int)trType, trTime, trDuration, trBase, trDelta); }
    }
}
