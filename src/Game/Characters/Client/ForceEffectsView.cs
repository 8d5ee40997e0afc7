/*
 * Drives the Force visuals attached to one player on every frame. Tick refreshes the bone lookup
 * and computes view vectors. When no left-hand bone is found, it falls back to a fixed offset from
 * the origin. It then hands that point to three updaters: the lightning or drain beams, the
 * drifting puff clouds, and the confusion effect over a mind-tricked player's head. The puff and
 * confusion updaters are rate-limited by their own next-time fields, measured in frame.nowMs.
 * Dispose destroys the beam objects.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>Force-power visuals: lightning beams, Force Push clouds and the Grip glow.</summary>
    internal sealed class ForceEffectsView
    {
        private const string k_ConfusionEffect = "force/confusion";
        private const int k_ConfusionIntervalMs = 100;
        private const int k_PuffIntervalMs = 16;
        private const float k_PuffLife = 0.12f;
        private const float k_PuffSpeedUnits = 55f;
        private const float k_PuffStartRadiusUnits = 8f;
        private const float k_PuffEndRadiusUnits = 10f;
        private const float k_FlippedRotation = 180f;
        private const float k_GripWaveFrequency = 0.004f;
        private const float k_GripWaveAmplitude = 0.08f;
        private const float k_GripWaveOffset = 0.1f;
        private const float k_GripBaseRed = 200f;
        private const float k_FallbackHandHeightUnits = 14f;
        private const float k_FallbackHandForwardUnits = 10f;
        private const float k_FallbackHandLeftUnits = 6f;

        private static readonly Color32 s_PushColor = new Color32(24, 32, 40, 255);
        private static readonly Color32 s_GripGlowColor = new Color32(255, 255, 255, 255);

        private readonly LightningBeamView m_Beams = new LightningBeamView();
        private readonly EffectFactory m_EffectFactory;
        private readonly PlayerModelBones m_Bones = new PlayerModelBones();

        /// <summary>
        /// Both times start at zero, so the first eligible frame fires at once. Each firing pushes
        /// its time forward by its interval.
        /// </summary>
        private int m_NextPuffTime;
        private int m_NextConfusionTime;

        public ForceEffectsView(EffectFactory effectFactory)
        {
            m_EffectFactory = effectFactory;
        }

        public void Tick(in PlayerViewFrame frame)
        {
            // The bones are refreshed before the hand lookup below and the head lookup in
            // UpdateConfusion.
            m_Bones.Refresh(frame.model);

            PmoveMath.AngleVectors(new Vector3(frame.state.pitch, frame.state.yaw, 0f),
                out var forward, out var right, out _);

            if (!m_Bones.TryGetLeftHand(out var hand)) {
                // The fallback hand sits 14 units up, 10 forward and 6 to the left of the origin,
                // using the view's pitch and yaw.
                hand = frame.origin
                       + Vector3.up * Jk2Units.ToMeters(k_FallbackHandHeightUnits)
                       + forward * Jk2Units.ToMeters(k_FallbackHandForwardUnits)
                       - right * Jk2Units.ToMeters(k_FallbackHandLeftUnits);
            }

            UpdateBeams(in frame, hand, forward);
            UpdateThrowBlur(in frame, hand);
            UpdateConfusion(in frame);
        }

        public void Dispose()
        {
            m_Beams.Dispose();
        }

        internal static void DecodeForcePass(int activeForcePass, out bool isDrain, out bool isWide)
        {
            // Values 1 to 3 are lightning and 4 to 6 are drain. For example, 2 gives narrow
            // lightning, 3 wide lightning, 5 narrow drain (5 - 3 = 2) and 6 wide drain. Zero
            // decodes as narrow lightning, so UpdateBeams tests for zero separately.
            isDrain = activeForcePass > 3;
            var decodedForcePass = isDrain ? activeForcePass - 3 : activeForcePass;
            isWide = decodedForcePass > 2;
        }

        private void UpdateBeams(in PlayerViewFrame frame, Vector3 hand, Vector3 forward)
        {
            var activeForcePass = frame.state.activeForcePass;
            DecodeForcePass(activeForcePass, out var isDrain, out var isWide);
            // The beam view is ticked on every frame even when inactive, and an inactive tick is
            // how it hides its bolts.
            m_Beams.Tick(activeForcePass != 0 && !frame.state.IsDead, isWide, isDrain, hand,
                forward);
        }

        private void UpdateThrowBlur(in PlayerViewFrame frame, Vector3 hand)
        {
            // Puffs need the powerup, the interval to have passed, and a screen camera to orient
            // the drift.
            if (!frame.state.HasPowerup(Powerup.PW_DISINT_4) ||
                frame.nowMs < m_NextPuffTime ||
                !LocalViewer.TryGetCamera(out var camera)) {
                return;
            }

            m_NextPuffTime = frame.nowMs + k_PuffIntervalMs;
            // The drift runs toward the camera's left at 55 units per second, and each pair sends
            // its two sprites in opposite directions.
            var driftPerSecond =
                -camera.transform.right * Jk2Units.ToMeters(k_PuffSpeedUnits);

            // Without Grip, the pair is two dark push clouds. With Grip, the clouds turn red and
            // one sprite of each pair becomes a glow.
            if (!frame.HasActivePower(ForcePower.FP_GRIP)) {
                AddPuffPair(hand, driftPerSecond, SpriteKind.ForcePush, s_PushColor,
                    SpriteKind.ForcePush, s_PushColor);
                return;
            }

            // Grip puffs are drawn only when the frame is seen from outside; the plain push puffs
            // above have no such check.
            if (!frame.isSeenFromOutside) {
                return;
            }

            // wave swings between 0.02 and 0.18, so red runs from about 205 to 245. The Min keeps
            // the value within the byte range before the cast.
            var wave = Mathf.Sin(frame.nowMs * k_GripWaveFrequency) * k_GripWaveAmplitude
                       + k_GripWaveOffset;
            var cloudColor = new Color32((byte)Mathf.Min(k_GripBaseRed + wave * 255f, 255f), 0, 0, 255);

            AddPuffPair(hand, driftPerSecond, SpriteKind.ForcePush, cloudColor,
                SpriteKind.RedGlow, s_GripGlowColor);
            // Two pairs per tick means four sprites every 16 ms while gripping.
            AddPuffPair(hand, driftPerSecond, SpriteKind.ForcePush, cloudColor,
                SpriteKind.RedGlow, s_GripGlowColor);
        }

        private static void AddPuffPair(Vector3 origin, Vector3 drift,
            SpriteKind firstKind, Color32 firstColor,
            SpriteKind secondKind, Color32 secondColor)
        {
            var startRadius = Jk2Units.ToMeters(k_PuffStartRadiusUnits);
            var endRadius = Jk2Units.ToMeters(k_PuffEndRadiusUnits);
            var sprites = PresentationSprites.Instance;
            // Both sprites grow from 8 to 10 units over 0.12 s while fading. The second sprite is
            // turned 180 degrees and moves against the first.
            sprites.Add(firstKind, origin, drift, startRadius, endRadius, firstColor, 0f,
                k_PuffLife, isFading: true);
            sprites.Add(secondKind, origin, -drift, startRadius, endRadius, secondColor,
                k_FlippedRotation, k_PuffLife, isFading: true);
        }

        private void UpdateConfusion(in PlayerViewFrame frame)
        {
            // Nothing spawns for the local player, a hidden player, within 100 ms of the last
            // spawn, when the mind-trick check against the local viewer's targets fails, or when
            // there is no head bone.
            if (frame.isLocal ||
                frame.isHidden ||
                frame.nowMs < m_NextConfusionTime ||
                !MindTrickFade.IsMindTricked(LocalViewer.MindTrickTargets, frame.entityNumber,
                    frame.state.forcePowersActive) ||
                !m_Bones.TryGetHead(out var head)) {
                return;
            }

            m_NextConfusionTime = frame.nowMs + k_ConfusionIntervalMs;
            m_EffectFactory.SpawnImpactEffect(head, Vector3.up, k_ConfusionEffect);
        }
    }
}
