/*
 * Loaders report whether they handle a key and load its SoundData.
 */
namespace Synotia.JediArena.Runtime.SoundManagement
{
    public interface ISoundLoader
    {
        bool CanLoad(string key);
        SoundData Load(string key);
    }
}
