// Stand-in for the Unity engine: audio as plain holders. Sources keep what is set and "play" for the clip's length; nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] m_Data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The stream flag is ignored, so every clip here holds all its samples in memory,
            // unlike Unity, where it marks a clip whose data is generated on the fly.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_Data, offsetSamples * channels, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        double m_PlayStart = -1;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>The clips started on this source, oldest first, with the volume each was started at.</summary>
        public List<(AudioClip clip, float volume)> Played { get; } = new List<(AudioClip, float)>();

        public bool isPlaying => m_PlayStart >= 0 && clip != null && (loop || Time.timeAsDouble - m_PlayStart < clip.length);

        public void Play()
        {
            m_PlayStart = Time.timeAsDouble;
            if (clip != null)
                Played.Add((clip, volume));
        }

        public void Stop() => m_PlayStart = -1;

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot != null)
                Played.Add((oneShot, volume * volumeScale));
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    /// <summary>A mixer with its groups and the exposed parameters that SetFloat may set.</summary>
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Exposed = new Dictionary<string, float>();
        readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();

        /// <summary>
        /// Unity has no public constructor for a mixer, which comes from an asset. Here the group
        /// and parameter names are passed in, and each exposed parameter starts at 0.
        /// </summary>
        public AudioMixer(IEnumerable<string> groups, IEnumerable<string> exposedParameters)
        {
            foreach (var g in groups)
                m_Groups.Add(new AudioMixerGroup { name = g, audioMixer = this });
            foreach (var p in exposedParameters)
                m_Exposed[p] = 0f;
        }

        /// <summary>
        /// Only each group's own name is searched, because groups here have no parents. In Unity,
        /// subPath is matched against the group's full path, so a subPath that names a parent and
        /// its child finds nothing here.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => m_Groups.FindAll(g => g.name.Contains(subPath)).ToArray();

        public bool SetFloat(string name, float value)
        {
            if (!m_Exposed.ContainsKey(name))
                return false;
            m_Exposed[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => m_Exposed.TryGetValue(name, out value);
    }
}
