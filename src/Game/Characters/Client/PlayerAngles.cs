/*
 * Turns per-frame input (view angles, movement direction, velocity and animations) into the angles
 * that pose a character's legs and spine bones. Update takes torso yaw from view yaw plus a
 * movement offset. It swings a stored torso pitch and a stored legs yaw toward their targets with
 * SwingAngles, then makes the torso relative to the legs. That result is spread over the thoracic,
 * upper-lumbar and lower-lumbar bones on top of the view-driven part from ClientSpineAngles. The
 * swing angles and their flags persist between calls, so Reset is needed when the pose should jump
 * instead of swing.
 */
using System.Runtime.CompilerServices;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
/// <summary>
/// Presentation angles added on top of the predicted command angle.
/// Legs yaw, torso pitch and spine pose.
/// </summary>
public sealed class PlayerAngles
{
    /// <summary>
    /// Pitch, yaw, and roll angles in degrees.
    /// </summary>
    public Vector3 LegsAngles { get; private set; }

    /// <summary>
    /// Angles in degrees.
    /// </summary>
    public Vector3 UpperLumbarAngles { get; private set; }

    /// <summary>
    /// Angles in degrees. 
    /// </summary>
    public Vector3 LowerLumbarAngles { get; private set; }

    /// <summary>
    /// Angles in degrees.
    /// </summary>
    public Vector3 ThoracicAngles { get; private set; }

    /// <summary>
    /// Indices of the pitch, yaw and roll components in angle vectors.
    /// </summary>
    const int k_Pitch = 0;
    const int k_Yaw = 1;
    const int k_Roll = 2;
    const float k_TorsoMovementYawScale = 0.25f;
    const float k_TorsoPitchScale = 0.75f;
    const float k_TorsoPitchSwingTolerance = 15f;
    const float k_TorsoPitchClampTolerance = 30f;
    const float k_TorsoPitchSwingSpeed = 0.1f;
    const float k_LeanPerSpeed = 0.05f;
    const float k_MaxLegsTurn = 60f;
    const float k_LegsSwingTolerance = 40f;
    const float k_LegsClampTolerance = 90f;
    const float k_LegsSwingSpeed = 0.3f;
    const float k_ViewPitchScale = 0.5f;
    const float k_MaxSpineYaw = 20f;
    /// <summary>
    /// Torso yaw offsets indexed by movementDir 0–7 and scaled by k_TorsoMovementYawScale. Dir 2
    /// gives 45 × 0.25 = 11.25 degrees, and dir 6 gives −11.25.
    /// </summary>
    static readonly int[] s_MovementOffsets = { 0, 22, 45, -22, 0, 22, -45, -22 };
    /// <summary>
    /// Persisted swing state: the current torso pitch and legs yaw, each with a flag that is set
    /// while it is still moving toward its target.
    /// </summary>
    float m_TorsoPitchAngle;
    bool m_IsTorsoPitching;
    float m_LegsYawAngle;
    bool m_IsLegsYawing;

    /// <summary>
    /// Snaps angles to 'view angles', clearing swinging 'state', without actually
    /// applying the angles from the 'input'. Meant to be used before teleport,
    /// saber engaging, etc.
    /// </summary>
    public void Reset(Vector3 viewAngles)
    {
        m_LegsYawAngle = viewAngles[k_Yaw];
        m_IsLegsYawing = false;
        m_TorsoPitchAngle = viewAngles[k_Pitch];
        m_IsTorsoPitching = false;
    }

