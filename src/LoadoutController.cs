using Synotia.JediArena.Runtime.ApplicationLifecycle;
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Steuert die Loadout-Seite: Skin-Auswahl per Namen (`ChangeSkinByNameEvent`) bzw. naechster/vorheriger
    /// Skin laedt das Spieler-Prefab ueber den `PlayerSkinManager`, zeigt es auf der `LoadoutView` als Vorschau
    /// und schreibt die Auswahl in die lokale Spielereinstellung (`ClientSettings`).
    /// Lauscht zusaetzlich auf die `PlayerSkinChangedEvent` des Managers, damit jede Skin-Wahl in
    /// ClientSettings landet. Spielername, Saber-Farbe und Saber-Hilt schreibt er ebenfalls in die Settings.
    /// </summary>
    internal class LoadoutController : Controller<MetagameApplication>
    {
        /// <summary>
        /// This is resolved on every access and never cached.
        /// </summary>
        LoadoutView View => App.View.LoadoutView;

        Synotia.JediArena.Runtime.PlayerSkinManagement.PlayerSkinManager PlayerSkinManager
            => ApplicationEntryPoint.Singleton.PlayerSkinManager;

        /// <summary>
        /// Subscribing in Awake means the handlers exist before Start and before any page event is
        /// raised.
        /// </summary>
        void Awake()
        {
            // jede Skin-Wahl des Managers landet in den Settings, egal aus welchem Pfad sie ausgeloest wurde.
            PlayerSkinManager.EventManager.AddListener<Synotia.JediArena.Runtime.PlayerSkinManagement.PlayerSkinChangedEvent>(OnPlayerSkinChanged);
            AddListener<LoadNextSkinEvent>(OnLoadNextSkin);
            AddListener<LoadPreviousSkinEvent>(OnLoadPreviousSkin);
            AddListener<ChangeSkinByNameEvent>(OnChangeSkinByName);
            AddListener<ChangePlayerNameEvent>(OnChangePlayerName);
            AddListener<ChangeSaberColorEvent>(OnChangeSaberColor);
            AddListener<ChangeSaberHiltEvent>(OnChangeSaberHilt);
        }

        void Start()
        {
            // Vorschau des zuletzt gewaehlten Skins beim Oeffnen der Seite.
            GameObject prefab = PlayerSkinManager.GetCurrentPlayerPrefab();

            // With no current prefab, the preview stays empty until the manager reports a skin
            // change.
            if (prefab != null)
            {
                View.SetCharacterPrefab(prefab);
                View.UpdateSkinInfo(PlayerSkinManager.CurrentSkinName);
            }
        }

        void OnDestroy()
        {
            // The manager is reached through the application singleton. A listener left registered
            // would call back into this destroyed controller.
            RemoveListeners();
        }

        /// <summary>
        /// This must mirror every AddListener in Awake, one for one.
        /// </summary>
        internal override void RemoveListeners()
        {
            PlayerSkinManager.EventManager.RemoveListener<Synotia.JediArena.Runtime.PlayerSkinManagement.PlayerSkinChangedEvent>(OnPlayerSkinChanged);
            RemoveListener<LoadNextSkinEvent>(OnLoadNextSkin);
            RemoveListener<LoadPreviousSkinEvent>(OnLoadPreviousSkin);
            RemoveListener<ChangeSkinByNameEvent>(OnChangeSkinByName);
            RemoveListener<ChangePlayerNameEvent>(OnChangePlayerName);
            RemoveListener<ChangeSaberColorEvent>(OnChangeSaberColor);
            RemoveListener<ChangeSaberHiltEvent>(OnChangeSaberHilt);
        }

        void OnLoadNextSkin(LoadNextSkinEvent evt)
        {
            // Next and previous skin do not touch the settings or the view here. Both are updated
            // only in OnPlayerSkinChanged.
            PlayerSkinManager.LoadNextSkin();
        }

        void OnLoadPreviousSkin(LoadPreviousSkinEvent evt)
        {
            PlayerSkinManager.LoadPreviousSkin();
        }

        void OnChangeSkinByName(ChangeSkinByNameEvent evt)
        {
            PlayerSkinManager.ChangeSkin(evt.skinName);
        }

        void OnChangePlayerName(ChangePlayerNameEvent evt)
        {
            // With no ClientSettings registered, the name change is lost without a log.
            ServiceLocator.Get<Synotia.JediArena.Runtime.SettingsManagement.ClientSettings>()?.SetPlayerName(evt.playerName);
            App.View.MainMenuView.SetPlayerName(App.Model.PlayerData.PlayerName);
        }

        void OnChangeSaberColor(ChangeSaberColorEvent evt)
        {
            // The view marks the colour even when no ClientSettings is registered and nothing was
            // saved.
            ServiceLocator.Get<Synotia.JediArena.Runtime.SettingsManagement.ClientSettings>()?.SetSaberColor(evt.saberColor);
            View.SelectSaberColor(evt.saberColor);
        }

        void OnChangeSaberHilt(ChangeSaberHiltEvent evt)
        {
            ServiceLocator.Get<Synotia.JediArena.Runtime.SettingsManagement.ClientSettings>()?.SetSaberHilt(evt.saberHilt);
            View.SelectSaberHilt(evt.saberHilt);
        }

        /// <summary>Die Skin-Wahl kommt vom Manager - die Anzeige zieht von jedem Ausloesungspfad her
        /// nach und das Prefab landet in der Vorschau.</summary>
        void OnPlayerSkinChanged(Synotia.JediArena.Runtime.PlayerSkinManagement.PlayerSkinChangedEvent evt)
        {
            // The skin is saved before the prefab check, so a skin with no prefab is still stored.
            ServiceLocator.Get<Synotia.JediArena.Runtime.SettingsManagement.ClientSettings>()?.SetPlayerSkin(evt.skinName);

            GameObject prefab = PlayerSkinManager.GetCurrentPlayerPrefab();

            if (prefab == null)
            {
                // The view is not cleared, so the previous character stays in the preview.
                Debug.LogWarning("[LoadoutController] Kein Prefab fuer Skin '" + evt.skinName + "' - die Vorschau bleibt leer.");
                return;
            }

            View.SetCharacterPrefab(prefab);
            View.UpdateSkinInfo(evt.skinName);
        }
    }
}
