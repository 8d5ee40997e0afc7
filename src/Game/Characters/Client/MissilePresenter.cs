/*
 * Draws client-side missiles for a NetworkedCombatWorld. Initialize subscribes to the world's
 * missile state, removal and weapon events. Those events keep one MissileView per entity number,
 * each holding the latest MissileState and an optional GameObject under a shared root.
 * OnMissileStateChanged rebuilds the GameObject only when the view has none or the weapon or
 * alt-fire flag changed, so later updates for the same missile just replace the stored state.
 * Update runs only after Initialize: it turns server time into milliseconds, places and rotates
 * each body along its trajectory, plays trail and trip-mine beam effects, and ticks the weapon
 * event presenter. Shutdown unhooks the events and destroys the root; OnDestroy calls it, and the
 * m_IsInitialized guard makes repeat calls do nothing.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.SoundManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    public sealed class MissilePresenter : MonoBehaviour
    {
        /// <summary>
        /// Converts NetworkManager.ServerTime seconds into the integer milliseconds that
        /// trajectories are evaluated against.
        /// </summary>
        const double k_MillisecondsPerSecond = 1000.0;
        const string k_RootName = "Missiles";
        const string k_CrackleEffect = "bryar/crackleshot";
        const string k_TripMineLaserEffect = "tripmine/lasermp";
        /// <summary>
        /// Distance along the mine's direction, in the same units as origin, at which the laser
        /// effect is placed.
        /// </summary>
        const float k_TripMineBeamOffset = 0.16764f;
        /// <summary>
        /// Spin rate for gravity-thrown explosives: at a serverTime of 1000 ms the tumble angle is
        /// 300 degrees.
        /// </summary>
        const float k_TumbleDegreesPerSecond = 300;

        /// <summary>
        /// Axis the missile prefabs point along; each rotation maps this axis onto the facing or
        /// travel direction.
        /// </summary>
        static readonly Vector3 s_ModelForward = Vector3.left;

        sealed class MissileView
        {
            public MissileState state;
            public GameObject body;
        }

        /// <summary>
        /// Views keyed by entity number. Entries are created by state events and removed only by
        /// removal events or Shutdown.
        /// </summary>
        readonly Dictionary<int, MissileView> m_Views = new Dictionary<int, MissileView>();
        /// <summary>
        /// Model keys whose prefab failed to load, so each missing key is looked up and warned
        /// about only once.
        /// </summary>
        readonly HashSet<string> m_MissingModels = new HashSet<string>();
        NetworkedCombatWorld m_World;
        Unity.Netcode.NetworkManager m_NetworkManager;
        EffectFactory m_EffectFactory;
        SoundPlayer m_SoundPlayer;
        PrefabManager m_PrefabManager;
        WeaponEventPresenter m_Events;
        Transform m_Root;
        bool m_IsInitialized;

        void Update()
        {
            if (!m_IsInitialized || m_NetworkManager == null)
                return;
            // The cast truncates, so 12.3456 s becomes 12345 ms.
            int serverTime = (int)(m_NetworkManager.ServerTime.Time * k_MillisecondsPerSecond);
            foreach (KeyValuePair<int, MissileView> pair in m_Views)
                UpdateView(pair.Value, serverTime);
            m_Events.Tick(Time.deltaTime);
        }

        void OnDestroy()
        {
            Shutdown();
        }

        public void Initialize(NetworkedCombatWorld world)
        {
            m_World = world;
            m_NetworkManager = world.NetworkManager;
            m_EffectFactory = ServiceLocator.Get<EffectFactory>();
            m_SoundPlayer = ServiceLocator.Get<SoundPlayer>();
            m_PrefabManager = ServiceLocator.Get<PrefabManager>();
            m_Root = new GameObject(k_RootName).transform;
            m_Events = new WeaponEventPresenter(m_EffectFactory, m_PrefabManager, m_Root);
            m_World.OnMissileStateChanged += OnMissileStateChanged;
            m_World.OnMissileRemoved += OnMissileRemoved;
            m_World.OnWeaponEvent += m_Events.OnWeaponEvent;
            m_IsInitialized = true;
        }

        public void Shutdown()
        {
            if (!m_IsInitialized)
                return;
            m_IsInitialized = false;
            m_World.OnMissileStateChanged -= OnMissileStateChanged;
            m_World.OnMissileRemoved -= OnMissileRemoved;
            m_World.OnWeaponEvent -= m_Events.OnWeaponEvent;
            // Bodies are not destroyed one by one here, because every body is parented to m_Root
            // and goes with it below.
            m_Views.Clear();
            if (m_Root != null)
            {
                Destroy(m_Root.gameObject);
                m_Root = null;
            }
        }

        void OnMissileStateChanged(MissileState state)
        {
            // The first state for an entity creates its view; its body is null, which forces a
            // build below.
            if (!m_Views.TryGetValue(state.entityNumber, out MissileView view))
            {
                view = new MissileView();
                m_Views[state.entityNumber] = view;
            }
            // Only a weapon change or a flipped AltFire flag selects a different model and sound,
            // so other state changes keep the existing body.
            bool rebuild = view.body == null
                || view.state.weapon != state.weapon
                || view.state.Has(MissileStateFlags.AltFire) != state.Has(MissileStateFlags.AltFire);
            // The new state is stored before RebuildBody, which reads the weapon and flags from
            // view.state.
            view.state = state;
            if (rebuild)
                RebuildBody(view);
        }

        void OnMissileRemoved(int entityNumber)
        {
            // Remove hands back the view so its body can be destroyed; unknown entity numbers are
            // ignored.
            if (m_Views.Remove(entityNumber, out MissileView view) && view.body != null)
                Destroy(view.body);
        }

        void RebuildBody(MissileView view)
        {
            if (view.body != null)
            {
                Destroy(view.body);
                view.body = null;
            }
            WeaponClientInfo info = WeaponClientTable.Get(view.state.weapon);
            string modelKey = view.state.Has(MissileStateFlags.AltFire)
                ? info.altMissileModel
                : info.missileModel;
            // A loop sound is wanted only when the weapon has a missile sound and the state is
            // flagged Missile or LoopSound.
            bool hasSound = !string.IsNullOrEmpty(info.missileSound)
                && (view.state.Has(MissileStateFlags.Missile) || view.state.Has(MissileStateFlags.LoopSound));
            GameObject prefab = LoadModel(modelKey);
            // With neither model nor sound no body is made, and because body stays null every
            // later state change tries the build again.
            if (prefab == null && !hasSound)
                return;

            // A sound-only missile gets an empty GameObject, so it still follows the trajectory
            // while carrying its audio source.
            view.body = prefab != null ? Instantiate(prefab, m_Root) : new GameObject();
            // Needed for the empty GameObject, which is created without a parent;
            // worldPositionStays false keeps the local placement.
            view.body.transform.SetParent(m_Root, false);
            view.body.name = "Missile_" + view.state.entityNumber;
            if (prefab != null)
                PrefabTextureApplier.ApplyTextures(view.body, modelKey);
            if (hasSound && m_SoundPlayer != null)
            {
                AudioClip clip = m_SoundPlayer.FindClip(info.missileSound);
                if (clip != null)
                {
                    AudioSource source = m_SoundPlayer.CreateLoopSource(view.body.transform, "MissileLoop");
                    source.clip = clip;
                    source.loop = true;
                    source.Play();
                }
            }
        }

        GameObject LoadModel(string modelKey)
        {
            // Empty keys, a missing prefab manager, or keys already known to be missing return
            // null without trying a load.
            if (string.IsNullOrEmpty(modelKey) || m_PrefabManager == null || m_MissingModels.Contains(modelKey))
                return null;
            GameObject prefab = m_PrefabManager.LoadPrefab<GameObject>(modelKey);
            // HashSet.Add returns true only the first time, so the warning is logged once per key.
            if (prefab == null && m_MissingModels.Add(modelKey))
                Debug.LogWarning("[MissilePresenter] Prefab '" + modelKey + "' fehlt - das Geschoss wird ohne Modell gezeichnet.", this);
            return prefab;
        }

        void UpdateView(MissileView view, int serverTime)
        {
            MissileState state = view.state;
            // Clamping to trTime holds the missile at its start point while the server clock is
            // still behind the trajectory's start.
            Vector3 origin = state.pos.EvaluateTrajectory(Mathf.Max(serverTime, state.pos.trTime));
            bool hasDirection = state.Has(MissileStateFlags.HasDirection);
            // Stationary trajectories have no travel direction, and a zero delta falls back to
            // world up so FromToRotation always gets a nonzero vector.
            Vector3 movement = state.pos.trType == TrajectoryType.TR_STATIONARY ? Vector3.zero : state.pos.trDelta;
            movement = movement.sqrMagnitude > 0 ? movement.normalized : Vector3.up;
            // Trail effects are played again every frame for states flagged Missile.
            if (state.Has(MissileStateFlags.Missile) && m_EffectFactory != null)
                PlayTrail(in state, origin, movement);

            if (view.body != null)
            {
                Quaternion rotation;
                // A networked direction takes priority over motion. Tumbling applies a world
                // x-axis spin after aligning the model with its travel direction.
                if (hasDirection)
                    rotation = Quaternion.FromToRotation(s_ModelForward, state.direction);
                else if (IsTumbling(in state))
                    rotation = Quaternion.AngleAxis(serverTime * k_TumbleDegreesPerSecond / 1000f, Vector3.right)
                        * Quaternion.FromToRotation(s_ModelForward, movement);
                else
                    rotation = Quaternion.FromToRotation(s_ModelForward, movement);
                view.body.transform.SetPositionAndRotation(origin, rotation);
            }

            // The trip-mine laser is drawn each frame only while the mine has a direction and is
            // flagged both Beam and Firing.
            if (hasDirection
                && state.weapon == (byte)Jk2Weapon.WP_TRIP_MINE
                && state.Has(MissileStateFlags.Beam)
                && state.Has(MissileStateFlags.Firing)
                && m_EffectFactory != null)
            {
                m_EffectFactory.PlayEffect(k_TripMineLaserEffect,
                    origin + state.direction * k_TripMineBeamOffset, state.direction);
            }
        }

        void PlayTrail(in MissileState state, Vector3 origin, Vector3 forward)
        {
            WeaponClientInfo info = WeaponClientTable.Get(state.weapon);
            bool alt = state.Has(MissileStateFlags.AltFire);
            string effectKey = alt ? info.altMissileEffect : info.missileEffect;
            if (string.IsNullOrEmpty(effectKey))
                return;
            // Alt-fire Bryar shots add the crackle effect generic1 minus one times: a generic1 of
            // 0 or 1 adds none, and 3 adds two.
            if (alt && state.weapon == (byte)Jk2Weapon.WP_BRYAR_PISTOL)
            {
                for (int i = 1; i < state.generic1; i++)
                    m_EffectFactory.PlayEffect(k_CrackleEffect, origin, forward);
            }
            m_EffectFactory.PlayEffect(effectKey, origin, forward);
        }

        /// <summary>
        /// Only gravity trajectories of thermal, trip mine and det pack tumble; the same weapons on
        /// other trajectory types keep a plain alignment.
        /// </summary>
        static bool IsTumbling(in MissileState state)
        {
            return state.pos.trType == TrajectoryType.TR_GRAVITY
                && (state.weapon == (byte)Jk2Weapon.WP_THERMAL
                    || state.weapon == (byte)Jk2Weapon.WP_TRIP_MINE
                    || state.weapon == (byte)Jk2Weapon.WP_DET_PACK);
        }
    }
}
