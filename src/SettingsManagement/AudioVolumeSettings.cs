/*
 * Stores a volume for each of four audio channels, plus a music on/off flag and a
 * mute-when-unfocused flag, as a serializable value object. Get and Set map an AudioChannel onto
 * the matching field. Set clamps each value as it is written. Sanitize re-clamps values that were
 * loaded or assigned directly.
 */
using System;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    [Serializable]
    public sealed class AudioVolumeSettings
    {
        public float master = 1.0f;
        public float sfx = 1.0f;
        public float music = 1.0f;
        public float ui = 1.0f;
        public bool isMusicEnabled = true;
        public bool isMutedWhenUnfocused;

        /// <summary>
        /// MemberwiseClone copies every field, and all of them are value types, so the copy can be
        /// changed without touching the original.
        /// </summary>
        public AudioVolumeSettings Clone()
        {
            return (AudioVolumeSettings)MemberwiseClone();
        }

        public float Get(AudioChannel channel)
        {
            switch (channel)
            {
                case AudioChannel.Master:
                    return master;
                case AudioChannel.Sfx:
                    return sfx;
                case AudioChannel.Music:
                    return music;
                case AudioChannel.Ui:
                    return ui;
                default:
                    // Channels outside the four handled cases throw instead of returning a default
                    // volume.
                    throw new ArgumentOutOfRangeException(nameof(channel), channel, "Unbekannter Kanal.");
            }
        }

        public void Set(AudioChannel channel, float volume)
        {
            // The value is clamped before the channel is checked, so an unknown channel still
            // throws after clamping and stores nothing.
            float clamped = SettingsMath.ClampVolume(volume);
            switch (channel)
            {
                case AudioChannel.Master:
                    master = clamped;
                    break;
                case AudioChannel.Sfx:
                    sfx = clamped;
                    break;
                case AudioChannel.Music:
                    music = clamped;
                    break;
                case AudioChannel.Ui:
                    ui = clamped;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(channel), channel, "Unbekannter Kanal.");
            }
        }

        /// <summary>
        /// Only the four volume floats are clamped here; the two boolean flags have nothing to
        /// normalise.
        /// </summary>
        public void Sanitize()
        {
            master = SettingsMath.ClampVolume(master);
            sfx = SettingsMath.ClampVolume(sfx);
            music = SettingsMath.ClampVolume(music);
            ui = SettingsMath.ClampVolume(ui);
        }
    }
}
