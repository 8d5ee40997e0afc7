using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Finds the game's textures by key ("gfx/hud/health", without extension) as TGA files under
    /// Art/, and keeps each result. Aliases come from the texture script files in Art/scripts/
    /// (JSON objects: alias -> TextureAlias).
    /// </summary>
    public class TextureManager
    {
        private const string k_ArtFolder = "Art";
        private const string k_ScriptFolder = "scripts";
        private const string k_ScriptPattern = "*.json";
        private const string k_TgaExtension = ".tga";

        /// <summary>
        /// Keys compare ignoring case. A missing texture is kept as null, so the disk is asked
        /// once per key until ClearCache.
        /// </summary>
        private readonly Dictionary<string, TextureData> m_Textures = new Dictionary<string, TextureData>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, TextureAlias> m_Aliases;

        public TextureData GetTextureData(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            // "a\b.tga" and "a/b" name the same texture.
            string normalizedKey = Path.ChangeExtension(key.Replace('\\', '/'), null);
            if (m_Textures.TryGetValue(normalizedKey, out TextureData cached))
            {
                return cached;
            }

            TextureData data = Load(normalizedKey);
            m_Textures[normalizedKey] = data;
            return data;
        }

        /// <summary>The texture an alias of the texture scripts names; null for an unknown alias.</summary>
        public TextureData GetTextureDataByAlias(string alias)
        {
            if (string.IsNullOrEmpty(alias))
            {
                return null;
            }

            if (m_Aliases == null)
            {
                m_Aliases = LoadAliases();
            }

            return m_Aliases.TryGetValue(alias, out TextureAlias entry) ? GetTextureData(entry.Texture) : null;
        }

        public void ClearCache()
        {
            m_Textures.Clear();
            m_Aliases = null;
        }

        private static TextureData Load(string key)
        {
            string path = Path.Combine(Application.dataPath, k_ArtFolder, key + k_TgaExtension);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                Texture2D texture = TgaDecoder.Decode(File.ReadAllBytes(path));
                texture.name = key;
                return TextureDataFactory.Create(key, Path.GetFileName(key), texture, null, TextureSource.System);
            }
            catch (FormatException exception)
            {
                Debug.LogError($"[TextureManager] '{path}' nicht lesbar: {exception.Message}");
                return null;
            }
        }

        private static Dictionary<string, TextureAlias> LoadAliases()
        {
            var aliases = new Dictionary<string, TextureAlias>(StringComparer.OrdinalIgnoreCase);
            string directory = Path.Combine(Application.dataPath, k_ArtFolder, k_ScriptFolder);
            if (!Directory.Exists(directory))
            {
                return aliases;
            }

            foreach (string file in Directory.GetFiles(directory, k_ScriptPattern))
            {
                var entries = JsonConvert.DeserializeObject<Dictionary<string, TextureAlias>>(File.ReadAllText(file));
                if (entries == null)
                {
                    continue;
                }

                // A later file overrides an alias of an earlier one.
                foreach (KeyValuePair<string, TextureAlias> entry in entries)
                {
                    aliases[entry.Key] = entry.Value;
                }
            }

            return aliases;
        }
    }
}
