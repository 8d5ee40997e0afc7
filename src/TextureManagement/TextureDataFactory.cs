using UnityEngine;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Factory for creating TextureData instances from the underlying data.
    /// </summary>
    public static class TextureDataFactory
    {
        /// <summary>
        /// Creates a TextureData instance with the specified parameters.
        /// </summary>
        /// <param name="id">Unique identifier for the texture.</param>
        /// <param name="name">Display name for the texture.</param>
        /// <param name="texture">The actual texture asset.</param>
        /// <param name="material">The material using this texture.</param>
        /// <param name="source">Source of the texture data.</param>
        /// <returns>A new TextureData instance.</returns>
        public static TextureData Create(string id, string name, Texture2D texture, Material material, TextureSource source)
        {
            // Nothing is validated or loaded here. The arguments go unchanged to the TextureData
            // constructor, so any null checks are its job.
            return new TextureData(id, name, texture, material, source);
        }
    }
}
