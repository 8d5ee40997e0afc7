/*
 * Switches a looping fry sound on and off to follow the player's HasLoopSound state, one
 * transition at a time. The AudioSource is created on first need and then reused.
 */
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    // Owns the looping source created through SoundPlayer so it can be torn down with the player.
    internal sealed class PlayerLoopSound
    {
        const string k_FrySound = "sound/player/fry.wav";
        const string k_SourceName = "LoopSound";

        readonly SoundPlayer m_SoundPlayer;
        readonly Transform m_Owner;
        AudioSource m_Source;
        bool m_IsPlaying;

        public PlayerLoopSound(SoundPlayer soundPlayer, Transform owner)
        {
            m_SoundPlayer = soundPlayer;
            m_Owner = owner;
        }

        /// <summary>
        /// Acts only when the flag changes. Stop can be reached only after an earlier start has
        /// created m_Source.
        /// </summary>
        public void Tick(in PlayerViewFrame frame)
        {
            bool isPlaying = frame.state.HasLoopSound;
            if (isPlaying == m_IsPlaying)
                return;

            m_IsPlaying = isPlaying;
            if (!isPlaying)
            {
                m_Source.Stop();
                return;
            }

            if (m_Source == null)
            {
                m_Source = m_SoundPlayer.CreateLoopSource(m_Owner, k_SourceName);
                m_Source.clip = m_SoundPlayer.FindClip(k_FrySound);
            }

            m_Source.Play();
        }

        /// <summary>
        /// Clearing the flag means the next start after disposal creates a fresh source.
        /// </summary>
        public void Dispose()
        {
            if (m_Source != null)
            {
                Object.Destroy(m_Source.gameObject);
                m_Source = null;
            }

            m_IsPlaying = false;
        }
    }
}