    public void Update(in PlayerAnglesInput input)
    {
        var viewAngles = input.viewAngles;
        // Only yaw is wrapped to [0, 360). Pitch is read in its 0–360 form further down.
        viewAngles[k_Yaw] = AngleMod(viewAngles[k_Yaw]);

        var legsAngles = Vector3.zero;
        var torsoAngles = Vector3.zero;
        // Both swings are forced on every frame, except when standing in the weapon-ready torso
        // pose. In that pose they start only once the angle leaves its swing tolerance.
        if (input.legsAnim != (int)Jk2Anim.BOTH_STAND1 ||
            input.torsoAnim != PlayerMovement.WeaponReadyAnim(input.weapon))
        {
            m_IsTorsoPitching = true;
            m_IsLegsYawing = true;
        }

        // A dead player uses dir 0, whose offset is zero.
        var dir = input.isDead ? 0 : input.movementDir;
        torsoAngles[k_Yaw] = viewAngles[k_Yaw] + (k_TorsoMovementYawScale * s_MovementOffsets[dir]);
        var velocity = input.velocity;
        var speed = velocity.magnitude;
        // Moving makes velocity a unit vector. With zero speed the movement offset is dropped and
        // the torso faces the view yaw.
        if (speed > 0f)
        {
            velocity /= speed;
        }
        else
        {
            torsoAngles[k_Yaw] = viewAngles[k_Yaw];
        }

        // A pitch above 180 is treated as negative before scaling: 350 becomes −10, then −7.5.
        SwingAngles(
            viewAngles[k_Pitch] > 180f ? ((-360f + viewAngles[k_Pitch]) * k_TorsoPitchScale) : (viewAngles[k_Pitch] * k_TorsoPitchScale),
            k_TorsoPitchSwingTolerance,
            k_TorsoPitchClampTolerance,
            k_TorsoPitchSwingSpeed,
            input.frametime,
            ref m_TorsoPitchAngle,
            ref m_IsTorsoPitching);
        torsoAngles[k_Pitch] = m_TorsoPitchAngle;

        if (speed > 0f)
        {
            // Lean is speed × 0.05 × the normalized x component, so speed 4 straight along x leans
            // 0.2 degrees.
            legsAngles[k_Pitch] += speed * k_LeanPerSpeed * velocity.x;
        }

        legsAngles[k_Yaw] = viewAngles[k_Yaw];
        // The legs turn toward the direction of travel only when on the ground with horizontal
        // motion. Otherwise their target is the view yaw.
        if (input.isOnGround && (velocity.x != 0f || velocity.y != 0f))
        {
            var velocityYaw = VectorToYaw(-velocity.x, -velocity.y);
            legsAngles[k_Yaw] = TurnLegsTowards(legsAngles[k_Yaw], velocityYaw, dir);
        }

        SwingAngles(
            legsAngles[k_Yaw],
            k_LegsSwingTolerance,
            k_LegsClampTolerance,
            k_LegsSwingSpeed,
            input.frametime,
            ref m_LegsYawAngle,
            ref m_IsLegsYawing);
        legsAngles[k_Yaw] = m_LegsYawAngle;

        legsAngles[k_Roll] = 0f;
        torsoAngles[k_Roll] = 0f;
        // Torso angles become relative to the legs, with each component wrapped to [−180, 180].
        torsoAngles = AnglesSubtract(torsoAngles, legsAngles);

        LegsAngles = legsAngles;
        // Half the view pitch feeds the spine, and its yaw and roll start at zero.
        var viewSpine = new Vector3(viewAngles[k_Pitch] * k_ViewPitchScale, 0f, 0f);
        ClientSpineAngles(
            in input,
            viewSpine,
            out var thoracicAngles,
            out var ulAngles,
            out var llAngles);

        // The torso's relative yaw and roll are added at 0.3 to each lumbar bone and 0.4 to the
        // thoracic bone. The torso pitch replaces the pitch of all three bones.
        ulAngles[k_Yaw] += torsoAngles[k_Yaw] * k_LegsSwingSpeed;
        llAngles[k_Yaw] += torsoAngles[k_Yaw] * k_LegsSwingSpeed;
        thoracicAngles[k_Yaw] += torsoAngles[k_Yaw] * 0.4f;

        ulAngles[k_Pitch] = torsoAngles[k_Pitch] * k_LegsSwingSpeed;
        llAngles[k_Pitch] = torsoAngles[k_Pitch] * k_LegsSwingSpeed;
        thoracicAngles[k_Pitch] = torsoAngles[k_Pitch] * 0.4f;

        ulAngles[k_Roll] += torsoAngles[k_Roll] * k_LegsSwingSpeed;
        llAngles[k_Roll] += torsoAngles[k_Roll] * k_LegsSwingSpeed;
        thoracicAngles[k_Roll] += torsoAngles[k_Roll] * 0.4f;

        UpperLumbarAngles = ulAngles;
        LowerLumbarAngles = llAngles;
        ThoracicAngles = thoracicAngles;
    }

