/*
 * Holds the parsed form of a .skin file: immutable surface entries and a skin definition. The
 * definition derives its display name and icon texture key from the model name and variant.
 */
using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Eine Renderer-Surface aus einer .skin-Datei: Surface-Name, Textur-Key und
    /// ob die Surface abgeschaltet ist.
    /// </summary>
    public readonly struct SkinSurface
    {
        /// <summary>
        /// Set only by the constructor, since all three fields are readonly.
        /// </summary>
        public readonly string surfaceName;
        public readonly string textureKey;
        public readonly bool isOff;

        public SkinSurface(string surfaceName, string textureKey, bool isOff)
        {
            this.surfaceName = surfaceName;
            this.textureKey = textureKey;
            this.isOff = isOff;
        }
    }

    /// <summary>
    /// Geparste .skin-Definition eines Player-Modells: Surface-Zuordnung und Textur-Keys.
    /// </summary>
    public sealed class SkinDefinition
    {
        public string SkinName { get; }
        public string ModelName { get; }
        public string Variant { get; }
        public string IconTextureKey { get; }
        public IReadOnlyList<SkinSurface> Surfaces { get; }

        public SkinDefinition(string modelName, string variant, IReadOnlyList<SkinSurface> surfaces)
        {
            ModelName = modelName;
            Variant = variant;
            // For model "hero" and variant "blue", SkinName becomes "hero/blue".
            SkinName = $"{modelName}/{variant}";
            // For the same input, IconTextureKey becomes "models/players/hero/icon_blue".
            IconTextureKey = $"models/players/{modelName}/icon_{variant}";
            // The list reference is stored as passed, so later changes the caller makes to that
            // list show through Surfaces.
            Surfaces = surfaces;
        }
    }
}
