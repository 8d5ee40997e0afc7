using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Plays the menu sounds: one shared, non-spatial source on the SFX group, at the UI volume
    /// of the SoundManager.
    /// </summary>
    internal static class UIMenuSoundPlayer
    {
        public const string Click = "sound/interface/menu_click";
        public const string Select = "sound/interface/menu_select";
        public const string Invalid = "sound/interface/menu_invalid";
        public const string ApplyChanges = "sound/interface/menu_apply";

        private const string k_SourceName = "UIMenuSoundPlayer";
        private const float k_SpatialBlend2D = 0f;

        private static AudioSource s_Source;

        /// <summary>Silent while no SoundManager is registered or the sound is missing.</summary>
        public static void Play(string sound)
        {
            SoundManager soundManager = ServiceLocator.Get<SoundManager>();
            AudioClip clip = soundManager?.GetClip(sound);
            if (clip == null)
            {
                return;
            }

            if (s_Source == null)
            {
                GameObject go = new GameObject(k_SourceName);
                Object.DontDestroyOnLoad(go);
                s_Source = go.AddComponent<AudioSource>();
                s_Source.playOnAwake = false;
                s_Source.spatialBlend = k_SpatialBlend2D;
                s_Source.outputAudioMixerGroup = soundManager.SfxGroup;
            }

            s_Source.PlayOneShot(clip, soundManager.UiVolume);
        }
    }
}
