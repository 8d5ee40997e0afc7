using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Builds a map's world from its definition: a "Map_&lt;id&gt;" object whose brush entities'
    /// boxes are colliders on the BrushCollision layer, registered with the world's entity bodies,
    /// with the map's sky and spawn points. Load goes one phase per step, so a caller can spread
    /// the work over frames and report each finished phase.
    /// </summary>
    public sealed class MapLoader
    {
        const string k_MapInstancePrefix = "Map_";
        const string k_BrushVolumePrefix = "COL_";
        const string k_BrushCollisionLayerName = "BrushCollision";

        readonly MapSkyboxApplier m_Skybox = new MapSkyboxApplier();
        readonly MapSurfaceSpriteApplier m_Sprites = new MapSurfaceSpriteApplier();

        /// <summary>The loaded map's definition; null while none is loaded.</summary>
        public MapDefinition Current { get; private set; }

        /// <summary>The root of the loaded map's world; null while none is loaded.</summary>
        public GameObject Instance { get; private set; }

        /// <summary>
        /// Drops the current world, then yields each phase once it is done. An unknown map yields
        /// Failed after Started and leaves no world.
        /// </summary>
        public IEnumerable<MapLoadPhase> Load(string mapId)
        {
            Unload();
            yield return MapLoadPhase.Started;

            MapDefinition map = ServiceLocator.Get<MapDataLoader>()?.GetByMapId(mapId);
            if (map == null)
            {
                Debug.LogError($"[MapLoader] Map '{mapId}' ist unbekannt.");
                yield return MapLoadPhase.Failed;
                yield break;
            }
            Current = map;
            yield return MapLoadPhase.PrefabLoaded;

            Instance = new GameObject(k_MapInstancePrefix + map.id);
            WorldEntityBodies bodies = Instance.AddComponent<WorldEntityBodies>();
            yield return MapLoadPhase.Instantiated;

            AddBrushColliders(map, bodies);
            yield return MapLoadPhase.CollidersApplied;

            // The maps carry no surface meshes; only surfaces with their import data get sprites.
            if (Instance.GetComponentInChildren<Ghoul2Meta>(true) != null)
                m_Sprites.ApplySprites(Instance);
            yield return MapLoadPhase.TexturesApplied;

            // The applier skips a map whose shader data names no sky.
            m_Skybox.ApplySkybox(Instance);
            yield return MapLoadPhase.SkyboxApplied;
            // The sun light comes with the sky.
            yield return MapLoadPhase.LightsApplied;

            Instance.AddComponent<ServerPlayerSpawnPoints>().SetSpawnPoints(
                map.spawnPoints, map.redTeamSpawnPoints, map.blueTeamSpawnPoints);
            yield return MapLoadPhase.SpawnPointsReady;
            yield return MapLoadPhase.Complete;
        }

        /// <summary>Destroys the loaded world; Destroy takes effect at the end of the frame.</summary>
        public void Unload()
        {
            m_Skybox.ClearSkybox();
            m_Sprites.Clear();
            if (Instance != null)
                Object.Destroy(Instance);
            Instance = null;
            Current = null;
        }

        /// <summary>
        /// One box collider per brush of each entity with a sub-model, as a "COL_&lt;model&gt;" child at
        /// the entity's origin. A brush whose planes are not the six axis planes takes the entity's
        /// bounds instead.
        /// </summary>
        static void AddBrushColliders(MapDefinition map, WorldEntityBodies bodies)
        {
            int layer = LayerMask.NameToLayer(k_BrushCollisionLayerName);
            if (map.entities == null)
                return;
            foreach (MapEntityData entity in map.entities)
            {
                if (entity == null || !entity.HasModel)
                    continue;
                Vector3 entityMins = entity.mins != null ? entity.mins.ToVector3() : Vector3.zero;
                Vector3 entityMaxs = entity.maxs != null ? entity.maxs.ToVector3() : Vector3.zero;
                int brushCount = entity.brushes != null ? entity.brushes.Length : 0;
                // An entity without brushes still gets its bounds as one box.
                for (int i = 0; i < Mathf.Max(brushCount, 1); i++)
                {
                    Vector3 mins = entityMins;
                    Vector3 maxs = entityMaxs;
                    if (i < brushCount)
                        TryGetBrushBox(entity.brushes[i], ref mins, ref maxs);

                    GameObject volume = new GameObject(k_BrushVolumePrefix + entity.model) { layer = layer };
                    volume.transform.SetParent(bodies.transform, false);
                    volume.transform.position = entity.origin != null ? entity.origin.ToVector3() : Vector3.zero;
                    BoxCollider collider = volume.AddComponent<BoxCollider>();
                    collider.center = (mins + maxs) * 0.5f;
                    collider.size = maxs - mins;
                    bodies.RegisterModelPart(entity.model, collider, null);
                }
            }
        }

        /// <summary>
        /// Reads an axis-aligned box from a brush's planes (normal and distance, model space): the
        /// +x plane at d is the box's max x, the -x plane at d its min x -d. False, leaving the box
        /// as given, unless all six axis planes are there.
        /// </summary>
        static bool TryGetBrushBox(MapBrushData brush, ref Vector3 mins, ref Vector3 maxs)
        {
            if (brush == null || brush.planes == null)
                return false;
            Vector3 low = Vector3.zero;
            Vector3 high = Vector3.zero;
            int found = 0;
            foreach (MapBrushPlaneData plane in brush.planes)
            {
                Vector3 normal = new Vector3(plane.x, plane.y, plane.z);
                for (int axis = 0; axis < 3; axis++)
                {
                    if (normal[axis] == 1f && Mathf.Approximately(normal.sqrMagnitude, 1f))
                    {
                        high[axis] = plane.d;
                        found |= 1 << axis;
                    }
                    else if (normal[axis] == -1f && Mathf.Approximately(normal.sqrMagnitude, 1f))
                    {
                        low[axis] = -plane.d;
                        found |= 8 << axis;
                    }
                }
            }
            if (found != 63)
                return false;
            mins = low;
            maxs = high;
            return true;
        }
    }
}
