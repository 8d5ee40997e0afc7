/*
 * While the speed powerup is active, draws up to two translucent copies of a character behind it,
 * each shifted by a distance that grows with speed. The first copy sits toward last frame's model
 * position and the second further back toward last frame's first-copy position. As a result, the
 * copies appear only after one and two consecutive visible frames.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
	internal sealed class SpeedTrailView
    {
        private const float k_SpeedTrailDistanceUnits = 6f;
		private const float k_SpeedToDistance = 0.004f;
        private const float k_FirstAlpha = 100f / 255f;
        private const float k_SecondAlpha = 50f / 255f;
        private readonly ShellLayer m_First = new ShellLayer("SpeedTrail1");
        private readonly ShellLayer m_Second = new ShellLayer("SpeedTrail2");

        // Modellposition des letzten Frames und Position der ersten Spur aus dem letzten Frame.
        private Vector3 m_FrameMinus1Origin;
        private Vector3 m_FrameMinus2Origin;
        private bool m_IsFirstRefreshed;
        private bool m_IsSecondRefreshed;

        public void Tick(in PlayerViewFrame frame)
        {
            // Hiding clears both flags, so after any gap the trail builds up again frame by frame.
            if (frame.model == null || !frame.state.HasPowerup(Powerup.PW_SPEED) || frame.isFading || frame.isHidden)
            {
                m_IsFirstRefreshed = false;
                m_IsSecondRefreshed = false;
                m_First.Hide();
                m_Second.Hide();
                return;
            }
            float speedTrailDistance = Jk2Units.ToQuakeUnits(frame.state.velocity.magnitude);
			// Example: 400 units per second gives 6 × 400 × 0.004 = 9.6, truncated to 9 units.
			// Below about 42 units per second the result is 0, and both copies hide.
			float shellTwistDistance = Jk2Units.ToMeters((int)(k_SpeedTrailDistanceUnits * (speedTrailDistance * k_SpeedToDistance)));
            var material = ShellMaterials.Get(null, ShellBlend.Alpha);
            var hasTrailDistance = shellTwistDistance > 0f;
            var firstOrigin = frame.origin;
            if (m_IsFirstRefreshed && hasTrailDistance)
            {
                // If the model has not moved since the last frame, the difference normalizes to
                // zero and the copy stays on the model.
                firstOrigin = frame.origin + (m_FrameMinus1Origin - frame.origin).normalized * shellTwistDistance;
                m_First.Show(frame.model, material, new Color(1f, 1f, 1f, k_FirstAlpha), firstOrigin - frame.origin);
            }
            else
            {
                m_First.Hide();
            }
            if (m_IsSecondRefreshed && hasTrailDistance)
            {
                var secondOrigin = firstOrigin + (m_FrameMinus2Origin - firstOrigin).normalized * shellTwistDistance;
                m_Second.Show(frame.model, material, new Color(1f, 1f, 1f, k_SecondAlpha), secondOrigin - frame.origin);
            }
            else
            {
                m_Second.Hide();
            }

            m_FrameMinus2Origin = firstOrigin;
            // Order matters: the second flag takes the first flag's old value before that flag is
            // set.
            m_IsSecondRefreshed = m_IsFirstRefreshed;
            m_FrameMinus1Origin = frame.origin;
            m_IsFirstRefreshed = true;
        }

        public void Dispose()
        {
            m_First.Dispose();
            m_Second.Dispose();
        }
    }
}
