using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Resolves the '*' prefixed sounds a character plays into a real sound path for the model it is
    /// currently wearing.
    ///
    /// The lookup chain:
    ///   1. the path from the model's sounds.cfg, or chars/&lt;model&gt;/misc when there is none
    ///   2. the generic female or male folder when sounds.cfg gave a path, otherwise the generic male folder
    ///   3. chars/kyle/misc
    /// Resolved names are cached until the model changes.
    /// </summary>
    public sealed class PlayerVoice
    {
        public const char k_CustomSoundMarker = '*';
        public const string k_DefaultMaleSoundPath = "chars/mp_generic_male/misc";
        public const string k_DefaultFemaleSoundPath = "chars/mp_generic_female/misc";

        // The last resort when neither of the other folders has the file.
        public const string k_FallbackModel = "kyle";

        private const string k_SoundRoot = "sound/";
        private const string k_CharacterPathFormat = "chars/{0}/misc";
        private const char k_FemaleMarker = 'f';

        private readonly Func<string, bool> m_HasSound;
        private readonly Func<string, string> m_ReadSoundsConfig;

        private string m_ModelName;
        private string m_ConfiguredPath;
        private bool m_IsFemale;
        private readonly Dictionary<string, string> m_Resolved = new();

        public PlayerVoice(Func<string, bool> hasSound, Func<string, string> readSoundsConfig)
        {
            m_HasSound = hasSound;
            m_ReadSoundsConfig = readSoundsConfig;
        }

        public bool IsFemale
        {
            get { return m_IsFemale; }
        }

        // Reads the model's sounds.cfg once per model change and drops the cached lookups.
        public void SetModel(string modelName)
        {
            // The same name, including null twice in a row, keeps the config and the cached
            // lookups.
            if (modelName == m_ModelName)
            {
                return;
            }

            m_ModelName = modelName;
            m_Resolved.Clear();

            // A null reader or missing text leaves no configured path and a male voice.
            ParseSoundsConfig(m_ReadSoundsConfig?.Invoke(modelName), out m_ConfiguredPath, out m_IsFemale);
        }

        public string Resolve(string soundName)
        {
            // Null, empty and names without the leading '*' are returned unchanged.
            if (string.IsNullOrEmpty(soundName) || soundName[0] != k_CustomSoundMarker)
            {
                return soundName;
            }

            // The cache key is the full name, so "*jump1.wav" and "*jump1" are cached separately
            // but resolve to the same path.
            if (!m_Resolved.TryGetValue(soundName, out string resolved))
            {
                resolved = ResolveCustomSound(StripMarkerAndExtension(soundName));
                m_Resolved[soundName] = resolved;
            }

            return resolved;
        }

        // Line one is the sound path, and an 'f' anywhere after it marks the voice as female.
        public static void ParseSoundsConfig(string text, out string soundPath, out bool isFemale)
        {
            soundPath = null;
            isFemale = false;

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            int lineEnd = text.IndexOf('\n');
            string firstLine = lineEnd < 0 ? text : text.Substring(0, lineEnd);
            firstLine = firstLine.Trim();
            soundPath = firstLine.Length > 0 ? firstLine : null;

            // A file with a single line is never female, even if it contains an 'f'.
            isFemale = lineEnd >= 0 && text.IndexOf(k_FemaleMarker, lineEnd) >= 0;
        }

        private string ResolveCustomSound(string name)
        {
            string sexPath = m_IsFemale ? k_DefaultFemaleSoundPath : k_DefaultMaleSoundPath;

            string primary = m_ConfiguredPath ?? string.Format(k_CharacterPathFormat, m_ModelName);
            // Without a configured path, the second step is always the generic male folder,
            // whatever the sex flag says.
            string secondary = m_ConfiguredPath != null ? sexPath : k_DefaultMaleSoundPath;

            string resolved = BuildPath(primary, name);
            if (m_HasSound(resolved))
            {
                return resolved;
            }

            resolved = BuildPath(secondary, name);
            if (m_HasSound(resolved))
            {
                return resolved;
            }

            // This last step is returned without checking that the sound exists.
            return BuildPath(string.Format(k_CharacterPathFormat, k_FallbackModel), name);
        }

        private static string BuildPath(string directory, string name)
        {
            return k_SoundRoot + directory + "/" + name;
        }

        // Drops the leading marker and everything from the last dot on.
        private static string StripMarkerAndExtension(string soundName)
        {
            // For example, "*jump1.wav" gives "jump1", "*a.b.wav" gives "a.b", "*pain" with no dot
            // gives "pain", and a lone "*" gives an empty name.
            int firstDot = soundName.LastIndexOf('.');
            if (firstDot <= 0)
            {
                return soundName.Substring(1);
            }
            return soundName.Substring(1, firstDot - 1);
        }
    }
}
