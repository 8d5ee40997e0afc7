using System.Collections.Generic;
using System.Linq;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.Environment;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Builds a map's world from its definition: a "Map_&lt;id&gt;" object, the map's prefab
    /// (Resources "maps/&lt;id&gt;") when there is one, whose brush entities' boxes are colliders on the
    /// BrushCollision layer, registered with the world's entity bodies, whose imported surfaces get
    /// their surface types, water volumes and shader materials, with the map's sky, reflection probe
    /// and spawn points. Load goes one phase per step, so a caller can spread
    /// the work over frames and report each finished phase.
    /// </summary>
    public sealed class MapLoader
    {
        const string k_MapInstancePrefix = "Map_";
        const string k_BrushVolumePrefix = "COL_";
        const string k_BrushCollisionLayerName = "BrushCollision";
        const string k_MapPrefabFolder = "maps/";

        readonly MapSkyboxApplier m_Skybox = new MapSkyboxApplier();
        readonly MapSurfaceSpriteApplier m_Sprites = new MapSurfaceSpriteApplier();
        readonly MapShaderMaterialBuilder m_Materials = new MapShaderMaterialBuilder();
        readonly MapReflectionProbeApplier m_Probe = new MapReflectionProbeApplier();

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
            GameObject prefab = Resources.Load<GameObject>(k_MapPrefabFolder + map.id);
            yield return MapLoadPhase.PrefabLoaded;

            // A map without a prefab is its brushes alone.
            Instance = prefab != null ? Object.Instantiate(prefab) : new GameObject();
            Instance.name = k_MapInstancePrefix + map.id;
            WorldEntityBodies bodies = Instance.AddComponent<WorldEntityBodies>();
            yield return MapLoadPhase.Instantiated;

            AddBrushColliders(map, bodies);
            MarkSurfaces(Instance);
            yield return MapLoadPhase.CollidersApplied;

            // Only surfaces with their import data get materials and sprites.
            if (Instance.GetComponentInChildren<Ghoul2Meta>(true) != null)
            {
                ApplyMaterials(Instance);
                m_Sprites.ApplySprites(Instance);
            }
            yield return MapLoadPhase.TexturesApplied;

            // The applier skips a map whose shader data names no sky.
            m_Skybox.ApplySkybox(Instance);
            yield return MapLoadPhase.SkyboxApplied;
            // The sun light comes with the sky; the reflection probe takes in the lit map.
            m_Probe.ApplyProbe(Instance);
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
            m_Probe.ClearProbe();
            m_Materials.ClearCache();
            if (Instance != null)
                Object.Destroy(Instance);
            Instance = null;
            Current = null;
        }

        /// <summary>
        /// Each imported surface's collider gets the surface type and the flags of the surface's
        /// types; a surface with liquid contents gets the water volume below it.
        /// </summary>
        static void MarkSurfaces(GameObject instance)
        {
            foreach (Ghoul2Meta meta in instance.GetComponentsInChildren<Ghoul2Meta>(true))
            {
                SurfaceTypeMarker marker = meta.gameObject.AddComponent<SurfaceTypeMarker>();
                int flags = 0;
                for (int slot = 0; slot < MapSurfaceClassifier.k_MaxTextureSlots; slot++)
                    flags |= JK2SurfaceFlags.FromSurfaceParms(meta.GetString(MapSurfaceClassifier.k_SurfaceTypesJsonPrefix + slot, null));
                marker.SetSurfaceType(MapSurfaceClassifier.GetSurfaceMaterialValue(meta, 0) ?? marker.SurfaceType);
                marker.SetSurfaceFlags(flags);

                int liquid = meta.TryGetComponent(out Renderer renderer) ? MapLiquidContents.ReadSurfaceContents(renderer) : 0;
                if (liquid != 0)
                    meta.gameObject.AddComponent<WaterVolume>().SetContents(liquid);
                Debug.Log($"[MapLoader] Surface '{meta.name}': type {marker.SurfaceType}, flags 0x{flags:X}, liquid contents {liquid}");
            }
        }

        /// <summary>
        /// Each imported surface gets the materials of its map shader: a lit surface its base
        /// texture's material with the shader's layers over it, any other one a material per stage,
        /// water and glass on their own shader; a surface whose shader draws nothing is hidden.
        /// </summary>
        void ApplyMaterials(GameObject instance)
        {
            MapShaderDataLoader shaderData = MapShaderDataLoader.GetOrCreate();
            TextureManager textures = ServiceLocator.Get<TextureManager>();
            string mapName = MapSurfaceClassifier.GetMapName(instance);
            foreach (Ghoul2Meta meta in instance.GetComponentsInChildren<Ghoul2Meta>(true))
            {
                if (!meta.TryGetComponent(out Renderer renderer))
                    continue;
                string shaderName = MapSurfaceClassifier.ResolveShaderName(shaderData, mapName, meta, meta.name);
                shaderData.TryGetShader(shaderName, out MapShaderDefinition definition);
                MapSurfaceShaderKind kind = MapShaderMaterialRules.ResolveKind(definition);
                string special = MapSurfaceClassifier.SpecialShaderFor(kind)
                    ?? MapSurfaceClassifier.MapMaterialToShader(MapSurfaceClassifier.GetSurfaceMaterialValue(meta, 0));
                // A surface without a shader definition keeps the material it came with.
                if (kind == MapSurfaceShaderKind.Hidden)
                    renderer.enabled = false;
                else if (kind != MapSurfaceShaderKind.Lit)
                    m_Materials.ApplyUnlit(renderer, shaderName, definition, textures);
                else if (definition != null && PrefabTextureApplier.FindMaterial(definition.FindBaseStage()?.Texture) is Material lit)
                {
                    SurfacePresetTable.Resolve(MapSurfaceClassifier.GetSurfaceMaterialValue(meta, 0), lit.name).ApplyTo(lit);
                    renderer.sharedMaterial = lit;
                    m_Materials.ApplyLayersOverLit(renderer, lit, shaderName, definition, textures);
                }
                if (special != null && renderer.sharedMaterial != null)
                    renderer.sharedMaterial.shader = Shader.Find(special);
                Debug.Log($"[MapLoader] Surface '{meta.name}': shader {shaderName} ({kind}), materials "
                    + string.Join(", ", renderer.sharedMaterials.Select(m => $"{m.name} [{m.shader.name}]")));
            }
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
