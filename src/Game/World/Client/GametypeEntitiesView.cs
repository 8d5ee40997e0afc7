/*
 * Keeps one client-side model for each gametype entity the server announces, keyed by entity
 * number. OnEntityState builds a view the first time a number appears, choosing a holocron or the
 * jedimaster saber from the map entity's classname. It then stores the latest state and shows or
 * hides the model from the NoDraw flag. Update poses every active model from the stored trajectory
 * at the given server time. Remove and Clear destroy the instantiated models. Prefab keys that
 * failed to load are remembered, so later entities skip the lookup and the warning is logged only
 * once per key.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Client
{
    /// <summary>
    /// Client rendering for the server-authored gametype objects (holocrons and the
    /// jedimaster saber). Models only.
    /// </summary>
    internal sealed class GametypeEntitiesView
    {
        /// <summary>
        /// The server time is masked to 0..2047 ms and mapped onto a full turn, so undropped
        /// holocrons spin once every 2048 ms. For example, 1024 ms gives 180 degrees.
        /// </summary>
        private const int k_AutoAnglesMask = 2047;
        private const float k_AutoAnglesSteps = 2048f;
        private const float k_FullCircle = 360f;

        /// <summary>
        /// Per-entity record. The model may be null when its prefab is missing, so every user
        /// checks it before touching the GameObject.
        /// </summary>
        private sealed class EntityView
        {
            public bool isSaber; // jedimaster dropped blade
            public WorldEntityState state;
            public GameObject model;
        }

        private readonly Transform m_Root;
        /// <summary>
        /// Views by entity number, for lookups from state callbacks and Remove. m_Updating holds
        /// the same views as a list for indexed iteration, and the two must always be changed
        /// together.
        /// </summary>
        private readonly Dictionary<int, EntityView> m_Views = new();
        private readonly List<EntityView> m_Updating = new();
        /// <summary>
        /// Prefab keys whose load returned null. CreateModel consults this set before asking the
        /// PrefabManager again.
        /// </summary>
        private readonly HashSet<string> m_MissingModels = new();

        public GametypeEntitiesView(Transform root) => m_Root = root;

        /// <summary>
        /// The active gametype from the networked game state; defaults to GT_FFA while there
        /// is no game state yet.
        /// </summary>
        public static Jk2Gametype ActiveGametype()
        {
            NetworkedGameState gameState = NetworkedGameState.Singleton;
            return gameState != null ? gameState.ActiveJk2Gametype : Jk2Gametype.GT_FFA;
        }

        // -------------------------------------------------------------------------
        // Call backs
        // -------------------------------------------------------------------------
        public void OnEntityState(in WorldEntityState state, MapEntityData data)
        {
            // If CreateView returns null (no map data or an unknown classname), nothing is stored.
            // The next state for that number therefore tries again.
            if (!m_Views.TryGetValue(state.entityNumber, out EntityView view))
            {
                view = CreateView(state.entityNumber, data);
                if (view == null) return;
                m_Views.Add(state.entityNumber, view);
                // The view is kept even when its model is null, so later states for this number
                // never retry creation.
                m_Updating.Add(view);
            }

            // The state is replaced on every callback, even without a model, so ApplyPose always
            // reads the newest trajectory.
            view.state = state;
            // A hidden model is also skipped by Update, because Update tests activeSelf.
            if (view.model != null)
                view.model.SetActive(!state.Has(WorldEntityStateFlags.NoDraw));
        }

        public void Remove(int entityNumber)
        {
            // Removing an unknown number does nothing.
            if (m_Views.Remove(entityNumber, out EntityView view))
            {
                m_Updating.Remove(view);
                DestroyModel(view);
            }
        }

        public void Update(int serverTime)
        {
            for (int i = 0; i < m_Updating.Count; i++)
            {
                EntityView view = m_Updating[i];
                // Models that are missing or hidden by NoDraw are not posed.
                if (view.model != null && view.model.activeSelf)
                    ApplyPose(view, serverTime);
            }
        }

        /// <summary>Drop every gametype entity from the previous level.</summary>
        public void Clear()
        {
            // Models are destroyed through the list before both collections are emptied.
            for (int i = 0; i < m_Updating.Count; i++) DestroyModel(m_Updating[i]);
            m_Updating.Clear();
            m_Views.Clear();
        }

        private static void ApplyPose(EntityView view, int serverTime)
        {
            // The position comes from the same trajectory for both kinds of entity; only the
            // rotation differs.
            Vector3 position = view.state.pos.EvaluateTrajectory(serverTime);

            if (view.isSaber)
            {
                view.model.transform.SetPositionAndRotation(position, SaberRotation(in view.state.pos, serverTime));
                return;
            }

            // Example: serverTime 5000 gives 5000 & 2047 = 904, and 904 * 360 / 2048 ≈ 158.9
            // degrees. That angle is applied as a negative yaw.
            float yawDegrees = (serverTime & k_AutoAnglesMask) * k_FullCircle / k_AutoAnglesSteps;
            view.model.transform.SetPositionAndRotation(position, Quaternion.Euler(0.0f, -yawDegrees, 0.0f));
        }

        /// <summary>
        /// At 0.25 degrees per ms, a moving saber completes one spin every 1440 ms.
        /// </summary>
        private const float k_MissileSpinDegreesPerMs = 0.25f;
        private const float k_LyingPitchDegrees = 90.0f;

        /// <summary>Lying pitch while at rest, otherwise facing the velocity with a spin.</summary>
        private static Quaternion SaberRotation(in Trajectory pos, int serverTime)
        {
            // A stationary trajectory skips the delta evaluation and counts as zero velocity.
            Vector3 velocity = pos.trType != TrajectoryType.TR_STATIONARY
                ? pos.EvaluateTrajectoryDelta(serverTime)
                : Vector3.zero;

            // A saber with no velocity lies flat, pitched 90 degrees, with no spin.
            if (velocity.sqrMagnitude <= Mathf.Epsilon)
                return Quaternion.Euler(k_LyingPitchDegrees, 0.0f, 0.0f);

            // Example: serverTime 2000 gives 500 % 360 = 140 degrees of spin.
            float spinDegrees = (serverTime * k_MissileSpinDegreesPerMs) % k_FullCircle;
            // The saber first faces along its velocity, then gets the lying pitch and the spin on
            // its local roll axis.
            return Quaternion.LookRotation(velocity.normalized) * Quaternion.Euler(k_LyingPitchDegrees, 0.0f, spinDegrees);
        }

        // -------------------------------------------------------------------------
        // View construction
        // -------------------------------------------------------------------------
        private EntityView CreateView(int entityNumber, MapEntityData data)
        {
            if (data == null) return null;

            switch (data.classname)
            {
                case GametypeItemVisuals.k_HolocronClassname:
                    // The force power is read from the map entity's "count" key. GetHolocronModel
                    // clamps it into the model table, so out-of-range values still produce a
                    // model.
                    string model = GametypeItemVisuals.GetHolocronModel(GametypeItemVisuals.GetHolocronPower(data));
                    return new EntityView { isSaber = false, model = CreateModel(model, $"Holocron_{entityNumber}") };

                case GametypeItemVisuals.k_JediMasterStartClassname:
                    return new EntityView { isSaber = true, model = CreateModel(GametypeItemVisuals.k_JediMasterSaberModel, $"JediMasterSaber_{entityNumber}") };

                default:
                    // Any other classname gets no view, so OnEntityState ignores that entity.
                    return null;
            }
        }

        private GameObject CreateModel(string key, string name)
        {
            // A key already known to be missing skips the PrefabManager. A missing PrefabManager
            // also yields a null template.
            GameObject template = m_MissingModels.Contains(key)
                ? null
                : ServiceLocator.Get<PrefabManager>()?.LoadPrefab<GameObject>(key);

            if (template == null)
            {
                // HashSet.Add returns true only for a new key, so the warning appears once per key
                // however many entities use it.
                if (m_MissingModels.Add(key))
                    Debug.LogWarning($"[{nameof(GametypeEntitiesView)}] Modell '{key}' fehlt - {name} wird nicht gezeichnet.");
                return null;
            }

            // The instance is parented to m_Root, then textured and named after the entity number.
            GameObject instance = Object.Instantiate(template, m_Root);
            PrefabTextureApplier.ApplyTextures(instance, key);
            instance.name = name;
            return instance;
        }

        private static void DestroyModel(EntityView view)
        {
            if (view.model != null)
            {
                Object.Destroy(view.model);
                // Nulling the reference makes later Update and DestroyModel calls treat the view
                // as model-less.
                view.model = null;
            }
        }
    }
}
