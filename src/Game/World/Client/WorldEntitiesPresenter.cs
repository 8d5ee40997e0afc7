/*
 * Keeps a client-side record for each world entity number and turns server WorldEntityState
 * updates into visuals: a bound map-model body with solidity and visibility, a bobbing and
 * spinning item model, and a looping positional sound. Records are created lazily from the loaded
 * map's entity list, so OnMapLoaded must run first; ApplyState, Remove, GlassShatter and
 * SetLoopSound do nothing until then. ApplyState poses an entity at once. Update re-poses only the
 * animated entities each frame and forwards time to the holdable and gametype views, which also
 * receive every state and removal.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.SoundManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Client
{
    /// <summary>
    /// Zentrale Client-Ansicht aller entity-gebundenen Gameplay-Komponenten.
    /// </summary>
    internal sealed class WorldEntitiesPresenter : System.IDisposable
    {
        private const string k_RootName = "WorldEntities";
        private const string k_ItemRespawnSound = "sound/items/respawn1";
        /// <summary>
        /// The bob height is a cosine between 0 and 2 * k_ItemBobUnits map units. Its rate grows
        /// slightly with entity number, so neighbouring items drift out of phase.
        /// </summary>
        private const float k_ItemBobUnits = 4f;
        private const float k_ItemBobBaseScale = 0.005f;
        private const float k_ItemBobEntityScale = 1e-5f;
        private const int k_ItemBobPhaseMs = 1000;
        /// <summary>
        /// Masking with 2047 takes serverTime modulo 2048, so items turn once every 2048 ms; at
        /// 1024 ms the yaw magnitude is 1024 * 360 / 2048 = 180 degrees.
        /// </summary>
        private const int k_AutoAnglesMask = 2047;
        private const float k_AutoAnglesSteps = 2048f;
        private const float k_FullCircle = 360f;
        private const float k_WeaponItemScale = 1.5f;

        private readonly ItemTable m_Items;
        private readonly Transform m_Root;

        private MapDefinition m_Map;
        private WorldEntityBodies m_Bodies;
        /// <summary>
        /// Remove only flags entries and never deletes them, so a removed entity keeps its record
        /// until Clear.
        /// </summary>
        private readonly Dictionary<int, ClientWorldEntity> m_Entities = new();
        /// <summary>
        /// Only entities in this list are re-posed in Update; SetAnimated adds or removes each one
        /// at most once.
        /// </summary>
        private readonly List<ClientWorldEntity> m_Animated = new();
        /// <summary>
        /// Holds model keys whose prefab failed to load. It is checked before loading, so each
        /// missing model is requested and warned about only once for the presenter's lifetime.
        /// </summary>
        private readonly HashSet<string> m_MissingModels = new();

        public bool IsReady =>
            m_Map != null && m_Bodies != null;

        public HoldableEntitiesView Holdables { get; }
        public GametypeEntitiesView Gametypes { get; }

        public WorldEntitiesPresenter(ItemTable items)
        {
            m_Items = items;
            // Item views and loop-sound objects are parented here, and Dispose destroys the root
            // together with them.
            m_Root = new GameObject(k_RootName).transform;
            Holdables = new HoldableEntitiesView(this, m_Root);
            Gametypes = new GametypeEntitiesView(m_Root);
        }

        public bool TryGetState(int entityNumber, out WorldEntityState state)
        {
            // Also returns false for records created only by Remove, GlassShatter or SetLoopSound,
            // which never set hasState.
            bool found = m_Entities.TryGetValue(entityNumber, out ClientWorldEntity entity) && entity.hasState;
            state = found ? entity.state : default;
            return found;
        }

        public void Dispose()
        {
            Clear();
            if (m_Root != null)
                Object.Destroy(m_Root.gameObject);
        }

        public void OnMapLoaded(MapDefinition map)
        {
            // Clearing first destroys the views of the previous map and drops records whose map
            // data points into the old entity list.
            Clear();
            m_Map = map;
            // Taken from WorldEntityBodies.Current at load time; if that is null, IsReady stays
            // false and state updates are dropped.
            m_Bodies = WorldEntityBodies.Current;
        }

        public void Clear()
        {
            foreach (ClientWorldEntity entity in m_Entities.Values)
                DestroyViews(entity);
            m_Entities.Clear();
            m_Animated.Clear();
            Holdables.Clear();
            Gametypes.Clear();
            m_Map = null;
            m_Bodies = null;
        }

        public void ApplyState(in WorldEntityState state)
        {
            if (!IsReady)
                return;
            ClientWorldEntity entity = GetOrCreate(state.entityNumber);
            entity.state = state;
            entity.hasState = true;
            Holdables.OnEntityState(in state);
            Gametypes.OnEntityState(in state, entity.data);

            // A changed model index discards the item view and also the loop sound. It resets the
            // one-try flag so EnsureItemView builds the new item.
            if (state.Has(WorldEntityStateFlags.HasModelIndex) && entity.item != state.modelindex)
            {
                DestroyViews(entity);
                entity.item = state.modelindex;
                entity.hasTriedItemView = false;
            }

            // Only entities with a map model get a body. The Solid flag decides whether a collider
            // is requested only on the first bind; later states just toggle solidity.
            if (EnsureBody(entity, state.Has(WorldEntityStateFlags.Solid)))
            {
                m_Bodies.SetSolid(entity.number, state.Has(WorldEntityStateFlags.Solid));
                m_Bodies.SetVisible(entity.number, !state.Has(WorldEntityStateFlags.NoDraw));
            }

            // Item 0 means no item. The value comes from the map classname in GetOrCreate or from
            // a model index in the state.
            if (entity.item != 0)
            {
                EnsureItemView(entity);
                bool itemVisible = !state.Has(WorldEntityStateFlags.NoDraw) &&
                                   !state.Has(WorldEntityStateFlags.ItemPlaceholder);
                if (entity.itemView != null)
                    entity.itemView.SetActive(itemVisible);
            }

            // An entity needs per-frame posing if either trajectory moves or it shows an item,
            // because items bob and spin even when stationary.
            bool isAnimated = state.pos.trType != TrajectoryType.TR_STATIONARY ||
                              state.apos.trType != TrajectoryType.TR_STATIONARY ||
                              entity.itemView != null;
            SetAnimated(entity, isAnimated);
            ApplyPose(entity, NetworkedGameStateTime());
        }

        public void Remove(int entityNumber)
        {
            if (!IsReady)
                return;
            // May create a record for an unknown entity so the removal is remembered. A body is
            // bound without a collider just so it can be hidden.
            ClientWorldEntity entity = GetOrCreate(entityNumber);
            if (EnsureBody(entity, false))
            {
                m_Bodies.SetSolid(entityNumber, false);
                m_Bodies.SetVisible(entityNumber, false);
            }
            DestroyViews(entity);
            SetAnimated(entity, false);
            entity.isRemoved = true;
            Holdables.Remove(entityNumber);
            Gametypes.Remove(entityNumber);
            // Entities outside the map list lose their item so a later state starts clean. Map
            // entities keep their classname item so a new state can rebuild the view.
            if (entity.data == null)
            {
                entity.item = 0;
                entity.hasTriedItemView = false;
            }
        }

        /// <summary>
        /// serverTime uses the same millisecond scale as NetworkedGameStateTime; it drives
        /// trajectory evaluation and item bobbing.
        /// </summary>
        public void Update(int serverTime)
        {
            for (int i = 0; i < m_Animated.Count; i++)
                ApplyPose(m_Animated[i], serverTime);
            Holdables.Update(serverTime);
            Gametypes.Update(serverTime);
        }

        public void GlassShatter(int entityNumber, Vector3 point, Vector3 direction, float radiusUnits, int maxShards)
        {
            if (!IsReady)
                return;
            ClientWorldEntity entity = GetOrCreate(entityNumber);
            EffectFactory effects = ServiceLocator.Get<EffectFactory>();
            // Shards need bounds, so entities without a map model produce no effect.
            if (effects == null || !EnsureBody(entity, false))
            {
                return;
            }
            if (m_Bodies.TryGetBounds(entityNumber, out Bounds bounds))
            {
                effects.SpawnGlassShatter(point, direction, WorldMath.Units(radiusUnits), maxShards, bounds);
            }
        }

        public void Debris(Vector3 origin, Vector3 absMins, Vector3 absMaxs, int debrisKind, string debrisModel, string bounceSound)
        {
            EffectFactory effects = ServiceLocator.Get<EffectFactory>();
            if (effects == null)
                return;
            var bounds = new Bounds();
            bounds.SetMinMax(absMins, absMaxs);
            string sound = string.IsNullOrEmpty(bounceSound) ? null : bounceSound;
            // A model-kind debris needs a model name. Negative kinds are cast to FxDebrisKind
            // values, and any other combination spawns nothing.
            if (debrisKind == Server.WorldDebris.k_Model && !string.IsNullOrEmpty(debrisModel))
            {
                effects.SpawnChunks(origin, bounds, debrisModel, sound);
                return;
            }
            if (debrisKind < 0)
            {
                effects.SpawnChunks(origin, bounds, (FxDebrisKind)debrisKind, sound);
            }
        }

        public void ItemPickup(int itemEntityNumber, int clientNumber, int itemIndex)
        {
            if (m_Items == null || itemIndex <= 0)
                return;
            string sound = m_Items[itemIndex].pickup_sound;
            if (string.IsNullOrEmpty(sound))
                return;

            // Defaults to the item's position, then prefers the picking player's position when a
            // spawned character has that entity number.
            Vector3 point = EntityPosition(itemEntityNumber);
            foreach (NetworkedPlayerCharacter player in NetworkedPlayerCharacter.Spawned)
            {
                if (player.EntityNumber == clientNumber)
                {
                    point = player.transform.position;
                    break;
                }
            }
            ServiceLocator.Get<SoundPlayer>()?.PlayAtPosition(sound, point);
        }

        public void ItemRespawn(int itemEntityNumber)
        {
            ServiceLocator.Get<SoundPlayer>()?.PlayAtPosition(k_ItemRespawnSound, EntityPosition(itemEntityNumber));
        }

        public void SetLoopSound(int entityNumber, string soundPath)
        {
            if (!IsReady)
                return;
            ClientWorldEntity entity = GetOrCreate(entityNumber);
            SoundPlayer sounds = ServiceLocator.Get<SoundPlayer>();
            // An empty path or a missing SoundPlayer stops the current loop. An unknown clip
            // returns without touching a loop that is already playing.
            if (string.IsNullOrEmpty(soundPath) || sounds == null)
            {
                if (entity.loopSource != null)
                    entity.loopSource.Stop();
                return;
            }
            AudioClip clip = sounds.FindClip(soundPath);
            if (clip == null)
                return;
            // The source lives on its own Loop_n object under the root. That parent is what
            // ApplyPose moves and what DestroyViews destroys.
            if (entity.loopSource == null)
            {
                Transform parent = new GameObject($"Loop_{entityNumber}").transform;
                parent.SetParent(m_Root, false);
                entity.loopSource = sounds.CreateLoopSource(parent, parent.name);
            }
            entity.loopSource.transform.parent.position = EntityPosition(entityNumber);
            entity.loopSource.clip = clip;
            entity.loopSource.loop = true;
            entity.loopSource.Play();
        }

        private static int NetworkedGameStateTime()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // ServerTime is in seconds, so 12.3456 s becomes 12345 ms; 0 is used when no
            // NetworkManager exists.
            return manager == null ? 0 : (int)(manager.ServerTime.Time * 1000d);
        }

        private ClientWorldEntity GetOrCreate(int entityNumber)
        {
            if (m_Entities.TryGetValue(entityNumber, out ClientWorldEntity found))
                return found;

            var entity = new ClientWorldEntity { number = entityNumber };
            // Entity numbers index the map list offset by 64: number 70 reads entities[6]. Numbers
            // below 64 or past the end of the list get no map data, no body and no default item.
            int level = entityNumber - 64;
            MapEntityData[] entities = m_Map.entities;
            if (entities != null && level >= 0 && level < entities.Length)
            {
                entity.data = entities[level];
                // bodyOrigin is subtracted in ApplyPose, so a body's pose is its offset from where
                // the map placed it.
                entity.bodyOrigin = entity.data.origin != null ? entity.data.origin.ToVector3() : Vector3.zero;
                entity.item = m_Items != null ? m_Items.FindItem(entity.data.classname) : 0;
            }
            m_Entities.Add(entityNumber, entity);
            return entity;
        }

        /// <summary>
        /// Returns true whenever the entity has a map model and binds it to the body registry only
        /// the first time, so needsCollider matters only on that first call.
        /// </summary>
        private bool EnsureBody(ClientWorldEntity entity, bool needsCollider)
        {
            MapEntityData data = entity.data;
            if (data == null || !data.HasModel)
                return false;
            if (!entity.hasBody)
            {
                Vector3 localMins = data.mins != null ? data.mins.ToVector3() : Vector3.zero;
                Vector3 localMaxs = data.maxs != null ? data.maxs.ToVector3() : Vector3.zero;
                m_Bodies.Bind(entity.number, data.model, data.firstLine, entity.bodyOrigin,
                    localMins, localMaxs, needsCollider);
                entity.hasBody = true;
            }
            return true;
        }

        private void EnsureItemView(ClientWorldEntity entity)
        {
            // Builds at most once per item. A failed load leaves hasTriedItemView set until the
            // model index changes or Remove resets it.
            if (entity.itemView != null || entity.hasTriedItemView)
                return;
            entity.hasTriedItemView = true;

            ItemData item = m_Items[entity.item];
            // The world model can depend on the active gametype; null means the item has no model
            // in this mode.
            string relative = GametypeItemVisuals.GetWorldModel(in item, GametypeEntitiesView.ActiveGametype());
            if (relative == null)
                return;

            string key = ModelKey(relative);
            GameObject prefab = m_MissingModels.Contains(key)
                ? null
                : ServiceLocator.Get<PrefabManager>()?.LoadPrefab<GameObject>(key);
            if (prefab == null)
            {
                if (m_MissingModels.Add(key))
                {
                    Debug.LogWarning($"[WorldEntitiesPresenter] Item-Modell '{key}' fehlt - {item.classname} wird nicht gezeichnet.");
                }
                return;
            }

            entity.itemView = Object.Instantiate(prefab, m_Root);
            PrefabTextureApplier.ApplyTextures(entity.itemView, key);
            entity.itemView.name = $"{item.classname}_{entity.number}";
            // Weapons get an extra 1.5 times scale, and then the per-item scale is multiplied in.
            if (item.giType == ItemType.IT_WEAPON)
                entity.itemView.transform.localScale *= k_WeaponItemScale;
            entity.itemView.transform.localScale *= GametypeItemVisuals.GetModelScale(in item);
        }

        /// <summary>
        /// Normalizes a model path to a prefab key, so '\Models\Items\Ammo.md3' becomes
        /// 'models/items/ammo'. A name whose only dot is its first character keeps that dot.
        /// </summary>
        private static string ModelKey(string modelPath)
        {
            string normalized = modelPath.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
            int dot = normalized.LastIndexOf('.');
            return dot > 0 ? normalized.Substring(0, dot) : normalized;
        }

        private void SetAnimated(ClientWorldEntity entity, bool isAnimated)
        {
            if (entity.isAnimated == isAnimated)
                return;
            entity.isAnimated = isAnimated;
            if (isAnimated)
                m_Animated.Add(entity);
            else
                m_Animated.Remove(entity);
        }

        private void ApplyPose(ClientWorldEntity entity, int serverTime)
        {
            Vector3 origin = entity.state.pos.EvaluateTrajectory(serverTime);
            if (entity.hasBody)
            {
                Vector3 angles = entity.state.Has(WorldEntityStateFlags.HasApos)
                    ? entity.state.apos.EvaluateTrajectory(serverTime)
                    : Vector3.zero;
                m_Bodies.SetPose(entity.number, origin - entity.bodyOrigin, angles);
            }

            if (entity.loopSource != null)
            {
                // Bodies place the sound at their current bounds centre; other entities place it
                // at the trajectory origin.
                entity.loopSource.transform.parent.position =
                    entity.hasBody && m_Bodies.TryGetBounds(entity.number, out Bounds loopBounds)
                        ? loopBounds.center
                        : origin;
            }

            if (entity.itemView != null && entity.itemView.activeSelf)
            {
                // For entity 100, bobScale is 0.005 + 100 * 0.00001 = 0.006. The cosine then
                // completes a cycle roughly every 1047 ms, and the offset swings between 0 and 8
                // units above the origin.
                float bobScale = k_ItemBobBaseScale + entity.number * k_ItemBobEntityScale;
                float autoOffset = k_ItemBobUnits + Mathf.Cos((serverTime + k_ItemBobPhaseMs) * bobScale) * k_ItemBobUnits;
                float autoYaw = (serverTime & k_AutoAnglesMask) * k_FullCircle / k_AutoAnglesSteps;
                // Position and rotation are overwritten on every pose, so only the scale set in
                // EnsureItemView carries over from the prefab.
                entity.itemView.transform.SetPositionAndRotation(
                    origin + Vector3.up * WorldMath.Units(autoOffset),
                    Quaternion.Euler(0f, -autoYaw, 0f));
            }
        }

        private Vector3 EntityPosition(int entityNumber)
        {
            // Unknown entities yield zero. A bound body's bounds centre takes priority; otherwise
            // the trajectory base is used, which ignores any motion since the state was sent.
            if (!m_Entities.TryGetValue(entityNumber, out ClientWorldEntity entity))
                return Vector3.zero;
            if (entity.hasBody && m_Bodies != null && m_Bodies.TryGetBounds(entityNumber, out Bounds bounds))
                return bounds.center;
            return entity.state.pos.trBase;
        }

        private static void DestroyViews(ClientWorldEntity entity)
        {
            if (entity.itemView != null)
            {
                Object.Destroy(entity.itemView);
                entity.itemView = null;
            }
            if (entity.loopSource != null)
            {
                Object.Destroy(entity.loopSource.transform.parent.gameObject);
                entity.loopSource = null;
            }
        }

        /// <summary>
        /// Per-entity record. item is an item table index where 0 means none, and data is null for
        /// entities outside the map list.
        /// </summary>
        private sealed class ClientWorldEntity
        {
            public int number;
            public WorldEntityState state;
            public bool hasState;
            public MapEntityData data;
            public Vector3 bodyOrigin;
            public int item;
            public bool hasBody;
            public bool hasTriedItemView;
            public bool isAnimated;
            public bool isRemoved;
            public GameObject itemView;
            public AudioSource loopSource;
        }
    }
}
