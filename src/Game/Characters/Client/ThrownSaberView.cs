using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Darstellung eines geworfenen Lichtschwerts: interpoliert zwischen den vom Server gemeldeten
    /// Flugpositionen, dreht die Klinge mit der zuletzt beobachteten Yaw-Geschwindigkeit weiter und
    /// erkennt den Rueckflug an wiederholter Annaeherung an den Besitzer.
    /// </summary>
    internal sealed class ThrownSaberView
    {
        /// <summary>Abstand von der Schwertposition zum Klingenansatz in JK2-Einheiten.</summary>
        private const float k_BladeBaseOffsetUnits = 4.35f;
        /// <summary>Anfaenglicher Abstand zweier Flugproben in Sekunden.</summary>
        private const float k_DefaultSampleInterval = 0.05f;
        private const float k_MinSampleInterval = 0.01f;
        private const float k_MaxSampleInterval = 0.25f;
        /// <summary>Mindestannaeherung an den Besitzer je Probe in Metern.</summary>
        private const float k_ApproachEpsilon = 0.01f;
        private const int k_ApproachSamplesToReturn = 2;

        /// <summary>Interpolierte Position des Schwerts in Metern.</summary>
        public Vector3 Position { get; private set; }
        /// <summary>Einheitsvektor der Klingenrichtung.</summary>
        public Vector3 Direction { get; private set; }
        /// <summary>true, sobald sich das Schwert mehrfach hintereinander dem Besitzer naehert.</summary>
        public bool IsReturning { get; private set; }
        /// <summary>Klingenansatz, entlang der Klingenrichtung versetzt.</summary>
        public Vector3 BladeBase => Position + Direction * Jk2Units.ToMeters(k_BladeBaseOffsetUnits);

        private Vector3 m_From;
        private Vector3 m_To;
        private Vector3 m_SampleDirection;
        private float m_SampleTime;
        private float m_Interval;
        private float m_SampleYaw;
        private float m_YawSpeed;
        private float m_OwnerDistance;
        private int m_ApproachSamples;
        private bool m_HasSample;

        /// <summary>
        /// Uebernimmt die aktuelle Meldung der Netzschicht und liefert, ob eine Flugbahn anliegt.
        /// </summary>
        public bool Update(int ownerNumber, Vector3 ownerOrigin)
        {
            var world = NetworkedCombatWorld.Singleton;
            // Without a reported flight, all state resets, so the next flight starts fresh from
            // its first sample.
            if (world == null || !world.TryGetSaberFlight(ownerNumber, out var origin, out var direction))
            {
                m_HasSample = false;
                IsReturning = false;
                return false;
            }

            var now = Time.time;
            if (!m_HasSample)
            {
                StartFlight(origin, direction, ownerOrigin, now);
            }
            else if (origin != m_To || direction != m_SampleDirection)
            {
                AcceptSample(origin, direction, ownerOrigin, now);
            }

            var sinceSample = now - m_SampleTime;
            // The position moves from the last rendered point to the newest sample over the
            // measured interval. After that it holds at the sample; there is no extrapolation.
            Position = Vector3.Lerp(m_From, m_To, Mathf.Clamp01(sinceSample / m_Interval));
            if (IsReturning)
            {
                // Beim Rueckflug zeigt die Klinge vom Besitzer weg.
                var toTip = Position - ownerOrigin;
                // Up is the fallback when the saber sits on the owner's origin and the direction
                // is undefined.
                Direction = toTip.sqrMagnitude > Mathf.Epsilon ? toTip.normalized : Vector3.up;
            }
            else
            {
                // Between samples the yaw keeps turning at the last speed without limit, and only
                // in the horizontal plane.
                var yawRad = (m_SampleYaw + m_YawSpeed * sinceSample) * Mathf.Deg2Rad;
                Direction = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
            }
            return true;
        }

        private void StartFlight(Vector3 origin, Vector3 direction, Vector3 ownerOrigin, float now)
        {
            m_HasSample = true;
            m_From = origin;
            m_To = origin;
            m_SampleDirection = direction;
            m_SampleTime = now;
            m_Interval = k_DefaultSampleInterval;
            m_SampleYaw = YawOf(direction);
            m_YawSpeed = 0f;
            m_OwnerDistance = (origin - ownerOrigin).magnitude;
            m_ApproachSamples = 0;
            IsReturning = false;
            // erste Frames starten an der ersten Probe
            Position = origin;
        }

        private void AcceptSample(Vector3 origin, Vector3 direction, Vector3 ownerOrigin, float now)
        {
            // The clamp bounds the interval to 0.01–0.25 s. Two samples in the same frame
            // therefore never divide by zero, and a 0.5 s gap counts as 0.25 s.
            m_Interval = Mathf.Clamp(now - m_SampleTime, k_MinSampleInterval, k_MaxSampleInterval);
            var yaw = YawOf(direction);
            // DeltaAngle gives the shortest signed turn. For example, 170° to −170° is +20°, which
            // over 0.05 s is 400°/s.
            m_YawSpeed = Mathf.DeltaAngle(m_SampleYaw, yaw) / m_Interval;
            m_SampleYaw = yaw;
            m_SampleDirection = direction;

            // die aktuelle Renderposition wird fortgesetzt, nicht die letzte Probenposition
            m_From = Position;
            m_To = origin;
            m_SampleTime = now;

            var distance = (origin - ownerOrigin).magnitude;
            // An approach must be more than 1 cm closer than the previous sample; any other sample
            // resets the count. Two approaches in a row mean the saber is returning.
            m_ApproachSamples = distance < m_OwnerDistance - k_ApproachEpsilon ? m_ApproachSamples + 1 : 0;
            m_OwnerDistance = distance;
            IsReturning = m_ApproachSamples >= k_ApproachSamplesToReturn;
        }

        private static float YawOf(Vector3 direction)
        {
            // Yaw 0 points along +z and 90° along +x. The y component is ignored.
            return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }
    }
}
