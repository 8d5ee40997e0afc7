/*
 * Loads the item definitions from one JSON file, either from the default StreamingAssets path or
 * from a path the caller gives. The parameterless constructor forwards the combined default path
 * to the path constructor, which throws if the file is missing.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>
    /// Lädt die vom Python-Generator extrahierten Item-Definitionen zur Laufzeit aus JK2_Items.json.
    /// </summary>
    public class ItemDataLoader
    {
        private const string k_ItemsPath = "Data/JK2_Items.json";

        public ItemDefinitionFile Items { get; }

        public ItemDataLoader() : this(System.IO.Path.Combine(Application.streamingAssetsPath, k_ItemsPath))
        {
        }

        /// <summary>
        /// The path is used as given for both the existence check and the read.
        /// </summary>
        public ItemDataLoader(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
            {
                throw new System.IO.FileNotFoundException("[ItemDataLoader] Data/JK2_Items.json fehlt - mit Tools/generate_jk2_items.py erzeugen.", filePath);
            }

            Items = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemDefinitionFile>(System.IO.File.ReadAllText(filePath));
        }
    }
}
