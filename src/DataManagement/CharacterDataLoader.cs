/*
 * Reads the generated animation and saber-move data from JSON files under StreamingAssets and
 * exposes them as parsed objects. The constructor calls the generic Load helper once per file,
 * animations first and saber moves second. Load builds the absolute path, throws if the file is
 * missing, and otherwise deserializes the whole text with Newtonsoft.Json. Any exception leaves
 * the constructor, so no loader object with only half its data is returned.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Synotia.JediArena.Runtime.CharacterManagement;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>
    /// Laedt die vom Python-Generator abgeleiteten Character-Daten aus StreamingAssets.
    /// </summary>
    public class CharacterDataLoader
    {
        private const string k_AnimationsPath = "Data/JK2_Animations.json";
        private const string k_SaberMovesPath = "Data/JK2_SaberMoves.json";

        /// <summary>
        /// Geparste Animation-Definitionen.
        /// </summary>
        public IReadOnlyList<AnimationDefinition> Animations { get; }

        /// <summary>
        /// Geparste Lichtschwert-Move-Tabelle.
        /// </summary>
        public SaberMoveDefinitionFile SaberMoves { get; }

        public CharacterDataLoader()
        {
            // Only the animations array of the file's root object is kept; the root object itself
            // is discarded.
            Animations = Load<AnimationDefinitionFile>(k_AnimationsPath).animations;
            SaberMoves = Load<SaberMoveDefinitionFile>(k_SaberMovesPath);

            // The log reads both counts, so it runs only after both files were read and parsed.
            Debug.Log($"[CharacterDataLoader] {Animations.Count} Animationen, {SaberMoves.moves.Length} Saber-Moves geladen.");
        }

        private static T Load<T>(string relativePath)
        {
            string absolutePath = Path.Combine(Application.streamingAssetsPath, relativePath);

            if (!File.Exists(absolutePath))
            {
                // The exception message names the relative path, and the absolute path is passed
                // as the exception's file name.
                throw new FileNotFoundException($"[CharacterDataLoader] {relativePath} fehlt - mit Tools/generate_jk2_data.py erzeugen.", absolutePath);
            }

            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(absolutePath));
        }
    }
}
