/*
 * One texture script entry read with Newtonsoft.Json: a texture name, a specular texture name and
 * a two-sided flag.
 */
using Newtonsoft.Json;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Eintrag einer Texture-Script-Datei.
    /// </summary>
    public class TextureAlias
    {
        [JsonProperty("texture")] public string Texture;
        [JsonProperty("twoSided")] public bool TwoSided;
        [JsonProperty("specTexture")] public string SpecTexture;
    }
}