    static float TurnLegsTowards(float legsYaw, float velocityYaw, int dir)
    {
        // calculate the shortest angle
        float clockwiseDist;
        float counterClockwiseDist;
        if (velocityYaw <= legsYaw)
        {
            clockwiseDist = legsYaw - velocityYaw;
            counterClockwiseDist = 360f - legsYaw + velocityYaw;
        }
        else
        {
            clockwiseDist = legsYaw + (360f - velocityYaw);
            counterClockwiseDist = velocityYaw - legsYaw;
        }

        // Ties go counter-clockwise. With legs at 0 and velocity at 120, clockwise is 240 and
        // counter-clockwise is 120. The turn of 120 folds to 180 − 120 = 60, so the result is 0 −
        // 60 = −60.
        var useCounterClockwise = clockwiseDist >= counterClockwiseDist;
        var turnAmount = useCounterClockwise ? counterClockwiseDist : clockwiseDist;
        if (turnAmount > k_LegsClampTolerance)
        { // if beyond our tolerance before the clamp actually hits, bring us back to our reference point for turning
            turnAmount = 180f - turnAmount;
        }

        if (turnAmount > k_MaxLegsTurn)
        { // clamp to our maximum turn speed.
            turnAmount = k_MaxLegsTurn;
        }

        if (dir is 3 or 5)
        { // If keying opposite directions, swap where we're turning from
            turnAmount = -turnAmount;
        }

        // The result is not wrapped. SwingAngles wraps the angle it stores.
        return useCounterClockwise ? (legsYaw - turnAmount) : (legsYaw + turnAmount);
    }

    /// <summary>
    /// Gets each spine bone's view-driven share from viewAngles, which Update passes as half the
    /// view pitch with zero yaw and roll. Pitch stays zero for Update to set.
    /// </summary>
    static void ClientSpineAngles(
        in PlayerAnglesInput input,
        Vector3 viewAngles,
        out Vector3 thoracicAngles,
        out Vector3 ulAngles,
        out Vector3 llAngles)
    {
        ulAngles = Vector3.zero;
        llAngles = Vector3.zero;
        thoracicAngles = Vector3.zero;

        // When the character follows its motion bone, the view is taken relative to the motion
        // direction. Each axis is wrapped to (−180, 180], yaw below −90 is lifted by a full turn,
        // and yaw is then shifted by −90.
        if (FollowsMotionBone(in input))
        {
            var directionAngles = VectorToAngles(input.motionForward);
            for (var i = 0; i < 3; i++)
            {
                viewAngles[i] = AngleNormalize180(
                    viewAngles[i] - AngleNormalize180(directionAngles[i]));
            }

            if (viewAngles[k_Yaw] < -90f)
            {
                viewAngles[k_Yaw] += 360f;
            }

            viewAngles[k_Yaw] -= k_LegsClampTolerance;
        }

        // The yaw shares shrink as pitch grows. Yaw 10 with pitch 5 gives thoracic 2 − 1 = 1 and
        // each lumbar bone 2.5 − 0.025 = 2.475. Each value is then capped at 20, from above only.
        thoracicAngles[k_Yaw] = (viewAngles[k_Yaw] * (1f / 5f)) - ((viewAngles[k_Yaw] * (1f / 50f)) * viewAngles[k_Pitch]);
        ulAngles[k_Yaw] = (k_TorsoMovementYawScale * viewAngles[k_Yaw]) - ((1f / 2000f) * viewAngles[k_Yaw] * viewAngles[k_Pitch]);
        llAngles[k_Yaw] = (k_TorsoMovementYawScale * viewAngles[k_Yaw]) - ((1f / 2000f) * viewAngles[k_Yaw] * viewAngles[k_Pitch]);
        thoracicAngles[k_Yaw] = Mathf.Min(thoracicAngles[k_Yaw], k_MaxSpineYaw);
        ulAngles[k_Yaw] = Mathf.Min(ulAngles[k_Yaw], k_MaxSpineYaw);
        llAngles[k_Yaw] = Mathf.Min(llAngles[k_Yaw], k_MaxSpineYaw);

        thoracicAngles[k_Roll] = viewAngles[k_Roll] * (1f / 5f);
        ulAngles[k_Roll] = viewAngles[k_Roll] * (7f / 20f); // Upper lumbar gets a little more...
        llAngles[k_Roll] = viewAngles[k_Roll] * (9f / 20f); // Lower lumbar gets even a little more...

        // Only the upper-lumbar components are wrapped into [0, 360); the other bones may stay
        // negative.
        for (var i = 0; i < 3; i++)
        {
            if (ulAngles[i] < 0f)
            {
                ulAngles[i] += 360f;
            }
        }
    }

