using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.SettingsManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Laedt den Skin des Spielers: das Prefab seines Modells ("models/&lt;modell&gt;") mit den
    /// Surfaces der .skin-Datei, gehalten als aktuelles Spieler-Prefab. Anfragen gehen an den
    /// aktuellen Zustand (Idle, Loading, Applied, Error); die Ereignisse laufen ueber den eigenen
    /// EventManager.
    /// </summary>
    public class PlayerSkinManager : MonoBehaviour
    {
        const string k_ModelAddressPrefix = "models/";
        const string k_PrefabRootName = "PlayerSkinPrefabs";

        internal readonly PlayerSkinIdleState m_Idle = new PlayerSkinIdleState();
        internal readonly PlayerSkinLoadingState m_Loading = new PlayerSkinLoadingState();
        internal readonly PlayerSkinAppliedState m_Applied = new PlayerSkinAppliedState();
        internal readonly PlayerSkinErrorState m_Error = new PlayerSkinErrorState();

        readonly PlayerSkinApplier m_Applier = new PlayerSkinApplier();
        PlayerSkinState m_CurrentState;
        EventManager m_EventManager;
        GameObject m_PrefabRoot;
        GameObject m_CurrentPrefab;

        public EventManager EventManager => m_EventManager ??= new EventManager();

        /// <summary>
        /// The skin on the current player prefab; null until a skin has loaded. A failed load
        /// keeps the previous one.
        /// </summary>
        public string CurrentSkinName { get; private set; }

        /// <summary>
        /// Loads the saved skin (else the first one), so the loadout opens with its preview.
        /// </summary>
        void Awake()
        {
            // The prefab's parent stays inactive: the copy neither wakes nor shows, while the
            // clones made of it are active.
            m_PrefabRoot = new GameObject(k_PrefabRootName);
            m_PrefabRoot.SetActive(false);
            m_PrefabRoot.transform.SetParent(transform, false);
            foreach (PlayerSkinState state in new PlayerSkinState[] { m_Idle, m_Loading, m_Applied, m_Error })
                state.Manager = this;
            ChangeState(m_Idle);

            string savedSkin = ServiceLocator.Get<ClientSettings>()?.PlayerSkin;
            ChangeSkin(string.IsNullOrEmpty(savedSkin) ? ServiceLocator.Get<SkinDefinitionLoader>()?.GetDefaultSkinName() : savedSkin);
        }

        public void ChangeState(PlayerSkinState nextState)
        {
            m_CurrentState?.Exit();
            m_CurrentState = nextState;
            m_CurrentState.Enter();
        }

        /// <summary>Null until a skin has loaded; the preview instantiates it.</summary>
        public GameObject GetCurrentPlayerPrefab()
        {
            return m_CurrentPrefab;
        }

        public void ChangeSkin(string skinName)
        {
            // Only the idle, applied and error states take a request; one made while loading is
            // dropped.
            if (m_CurrentState is IPlayerSkinChangeHandler handler)
                handler.OnSkinChangeRequested(skinName);
            else
                Debug.LogWarning($"[PlayerSkinManager] Skin '{skinName}' ignoriert - es wird noch geladen.");
        }

        public void LoadNextSkin()
        {
            ChangeSkin(ServiceLocator.Get<SkinDefinitionLoader>()?.GetNextSkinName(m_Loading.SkinName));
        }

        public void LoadPreviousSkin()
        {
            ChangeSkin(ServiceLocator.Get<SkinDefinitionLoader>()?.GetPreviousSkinName(m_Loading.SkinName));
        }

        /// <summary>
        /// Puts the skin's surfaces on a model of the skin's model. False when the skin is unknown.
        /// </summary>
        public bool TryApplySkin(GameObject model, string skinName)
        {
            SkinDefinition definition = ServiceLocator.Get<SkinDefinitionLoader>()?.GetByName(skinName);
            if (model == null || definition == null)
            {
                Debug.LogWarning($"[PlayerSkinManager] Skin '{skinName}' nicht anwendbar.");
                return false;
            }

            m_Applier.ApplySkin(model, definition, PrefabTextureApplier.FindMaterial);
            return true;
        }

        /// <summary>Called by the applied state once the skin is on the prefab.</summary>
        internal void OnSkinApplied()
        {
            EventManager.Broadcast(new PlayerSkinEvent { status = PlayerSkinStatus.Success });
            EventManager.Broadcast(new PlayerSkinChangedEvent { skinName = CurrentSkinName });
        }

        /// <summary>
        /// Called by the loading state; the result goes back to the current state.
        /// </summary>
        internal void LoadSkin(string skinName)
        {
            EventManager.Broadcast(new PlayerSkinEvent { status = PlayerSkinStatus.Loading });
            EventManager.Broadcast(new PlayerSkinLoadingEvent { skinName = skinName });

            PlayerSkinStatus status = Load(skinName);
            if (status == PlayerSkinStatus.Success)
            {
                m_CurrentState.OnSkinLoadSuccess();
                return;
            }

            string error = $"Skin '{skinName}': {status}";
            Debug.LogWarning("[PlayerSkinManager] " + error);
            m_CurrentState.OnSkinLoadFailure(error, status);
        }

        PlayerSkinStatus Load(string skinName)
        {
            if (string.IsNullOrEmpty(skinName))
                return PlayerSkinStatus.InvalidSkinName;

            SkinDefinition definition = ServiceLocator.Get<SkinDefinitionLoader>()?.GetByName(skinName);
            if (definition == null)
                return PlayerSkinStatus.SkinNotFound;

            GameObject prefab = ServiceLocator.Get<PrefabManager>()?.LoadPrefab<GameObject>(k_ModelAddressPrefix + definition.ModelName);
            if (prefab == null)
                return PlayerSkinStatus.PrefabNotFound;

            // A fresh copy per skin, so surfaces switched by an earlier skin do not carry over.
            if (m_CurrentPrefab != null)
                Destroy(m_CurrentPrefab);
            m_CurrentPrefab = Instantiate(prefab, m_PrefabRoot.transform);
            m_CurrentPrefab.name = definition.SkinName;
            TryApplySkin(m_CurrentPrefab, definition.SkinName);
            CurrentSkinName = definition.SkinName;
            return PlayerSkinStatus.Success;
        }
    }
}
