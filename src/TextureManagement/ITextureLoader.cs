/*
 * Loaders report whether they handle a key and load its TextureData.
 */
namespace Synotia.JediArena.Runtime.TextureManagement
{
    public interface ITextureLoader
    {
        bool CanLoad(string key);
        TextureData Load(string key);
    }
}
