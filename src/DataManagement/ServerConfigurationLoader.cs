using System.IO;
using UnityEngine;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>
    /// Liest die Serverkonfiguration aus Data/ServerConfiguration.json: ein flaches JSON-Objekt mit
    /// den Feldnamen von ServerConfiguration als Schluessel.
    /// </summary>
    public class ServerConfigurationLoader
    {
        private const string k_ConfigurationPath = "Data/ServerConfiguration.json";

        public ServerConfiguration Configuration { get; }

        public ServerConfigurationLoader() : this(Path.Combine(Application.streamingAssetsPath, k_ConfigurationPath))
        {
        }

        /// <summary>
        /// Keys missing from the file keep ServerConfiguration's defaults. A missing file only
        /// warns and leaves every default in place.
        /// </summary>
        public ServerConfigurationLoader(string filePath)
        {
            if (!File.Exists(filePath))
            {
                Debug.LogWarning($"[ServerConfigurationLoader] {filePath} fehlt - Standardwerte.");
                Configuration = new ServerConfiguration();
                return;
            }

            Configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<ServerConfiguration>(File.ReadAllText(filePath));
        }
    }
}
