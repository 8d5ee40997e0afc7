/*
 * Loads TextureConfiguration.json from StreamingAssets and copies its console and chat
 * texture-name groups into this instance. Initialize must run before those fields are read.
 */
using System;
using System.IO;
using UnityEngine;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Texture configuration system - loaded from a JSON file in StreamingAssets.
    /// </summary>
    [Serializable]
    public class TextureConfiguration
    {
        private const string k_FileName = "TextureConfiguration.json";

        public ConsoleTextures console;
        public ChatTextures chat;

        /// <summary>
        /// Initializes the configuration by loading it from the JSON file.
        /// </summary>
        public void Initialize()
        {
            var configPath = Path.Combine(Application.streamingAssetsPath, k_FileName);

            // A missing file is a hard failure rather than a silent fallback to empty settings.
            if (!File.Exists(configPath))
                throw new FileNotFoundException($"[TextureConfiguration] {k_FileName} fehlt.", configPath);

            // JsonUtility builds a separate instance, so its two groups are copied over to
            // populate this object.
            var loaded = JsonUtility.FromJson<TextureConfiguration>(File.ReadAllText(configPath));
            console = loaded.console;
            chat = loaded.chat;
        }

        /// <summary>
        /// JsonUtility only fills nested class fields whose types are marked Serializable.
        /// </summary>
        [Serializable]
        public class ConsoleTextures
        {
            public string background;
            public string glowline;
            public string glowlineWide;
        }

        [Serializable]
        public class ChatTextures
        {
            public string bigcharsAtlas;
        }
    }
}
