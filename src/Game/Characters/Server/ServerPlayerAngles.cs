/*
 * Computes server-side pose angles for a player from PlayerState: legs pitch plus angles for three
 * spine bones. G2PlayerAngles converts view yaw and velocity into a remapped frame, builds torso
 * angles relative to the legs, then adds fixed shares of them to the bend from
 * G2ClientSpineAngles. Unless a flip, spin, special jump, roll or special saber animation is
 * active, the bend is measured relative to motionForward. Every helper is stateless and works in
 * degrees, and AngleMod quantizes to 16-bit units.
 */
using UnityEngine;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public static class ServerPlayerAngles
    {
        private const int k_Pitch = 0;
        private const int k_Yaw = 1;
        private const int k_Roll = 2;
        /// <summary>
        /// Torso yaw offsets indexed by movementDir 0..7, where any other index throws. Each offset
        /// is scaled by 0.25 before use.
        /// </summary>
        private static readonly int[] s_MovementOffsets = { 0, 22, 45, -22, 0, 22, -45, -22 };
        private const float k_TorsoMovementYawScale = .25f;
        private const float k_LeanPerSpeed = .05f;
        private const float k_ViewPitchWrapThreshold = 290f;
        private const float k_ViewPitchScale = .5f;
        private const float k_MaxSpineYaw = 20f;
        private const float k_LumbarTorsoShare = .3f;
        private const float k_ThoracicTorsoShare = .4f;
        private const float k_FullCircle = 360f;
        private const float k_HalfCircle = 180f;
        private const float k_QuarterCircle = 90f;

        public static ServerPoseAngles G2PlayerAngles(PlayerState ps, Vector3 motionForward)
        {
            // Mirrors yaw and offsets it by a quarter turn; for example, yaw 0 → -90, and AngleMod
            // then turns that into 270.
            Vector3 viewAngles = new Vector3(ps.viewangles.x, QuakeYaw(ps.viewangles.y), ps.viewangles.z);
            Vector3 torsoIntendedAngles = viewAngles;
            torsoIntendedAngles[k_Yaw] = AngleMod(torsoIntendedAngles[k_Yaw]);
            Vector3 legsAngles = Vector3.zero;
            Vector3 torsoAngles = Vector3.zero;
            // Example: movementDir 2 adds 0.25 * 45 = 11.25 degrees.
            torsoAngles[k_Yaw] = torsoIntendedAngles[k_Yaw] + k_TorsoMovementYawScale * s_MovementOffsets[ps.movementDir];
            torsoAngles[k_Pitch] = viewAngles[k_Pitch];

            Vector3 torsoVelocity = QuakeVelocity(ps.velocity);
            float speed = torsoVelocity.magnitude;
            if (speed > 0f)
            {
                torsoVelocity /= speed;
                // The speed divides out, so legs pitch equals 0.05 times the x component of the
                // remapped velocity.
                legsAngles[k_Pitch] += speed * k_LeanPerSpeed * torsoVelocity.x;
            }

            legsAngles[k_Yaw] = viewAngles[k_Yaw];
            // Legs carry the view yaw, so the wrapped difference leaves mostly the movement offset
            // in yaw and view pitch minus lean in pitch.
            torsoAngles = AnglesSubtract(torsoAngles, legsAngles);

            Vector3 spineViewAngles = new Vector3(viewAngles[k_Pitch], 0f, 0f);
            // A pitch above 290 is treated as negative before halving; for example, 330 → -30 →
            // -15.
            if (spineViewAngles[k_Pitch] > k_ViewPitchWrapThreshold)
            {
                spineViewAngles[k_Pitch] -= k_FullCircle;
            }
            spineViewAngles[k_Pitch] *= k_ViewPitchScale;

            // Only pitch is passed in, so the spine yaw and roll inputs stay zero unless the
            // motion-relative adjustment changes them.
            G2ClientSpineAngles(
                ps,
                spineViewAngles,
                motionForward,
                out Vector3 thoracicAngles,
                out Vector3 upperLumbarAngles,
                out Vector3 lowerLumbarAngles);

            lowerLumbarAngles[k_Yaw] += torsoAngles[k_Yaw] * k_LumbarTorsoShare;
            upperLumbarAngles[k_Yaw] += torsoAngles[k_Yaw] * k_LumbarTorsoShare;
            thoracicAngles[k_Yaw] += torsoAngles[k_Yaw] * k_ThoracicTorsoShare;
            // G2ClientSpineAngles leaves pitch at zero, so spine pitch comes only from torso
            // pitch, split 30%, 30% and 40%.
            lowerLumbarAngles[k_Pitch] = torsoAngles[k_Pitch] * k_LumbarTorsoShare;
            upperLumbarAngles[k_Pitch] = torsoAngles[k_Pitch] * k_LumbarTorsoShare;
            thoracicAngles[k_Pitch] = torsoAngles[k_Pitch] * k_ThoracicTorsoShare;
            lowerLumbarAngles[k_Roll] += torsoAngles[k_Roll] * k_LumbarTorsoShare;
            upperLumbarAngles[k_Roll] += torsoAngles[k_Roll] * k_LumbarTorsoShare;
            thoracicAngles[k_Roll] += torsoAngles[k_Roll] * k_ThoracicTorsoShare;

            return new ServerPoseAngles
            {
                legsPitch = legsAngles[k_Pitch],
                upperLumbarAngles = upperLumbarAngles,
                lowerLumbarAngles = lowerLumbarAngles,
                thoracicAngles = thoracicAngles
            };
        }

        private static void G2ClientSpineAngles(
            PlayerState ps,
            Vector3 viewAngles,
            Vector3 motionForward,
            out Vector3 thoracicAngles,
            out Vector3 ulAngles,
            out Vector3 llAngles)
        {
            ulAngles = Vector3.zero;
            llAngles = Vector3.zero;
            thoracicAngles = Vector3.zero;

            if (FollowsMotionBone(ps))
            {
                Vector3 motionAngles = VectorToAngles(motionForward);
                for (int axis = 0; axis < 3; axis++)
                {
                    // Each axis becomes the view angle relative to the motion direction, wrapped
                    // to (-180,180].
                    viewAngles[axis] = AngleNormalize180(viewAngles[axis] - AngleNormalize180(motionAngles[axis]));
                }

                // Example: relative yaw -120 → 240 → 150.
                if (viewAngles[1] < -90f)
                {
                    viewAngles[1] += k_FullCircle;
                }
                viewAngles[1] -= 90f;
            }

            // A pitch cross term reduces the yaw bend, and the cap of 20 applies only upward.
            // Example at pitch 0 and yaw 50: thoracic 10, lumbars 12.5.
            thoracicAngles[1] = viewAngles[1] * 0.2f - viewAngles[0] * (viewAngles[1] * 0.02f);
            ulAngles[1] = viewAngles[1] * k_TorsoMovementYawScale - viewAngles[0] * (viewAngles[1] * 0.0005f);
            llAngles[1] = viewAngles[1] * k_TorsoMovementYawScale - viewAngles[0] * (viewAngles[1] * 0.0005f);
            thoracicAngles[1] = Mathf.Min(thoracicAngles[1], k_MaxSpineYaw);
            ulAngles[1] = Mathf.Min(ulAngles[1], k_MaxSpineYaw);
            llAngles[1] = Mathf.Min(llAngles[1], k_MaxSpineYaw);

            // Roll is split 20%, 35% and 45% across the bones, which adds up to the full roll.
            thoracicAngles[2] = viewAngles[2] * 0.2f;
            ulAngles[2] = viewAngles[2] * 0.35f;
            llAngles[2] = viewAngles[2] * 0.45f;
            // Negative upper-lumbar components are moved up a full turn, while the other two bones
            // keep signed values.
            for (int axis = 0; axis < 3; axis++)
            {
                if (ulAngles[axis] < 0f)
                {
                    ulAngles[axis] += k_FullCircle;
                }
            }
        }

        private static bool FollowsMotionBone(PlayerState ps)
        {
            // Any one matching check turns off the motion-relative spine adjustment.
            return !PlayerAnimation.FlippingAnim(ps.legsAnim) &&
                !PlayerAnimation.SpinningSaberAnim(ps.legsAnim) &&
                !PlayerAnimation.SpinningSaberAnim(ps.torsoAnim) &&
                !PlayerAnimation.InSpecialJump(ps.legsAnim) &&
                !PlayerAnimation.InSpecialJump(ps.torsoAnim) &&
                !PlayerAnimation.InRoll(ps, ps.legsAnim) &&
                !PlayerAnimation.SaberInSpecial(ps.saberMove) &&
                !PlayerAnimation.SaberInSpecialAttack(ps.torsoAnim) &&
                !PlayerAnimation.SaberInSpecialAttack(ps.legsAnim);
        }

        private static float QuakeYaw(float yaw)
        {
            return -yaw - k_QuarterCircle;
        }

        private static Vector3 QuakeVelocity(Vector3 velocity)
        {
            // Remaps Unity axes as (-x, -z, y) and scales the result by 1 / 0.0254.
            return new Vector3(-velocity.x, -velocity.z, velocity.y) / .0254f;
        }

        private static float AngleMod(float angle)
        {
            // Quantizes to 16-bit units and back, wrapping into 0..360; for example, -90 → 270.
            return 360f / 65536f * ((int)(angle * (65536f / 360f)) & 65535);
        }

        private static float AngleNormalize180(float angle)
        {
            angle = AngleMod(angle);
            if (angle > k_HalfCircle)
            {
                angle -= k_FullCircle;
            }

            return angle;
        }

        private static float AngleSubtract(float a1, float a2)
        {
            // Wraps by whole turns into [-180,180]; for example, 350 - 10 = 340 → -20.
            float difference = a1 - a2;
            while (difference > k_HalfCircle)
            {
                difference -= k_FullCircle;
            }
            while (difference < -180f)
            {
                difference += k_FullCircle;
            }

            return difference;
        }

        private static Vector3 AnglesSubtract(Vector3 v1, Vector3 v2)
        {
            return new Vector3(
                AngleSubtract(v1.x, v2.x),
                AngleSubtract(v1.y, v2.y),
                AngleSubtract(v1.z, v2.z));
        }

        /// <summary>
        /// Reads components as already remapped and returns yaw without mirroring. Yaw lies in
        /// 0..360 measured from +x toward +y, and pitch is the negated wrapped elevation.
        /// </summary>
        private static Vector3 VectorToAngles(Vector3 value)
        {
            if (value.x == 0f && value.y == 0f)
            {
                return new Vector3(value.z > 0f ? -90f : -270f, 0f, 0f);
            }

            float yaw = Mathf.Atan2(value.y, value.x) * Mathf.Rad2Deg;
            if (yaw < 0f)
            {
                yaw += k_FullCircle;
            }

            float forwardLength = Mathf.Sqrt(value.x * value.x + value.y * value.y);
            float pitch = Mathf.Atan2(value.z, forwardLength) * Mathf.Rad2Deg;
            if (pitch < 0f)
            {
                pitch += k_FullCircle;
            }

            return new Vector3(-pitch, yaw, 0f);
        }

    }
}
