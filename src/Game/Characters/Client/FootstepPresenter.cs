/*
 * Turns the legs animation of one player view into footstep sounds. Each Tick feeds the raw legs
 * animation and the frame time to a LegsFootstepTracker. A sound plays only when the tracker
 * reports a step frame and the player is alive and either grounded or wall running. In that case a
 * short trace finds the surface underfoot or beside the wall, and the surface flags choose between
 * silence, metal steps and normal steps, one of which plays at random on the body channel.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Plays JK2 footsteps from the legs animation.
    /// </summary>
    internal sealed class FootstepPresenter
    {
        private const float k_TraceUnits = 64f;
        private const float k_PlayerHalfWidthUnits = 15f;
        private const float k_OriginToFeetUnits = 24f;
        private const int k_AnimToggleBit = 2048;
        private const int k_AnimationCount = 1090;
        private const int k_SurfNoSteps = 0x400000;
        private const int k_SurfMetalSteps = 0x8000;

        private readonly AnimationTable m_Animations;
        private readonly SoundPlayer m_SoundPlayer;
        private readonly LegsFootstepTracker m_Tracker = new LegsFootstepTracker();

        public FootstepPresenter(AnimationTable animations, SoundPlayer soundPlayer)
        {
            m_Animations = animations;
            m_SoundPlayer = soundPlayer;
        }

        public void Tick(in PlayerViewFrame frame)
        {
            var realAnimation = frame.state.legsAnim;
            // The toggle bit is masked off for the table lookup, but the raw value goes to the
            // tracker, so a change in that bit alone restarts its step count.
            var currentAnim = realAnimation & ~k_AnimToggleBit;
            // Values at or past the table size are dropped before indexing.
            if (currentAnim >= k_AnimationCount) {
                return;
            }

            var legsSpeed =
                AnimationSpeed.ClientLegs(frame.state.forcePowersActive);
            // Advance runs before the death check, so the tracker keeps counting frames while the
            // player is dead.
            if (!m_Tracker.Advance(realAnimation, m_Animations[currentAnim],
                    frame.frameMs, legsSpeed) || frame.state.IsDead) {
                return;
            }

            var isWallRun = LegsFootstepTracker.IsWallRun((Jk2Anim)currentAnim);
            // Airborne steps are dropped unless the animation is a wall run.
            if (!isWallRun && frame.state.IsAirborne) {
                return;
            }

            // A trace that hits nothing, or a hit surface carrying the no-steps flag, produces no
            // sound.
            if (!TryGetSurface(in frame, (Jk2Anim)currentAnim, isWallRun, out var surfaceFlags) ||
                (surfaceFlags & k_SurfNoSteps) != 0) {
                return;
            }

            var sounds = (surfaceFlags & k_SurfMetalSteps) != 0
                ? PlayerEventSounds.MetalFootsteps
                : PlayerEventSounds.Footsteps;
            // Random.Range with integer bounds excludes the upper bound, so any entry of the
            // chosen list can play.
            m_SoundPlayer.PlayOnEntity(sounds[Random.Range(0, sounds.Length)],
                frame.origin, frame.entityNumber, SoundChannel.Body, SoundCategory.Footstep);
        }

        private static bool TryGetSurface(in PlayerViewFrame frame, Jk2Anim animation,
            bool isWallRun, out int surfaceFlags)
        {
            if (!isWallRun) {
                // The downward trace is 24 units from origin to feet plus 64 more, 88 units in
                // all.
                var distance = Jk2Units.ToMeters(k_TraceUnits + k_OriginToFeetUnits);
                return PresentationWorld.TryGetSurfaceFlags(frame.origin, Vector3.down, distance,
                    out surfaceFlags);
            }

            PmoveMath.AngleVectors(new Vector3(0f, frame.state.yaw, 0f), out _,
                out var right, out _);
            // BOTH_WALL_RUN_RIGHT traces along the yaw's right vector and the other wall run along
            // its negative. The trace spans 15 + 64 = 79 units: the half width plus the trace
            // length.
            var wallNormal = animation == Jk2Anim.BOTH_WALL_RUN_RIGHT ? right : -right;
            var wallDistance =
                Jk2Units.ToMeters(k_PlayerHalfWidthUnits + k_TraceUnits);
            return PresentationWorld.TryGetSurfaceFlags(frame.origin, wallNormal, wallDistance,
                out surfaceFlags);
        }
    }
}
