/*
 * Maps the tracked sound channels 51 to 55 onto AudioSources that are created under the owner on
 * first play and reused afterwards. Channels 51 and 54 play once.
 */
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Haelt je verfolgtem Soundkanal eine AudioSource am Besitzer und spielt oder stoppt dort Sounds.
    /// </summary>
    public sealed class TrackedSoundChannels
    {
        public const int k_FirstChannel = 51;
        public const int k_ChannelCount = 5;
        private const int k_SpeedChannel = 52;
        private const int k_PowerLoopChannel = 53;
        private const int k_SightChannel = 55;
        private const string k_SourceName = "TrackedSound";

        private readonly SoundPlayer m_SoundPlayer;
        private readonly Transform m_Owner;
        private readonly AudioSource[] m_Sources = new AudioSource[k_ChannelCount];

        public TrackedSoundChannels(SoundPlayer soundPlayer, Transform owner)
        {
            m_SoundPlayer = soundPlayer;
            m_Owner = owner;
        }

        /// <summary>Loopende Kanäle: Speed (52), Power-Loop (53) und Sicht (55).</summary>
        public static bool IsLooping(int channel)
        {
            return channel == k_SpeedChannel || channel == k_PowerLoopChannel || channel == k_SightChannel;
        }

        public static bool IsTrackedChannel(int channel)
        {
            // Accepts 51 through 55, and Play and Mute ignore every other channel.
            return channel >= k_FirstChannel && channel < k_FirstChannel + k_ChannelCount;
        }

        public void Play(int channel, string soundPath)
        {
            if (!IsTrackedChannel(channel))
            {
                return;
            }
            var clip = m_SoundPlayer.FindClip(soundPath);
            // An unknown sound leaves the channel untouched, so any sound already playing there
            // continues.
            if (clip == null)
            {
                return;
            }

            // Channel 53, for example, uses slot 2.
            var index = channel - k_FirstChannel;
            var source = m_Sources[index];
            if (source == null)
            {
                source = m_SoundPlayer.CreateLoopSource(m_Owner, k_SourceName);
                m_Sources[index] = source;
            }
            // Reassigning the clip and calling Play restarts the channel, replacing whatever it
            // played before.
            source.clip = clip;
            source.loop = IsLooping(channel);
            source.Play();
        }

        public void Mute(int channel)
        {
            // Stopping keeps the source for the next Play on this channel.
            if (IsTrackedChannel(channel) && m_Sources[channel - k_FirstChannel] != null)
            {
                m_Sources[channel - k_FirstChannel].Stop();
            }
        }

        public void Dispose()
        {
            for (var i = 0; i < k_ChannelCount; i++)
            {
                if (m_Sources[i] != null)
                {
                    // Destroys the whole GameObject returned by CreateLoopSource, not just the
                    // AudioSource component.
                    Object.Destroy(m_Sources[i].gameObject);
                    m_Sources[i] = null;
                }
            }
        }
    }
}
