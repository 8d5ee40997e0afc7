/*
 * Two prefab sources; System is 0 and so is the default value.
 */
namespace Synotia.JediArena.Runtime.PrefabManagement
{
    public enum PrefabSource
    {
        System,
        Manual,
    }
}
