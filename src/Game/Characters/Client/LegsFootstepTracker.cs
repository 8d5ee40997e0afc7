/*
 * Decides when a legs animation reaches a footstep. Advance keeps the animation number, elapsed
 * milliseconds and current frame between calls. It recomputes the frame with FrameAt and asks
 * IsFootstepFrame whether the move from the old frame to the new one crossed a step frame.
 * InWalkingAnim supplies the second-step offset for each animation range and doubles as the
 * walking test, since it returns zero for everything else. The static members take all input as
 * arguments and keep no state.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Detects footstep frames from the legs animation frame counter, including the
    /// scraping frames of wall runs.
    /// </summary>
    public sealed class LegsFootstepTracker
    {
        private const int k_FirstStepFrame = 3;
        private const int k_WallRunFirstStepFrame = 2;
        private const int k_WallRunThirdStepFrame = 12;
        private const int k_WallRunFourthStepFrame = 16;
        private const int k_WallRunSecondStepFrame = 8;
        private const int k_LongCycleSecondStepFrame = 18;
        private const int k_ShortCycleSecondStepFrame = 9;
        private const int k_NoAnimation = -1;
        private const int k_AnimToggleBit = 2048;
        private const int k_BothCycleFirst = 723;
        private const int k_BothCycleLast = 746;
        private const int k_BothBackCycleFirst = 748;
        private const int k_BothBackCycleLast = 751;
        private const int k_LegsBackCycleFirst = 1018;
        private const int k_LegsBackCycleLast = 1021;

        /// <summary>
        /// Starting at -1 sends the first Advance down the reset path for any non-negative
        /// animation number.
        /// </summary>
        private int m_AnimationNumber = k_NoAnimation;
        private int m_ElapsedMs;
        private int m_Frame;

        public int Frame => m_Frame;

        public static int InWalkingAnim(int animNum)
        {
            var animation = (Jk2Anim)(animNum & ~k_AnimToggleBit);
            if (IsWallRun(animation)) {
                return k_WallRunSecondStepFrame;
            }
            // Forward cycles 723 to 746 step at offset 18. In the two back-cycle ranges, only the
            // WALKBACK1 animations use 18 and the others use 9.
            if ((int)animation >= k_BothCycleFirst && (int)animation <= k_BothCycleLast) {
                return k_LongCycleSecondStepFrame;
            }
            if ((int)animation >= k_BothBackCycleFirst && (int)animation <= k_BothBackCycleLast) {
                return animation == Jk2Anim.BOTH_WALKBACK1 ? k_LongCycleSecondStepFrame
                    : k_ShortCycleSecondStepFrame;
            }
            if ((int)animation >= k_LegsBackCycleFirst && (int)animation <= k_LegsBackCycleLast) {
                return animation == Jk2Anim.LEGS_WALKBACK1 ? k_LongCycleSecondStepFrame
                    : k_ShortCycleSecondStepFrame;
            }
            return 0;
        }

        public static bool IsWallRun(Jk2Anim anim)
        {
            return anim == Jk2Anim.BOTH_WALL_RUN_RIGHT || anim == Jk2Anim.BOTH_WALL_RUN_LEFT;
        }

        public static bool IsFootstepFrame(int animNum, int firstFrame, int oldFrame, int frame)
        {
            var walking = InWalkingAnim(animNum);
            // No step is reported when the frame has not moved or the animation does not walk.
            if (walking == 0 || oldFrame == frame) {
                return false;
            }

            var wallRun = IsWallRun((Jk2Anim)(animNum & ~k_AnimToggleBit));
            var firstStepFrame = wallRun ? k_WallRunFirstStepFrame : k_FirstStepFrame;
            // Offsets count from the animation's first frame. With first frame 723 and offset 18,
            // steps fall on 726 and 741, so a move from 740 to 742 crosses 741 and returns true.
            if (Crosses(firstFrame + firstStepFrame, oldFrame, frame) ||
                Crosses(firstFrame + walking, oldFrame, frame)) {
                return true;
            }

            if (wallRun) {
                // Wall runs add steps at offsets 12 and 16 on top of 2 and 8.
                if (Crosses(firstFrame + k_WallRunThirdStepFrame, oldFrame, frame) ||
                    Crosses(firstFrame + k_WallRunFourthStepFrame, oldFrame, frame)) {
                    return true;
                }
            }

            // A frame that went backwards means the cycle wrapped. It counts as a step only when
            // the new frame lies beyond firstFrame + 1.
            return oldFrame > frame && frame > firstFrame + 1;
        }

        public bool Advance(int legsAnim, in AnimationData animation, int deltaMs,
            float speedScale)
        {
            // A changed number, including a change in the toggle bit alone, restarts timing at
            // elapsed zero and reports no step for this call.
            if (legsAnim != m_AnimationNumber) {
                m_AnimationNumber = legsAnim;
                m_ElapsedMs = 0;
                m_Frame = FrameAt(in animation, 0, speedScale);
                return false;
            }

            m_ElapsedMs += deltaMs;
            var oldFrame = m_Frame;
            m_Frame = FrameAt(in animation, m_ElapsedMs, speedScale);
            if (animation.frameLerp < 0) {
                // A backward animation is checked on its forward position within the cycle.
                var mirror = 2 * animation.firstFrame + animation.numFrames - 1;
                return IsFootstepFrame(legsAnim, animation.firstFrame, mirror - oldFrame,
                    mirror - m_Frame);
            }
            return IsFootstepFrame(legsAnim, animation.firstFrame, oldFrame, m_Frame);
        }

        public static int FrameAt(in AnimationData animation, int elapsedMs, float speedScale)
        {
            var frameMs = Mathf.Abs(animation.frameLerp);
            // With no frame duration or no frames, the animation stays on its first frame.
            if (frameMs == 0 || animation.numFrames <= 0) {
                return animation.firstFrame;
            }

            // For example, frameLerp 50 with 275 ms elapsed at speed 1 gives frame 5.
            var frame = (int)(elapsedMs / frameMs * speedScale);
            if (frame >= animation.numFrames) {
                // Past the end, time wraps into the loop. With 10 frames and loopFrames 4, raw
                // frame 13 becomes 3, then 3 % 6 = 3, then 7. loopFrames -1 holds the last frame
                // instead, and a loop length of zero falls back to the full frame count.
                frame -= animation.numFrames;
                if (animation.loopFrames != -1) {
                    var loopedFrames = animation.numFrames - animation.loopFrames;
                    frame %= loopedFrames == 0 ? animation.numFrames : loopedFrames;
                    frame += animation.loopFrames;
                } else {
                    frame = animation.numFrames - 1;
                }
            }

            // A negative frameLerp plays the range backwards from its last frame.
            return animation.frameLerp >= 0
                ? animation.firstFrame + frame
                : animation.firstFrame + animation.numFrames - 1 - frame;
        }

        private static bool Crosses(int stepFrame, int oldFrame, int frame)
        {
            // True only when stepFrame lies in (oldFrame, frame]. A frame that lands exactly on a
            // step counts once, because the next call starts from it.
            return frame >= stepFrame && oldFrame < stepFrame;
        }
    }
}
