using System;
using UnityEngine;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// A loaded texture by key, with the material using it when there is one.
    /// </summary>
    public class TextureData
    {
        public string Id { get; }
        public string Name { get; }
        public Texture2D Texture { get; }
        public Material Material { get; }
        public TextureSource Source { get; }
        public DateTime LoadedAt { get; }

        /// <summary>
        /// Id must be non-empty, as for SoundData; a null name becomes the id.
        /// </summary>
        public TextureData(string id, string name, Texture2D texture, Material material, TextureSource source)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Id cannot be empty", nameof(id));
            }
            Id = id;
            Name = name ?? id;
            Texture = texture;
            Material = material;
            Source = source;
            LoadedAt = DateTime.UtcNow;
        }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Id);
        }

        public bool HasTexture()
        {
            return Texture != null;
        }

        public bool HasMaterial()
        {
            return Material != null;
        }
    }
}
