/*
 * Tracks a fading alpha for a mind-tricked player, from opaque 255 down to hidden 1 and back.
 * IsMindTricked decides whether the viewing client is tricked, and Advance is called with that
 * result and the elapsed milliseconds each frame. Until the first Advance call, Alpha reports
 * fully opaque.
 */
using System;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    public struct MindTrickFade
    {
        public const float k_OpaqueAlpha = 255f;
        public const float k_HiddenAlpha = 1f;
        const float k_FadeOutPerMs = 0.5f;
        const float k_FadeInPerMs = 1f;
        const int k_SeePowerBit = 1 << 14;

        float m_Alpha;
        bool m_IsStarted;

        public readonly float Alpha => m_IsStarted ? m_Alpha : k_OpaqueAlpha;

        public readonly bool IsFading => Alpha < k_OpaqueAlpha;

        /// <summary>
        /// The trick applies only when bit 14 is clear in clientForcePowersActive and the client's
        /// bit is set in trickTargets; clients outside 0..31 are never tricked.
        /// </summary>
        public static bool IsMindTricked(uint trickTargets, int client, int clientForcePowersActive)
        {
            if ((clientForcePowersActive & k_SeePowerBit) != 0)
                return false;

            return client >= 0 && client < 32 && (trickTargets & (1u << client)) != 0;
        }

        /// <summary>
        /// Fading in runs at 1 per ms; fading out runs at 0.5 per ms and is clamped at 0, so a full
        /// fade from 255 takes about 508 ms (255 - 100 ms * 0.5 = 205 after one 100 ms step). Only
        /// the call after alpha reaches 1 or less snaps it to 1 and returns true.
        /// </summary>
        public bool Advance(bool isTricked, int deltaMs)
        {
            if (!m_IsStarted)
            {
                m_IsStarted = true;
                m_Alpha = k_OpaqueAlpha;
            }

            if (!isTricked)
            {
                m_Alpha = m_Alpha < k_OpaqueAlpha
                    ? Math.Min(m_Alpha + (deltaMs * k_FadeInPerMs), k_OpaqueAlpha)
                    : k_OpaqueAlpha;

                return false;
            }

            if (m_Alpha > k_HiddenAlpha)
            {
                m_Alpha = Math.Max(m_Alpha - (deltaMs * k_FadeOutPerMs), 0f);
                return false;
            }

            m_Alpha = k_HiddenAlpha;
            return true;
        }
    }
}