    static bool FollowsMotionBone(in PlayerAnglesInput input)
    {
        // True unless the player is dead, or a listed flip, spin, special jump, death, roll or
        // special saber animation is playing on the legs or torso. Special saber moves also make
        // it false.
        return !input.isDead
               && !PlayerAnimation.FlippingAnim(input.legsAnim)
               && !PlayerAnimation.SpinningSaberAnim(input.legsAnim)
               && !PlayerAnimation.SpinningSaberAnim(input.torsoAnim)
               && !PlayerAnimation.InSpecialJump(input.legsAnim)
               && !PlayerAnimation.InSpecialJump(input.torsoAnim)
               && !PlayerAnimation.InDeathAnim(input.legsAnim)
               && !PlayerAnimation.InDeathAnim(input.torsoAnim)
               && !IsRollAnim(input.legsAnim)
               && !PlayerAnimation.SaberInSpecial(input.saberMove)
               && !PlayerAnimation.SaberInSpecialAttack(input.torsoAnim)
               && !PlayerAnimation.SaberInSpecialAttack(input.legsAnim);
    }

    static bool IsRollAnim(int legsAnim)
    {
        return
            legsAnim == (int)Jk2Anim.BOTH_ROLL_STAB ||
            legsAnim == (int)Jk2Anim.BOTH_ROLL_SLASH ||
            legsAnim == (int)Jk2Anim.BOTH_ROLL_FORCE ||
            legsAnim == (int)Jk2Anim.BOTH_ROLL_SLASH_REVERSE;
    }

