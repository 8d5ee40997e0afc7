using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace Synotia.JediArena.Runtime.SoundManagement
{
    /// <summary>
    /// Finds the game's sounds by key ("sound/interface/x", without extension) under the
    /// Resources folder, keeps each loaded clip, and holds the mixer groups and the music and UI
    /// settings that the players read.
    /// </summary>
    public class SoundManager
    {
        private const string k_MixerPath = "Audio/GameMixer";
        private const string k_MusicGroupName = "Music";
        private const string k_SfxGroupName = "SFX";
        private static readonly string[] s_Extensions = { ".wav", ".mp3", ".ogg" };

        private readonly Dictionary<string, SoundData> m_Sounds = new Dictionary<string, SoundData>();
        private bool m_IsMusicEnabled = true;

        public event Action<bool> OnMusicEnabledChanged;

        public SoundManager()
        {
            AudioMixer mixer = Resources.Load<AudioMixer>(k_MixerPath);
            if (mixer == null)
            {
                Debug.LogWarning($"[SoundManager] Mixer '{k_MixerPath}' fehlt - Sounds laufen ohne Mixer-Gruppen.");
                return;
            }

            MusicGroup = mixer.FindMatchingGroups(k_MusicGroupName).FirstOrDefault();
            SfxGroup = mixer.FindMatchingGroups(k_SfxGroupName).FirstOrDefault();
        }

        public AudioMixerGroup MusicGroup { get; }
        public AudioMixerGroup SfxGroup { get; }

        /// <summary>Raises OnMusicEnabledChanged only when the value changes.</summary>
        public bool IsMusicEnabled
        {
            get => m_IsMusicEnabled;
            set
            {
                if (m_IsMusicEnabled == value)
                {
                    return;
                }

                m_IsMusicEnabled = value;
                OnMusicEnabledChanged?.Invoke(value);
            }
        }

        /// <summary>Linear volume of the menu sounds, 0..1.</summary>
        public float UiVolume { get; set; } = 1f;

        /// <summary>The sound file of a key, trying each known extension; null when none exists.</summary>
        public string GetFilePath(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            string basePath = Path.Combine(Application.dataPath, "Resources", Path.ChangeExtension(key, null));
            return s_Extensions.Select(extension => basePath + extension).FirstOrDefault(File.Exists);
        }

        public bool HasSound(string key) => GetFilePath(key) != null;

        /// <summary>Loads a clip once and keeps it; a missing sound gives null and is asked again next time.</summary>
        public AudioClip GetClip(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            if (m_Sounds.TryGetValue(key, out SoundData data))
            {
                return data.Clip;
            }

            AudioClip clip = Resources.Load<AudioClip>(Path.ChangeExtension(key, null));
            if (clip == null)
            {
                return null;
            }

            m_Sounds[key] = new SoundData(key, GetFilePath(key), clip);
            return clip;
        }

        public void ClearCache() => m_Sounds.Clear();
    }
}
