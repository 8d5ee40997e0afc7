/*
 * Map loading phases from Started through prefab, instantiation, colliders, textures, skybox,
 * lights and spawn points to Complete, with Failed last.
 */
namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    public enum MapLoadPhase
    {
        Started,
        PrefabLoaded,
        Instantiated,
        CollidersApplied,
        TexturesApplied,
        SkyboxApplied,
        LightsApplied,
        SpawnPointsReady,
        Complete,
        Failed,
    }
}