    /// <summary>
    /// Moves angle toward destination at a rate that grows with distance. An idle angle starts
    /// moving only once it is more than swingTolerance away, and once moving it keeps going until
    /// it lands on destination.
    /// </summary>
    static void SwingAngles(
        float destination,
        float swingTolerance,
        float clampTolerance,
        float speed,
        float frametime,
        ref float angle,
        ref bool isSwinging)
    {
        float swingAngle;

        if (!isSwinging)
        {
            swingAngle = AngleSubtract(angle, destination);
            if (swingAngle > swingTolerance || swingAngle < -swingTolerance)
            {
                isSwinging = true;
            }
        }

        if (!isSwinging)
        {
            return;
        }

        swingAngle = AngleSubtract(destination, angle); // Get the original value back.
        var scale = Mathf.Abs(swingAngle);
        // The step scale depends on distance: 0.5 under half the tolerance, 1 under the tolerance,
        // otherwise 2. For the legs (tolerance 40, speed 0.3), a 50-degree gap with a frametime of
        // 16 moves 16 × 2 × 0.3 = 9.6 degrees.
        if (scale < swingTolerance * 0.5f)
        {
            scale = 0.5f;
        }
        else if (scale < swingTolerance)
        {
            scale = 1f;
        }
        else
        {
            scale = 2f;
        }

        if (swingAngle >= 0f)
        {
            var timestep = frametime * scale * speed;
            if (timestep >= swingAngle) // We're within one time step of where we need to be
            {   // Stop swinging.
                timestep = swingAngle;
                isSwinging = false;
            }

            angle = AngleMod(angle + timestep);
        }
        else
        {
            var timestep = frametime * scale * -speed;
            if (timestep <= swingAngle) // We're one time step or less from where we need to be...
            {   // Just snap there...then.
                timestep = swingAngle;
                isSwinging = false;
            }

            angle = AngleMod(angle + timestep);
        }

        // After stepping, the angle is never left more than clampTolerance from destination. It is
        // pulled back to one degree inside that limit, which is 89 for the legs.
        swingAngle = AngleSubtract(destination, angle);
        if (swingAngle > clampTolerance)
        {
            angle = AngleMod(destination - (clampTolerance - 1f));
        }
        else if (swingAngle < -clampTolerance)
        {
            angle = AngleMod(destination + (clampTolerance - 1f));
        }
    }

    /// <summary>
    /// Returns angle normalized to the range [0 , 360).
    /// </summary>
    static float AngleMod(float angle)
    {
        // Quantizes to 65536 steps per turn. The int cast truncates and the mask wraps negatives,
        // so −90 gives −16384 & 65535 = 49152 steps, which is 270 degrees.
        return (360f / 65536f) * ((int)(angle * (65536f / 360f)) & 65535);
    }

    static float AngleNormalize180(float angle)
    {
        angle = AngleMod(angle);
        if (angle > 180f)
        {
            angle -= 360f;
        }

        return angle;
    }

    static float AngleSubtract(float a1, float a2)
    {
        // Wraps the difference into [−180, 180], so 350 − 10 = 340 becomes −20.
        var a = a1 - a2;
        while (a > 180f)
        {
            a -= 360f;
        }

        while (a < -180f)
        {
            a += 360f;
        }

        return a;
    }

    static Vector3 AnglesSubtract(Vector3 v1, Vector3 v2)
    {
        return new Vector3(
            AngleSubtract(v1.x, v2.x),
            AngleSubtract(v1.y, v2.y),
            AngleSubtract(v1.z, v2.z));
    }

    /// <summary>
    /// Returns the horizontal angle from the entity's origin to the given location. With 0 being east,
    /// 90 north, etc.
    /// </summary>
    static float VectorToYaw(float x, float y)
    {
        // Atan2 in degrees, moved from (−180, 180] into [0, 360).
        var yaw = Mathf.Atan2(y, x) * Mathf.Rad2Deg;
        if (yaw < 0f)
        {
            yaw += 360f;
        }

        return yaw;
    }

    static Vector3 VectorToAngles(Vector3 value)
    {
        // A vertical vector has no yaw. Its pitch is −90 when pointing up along z and −270
        // otherwise.
        if (value.x == 0f && value.y == 0f)
        {
            var vertical = value.z > 0f ? -90f : -270f;
            return new Vector3(vertical, 0f, 0f);
        }

        var yaw = VectorToYaw(value.x, value.y);
        var forward = Mathf.Sqrt(value.x * value.x + value.y * value.y);
        // Pitch is wrapped to [0, 360) and then negated, so 45 degrees up gives −45 and 45 degrees
        // down gives −(−45 + 360) = −315.
        var pitch = Mathf.Atan2(value.z, forward) * Mathf.Rad2Deg;
        if (pitch < 0f)
        {
            pitch += 360f;
        }

        return new Vector3(-pitch, yaw, 0f);
    }
    }
}
