/*
 * Persists the client's profile and preferences as one JSON file and hands them to the rest of the
 * client. The constructor loads the file, then repairs and migrates the data; getters for settings
 * groups return clones, so stored state changes only through the setters. Setters store the new
 * value and raise the matching event, mostly skipping unchanged input. Audio, mouse and game
 * changes only mark the data pending until SavePending, while the other setters write the file at
 * once. Binding overrides are also pushed into every InputActionAsset registered through
 * ApplyBindingOverrides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Clientweite Einstellungen in persistentDataPath.
    /// Hält Profil und alles, was über Sitzungen hinaus leben soll:
    /// Lautstärke, Musik, Maus, Belegung, Grafik und die letzte Serveradresse.
    /// </summary>
    public sealed class ClientSettings
    {
        /// <summary>
        /// Serialized shape of the file. JsonUtility writes its public fields, and version tells
        /// Migrate which upgrade steps an older file still needs.
        /// </summary>
        [Serializable]
        private sealed class Data
        {
            /// <summary>
            /// Valid saber colors are 0 through 5. Normalize maps anything else to 4, so a stored 9
            /// loads as 4.
            /// </summary>
            private const int k_MaxSaberColor = 5;
            private const int k_DefaultSaberColor = 4;
            private const int k_MaxPort = 65535;

            public int version;
            public AudioVolumeSettings audio = new AudioVolumeSettings();
            public MouseSettings mouse = new MouseSettings();
            public string bindingOverrides = string.Empty;
            public GameSettings game = new GameSettings();
            public GraphicsQualitySettings graphics = new GraphicsQualitySettings();
            public string playerName = string.Empty;
            public string playerSkin = string.Empty;
            public string lastServerAddress = string.Empty;
            public int lastServerPort;
            public VideoSettings video = new VideoSettings();
            public string forcePowers = string.Empty;
            public int saberColor = k_DefaultSaberColor;
            public int saberHilt;

            /// <summary>
            /// Repairs loaded data in a fixed order. Nulls are replaced first, because Migrate and
            /// the Sanitize calls dereference video, audio, graphics and game. Migration runs
            /// before sanitizing, so migrated values are range-checked too. Out-of-range ports
            /// become 0, which the LastServerPort getter reads as unset.
            /// </summary>
            public void Normalize()
            {
                if (forcePowers == null)
                {
                    forcePowers = string.Empty;
                }

                if (video == null)
                {
                    video = new VideoSettings();
                }

                if (audio == null)
                {
                    audio = new AudioVolumeSettings();
                }

                if (mouse == null)
                {
                    mouse = new MouseSettings();
                }

                if (graphics == null)
                {
                    graphics = new GraphicsQualitySettings();
                }

                if (game == null)
                {
                    game = new GameSettings();
                }

                if (bindingOverrides == null)
                {
                    bindingOverrides = string.Empty;
                }

                // Applies the same trim and length cap that SetPlayerName enforces, so a
                // hand-edited file cannot load a longer name.
                playerName = ClientSettings.SanitizePlayerName(playerName);
                if (playerSkin == null)
                {
                    playerSkin = string.Empty;
                }

                if (lastServerAddress == null)
                {
                    lastServerAddress = string.Empty;
                }

                if (saberColor < 0 || saberColor > k_MaxSaberColor)
                {
                    saberColor = k_DefaultSaberColor;
                }

                saberHilt = Math.Max(saberHilt, 0);

                if (lastServerPort < 0 || lastServerPort > k_MaxPort)
                {
                    lastServerPort = 0;
                }

                Migrate();
                video.Sanitize();
                audio.Sanitize();
                mouse.Sanitize();
                graphics.Sanitize();
                game.Sanitize();
            }

            /// <summary>
            /// Runs each step whose version is above the stored one, then stamps the current
            /// version so the steps run only once. A missing file leaves version at 0, so fresh
            /// data also passes through both steps.
            /// </summary>
            public void Migrate()
            {
                if (version < 2)
                {
                    video.displayIndex = -1;
                    video.brightness = 1f;
                    audio.isMusicEnabled = true;
                    audio.isMutedWhenUnfocused = false;
                }

                if (version < 3)
                {
                    MigrateToDetails();
                }

                version = k_CurrentVersion;
            }

            private void MigrateToDetails()
            {
                // This runs before Migrate stamps the new version, so only a version 2 file gets
                // the anisotropic conversion; a version 0 or 1 file skips it.
                if (version == 2)
                {
                    // In v2 lag die Anisotropie noch im alten Format vor.
                    graphics.anisotropicFiltering = (int)GraphicsPresets.FromLegacyAnisotropic(
                        graphics.anisotropicFiltering);
                }

                // SSAO und Bloom auf die Standardwerte zuruecksetzen.
                GraphicsQualitySettings graphicsDefaults = new GraphicsQualitySettings();
                graphics.ambientOcclusion = graphicsDefaults.ambientOcclusion;
                graphics.bloom = graphicsDefaults.bloom;

                // HUD-Detailwerte auf die Standardwerte zuruecksetzen.
                GameSettings gameDefaults = new GameSettings();
                game.crosshairSize = gameDefaults.crosshairSize;
                game.crosshairColor = gameDefaults.crosshairColor;
                game.hudScale = gameDefaults.hudScale;
                game.drawKillFeed = gameDefaults.drawKillFeed;
                game.notifyTime = gameDefaults.notifyTime;

                // Resets only the ui volume; the other volumes from the file are kept.
                audio.ui = new AudioVolumeSettings().ui;
            }
        }

        private readonly string m_FilePath;
        /// <summary>
        /// Holds the assets that received overrides through ApplyBindingOverrides, so
        /// SetBindingOverrides can update them later. Entries may turn into destroyed objects and
        /// are dropped lazily.
        /// </summary>
        private readonly List<InputActionAsset> m_BoundAssets = new List<InputActionAsset>();
        private Data m_Data = new Data();
        /// <summary>
        /// Set by the setters that defer writing, and cleared by SavePending. An immediate Save
        /// also writes these deferred changes, because Save always writes the whole data.
        /// </summary>
        private bool m_HasPendingChanges;

        public event Action OnAudioChanged;
        public event Action OnMouseChanged;
        public event Action OnBindingsChanged;
        public event Action OnGameChanged;
        public event Action OnGraphicsChanged;
        public event Action OnProfileChanged;
        public event Action OnVideoChanged;
        public event Action<string> OnForcePowersChanged;
        public event Action<int> OnSaberColorChanged;
        public event Action<int> OnSaberHiltChanged;


        public const string k_DefaultForcePowers = "5-1-000000000000000000";

        public float MouseSensitivity { get { return m_Data.mouse.sensitivity; } }
        public bool InvertPitch { get { return m_Data.mouse.invertPitch; } }
        /// <summary>
        /// Returns a clone, so editing the result changes nothing until it is passed to a setter.
        /// </summary>
        public AudioVolumeSettings Audio { get { return m_Data.audio.Clone(); } }
        public float GetVolume(AudioChannel channel) { return m_Data.audio.Get(channel); }
        public bool IsMusicEnabled { get { return m_Data.audio.isMusicEnabled; } }
        public bool IsMutedWhenUnfocused { get { return m_Data.audio.isMutedWhenUnfocused; } }
        public string BindingOverrides { get { return m_Data.bindingOverrides; } }

        public GameSettings Game { get { return m_Data.game.Clone(); } }

        public GraphicsQualitySettings Graphics { get { return m_Data.graphics.Clone(); } }

        /// <summary>
        /// An empty stored name reads as the default name, while HasPlayerName still reports false.
        /// This lets callers tell a chosen name from the fallback.
        /// </summary>
        public string PlayerName { get { return string.IsNullOrEmpty(m_Data.playerName) ? k_DefaultPlayerName : m_Data.playerName; } }
        public bool HasPlayerName { get { return !string.IsNullOrEmpty(m_Data.playerName); } }
        /// <summary>
        /// This is not part of Data, so it is never saved and starts false on each run.
        /// </summary>
        public bool IsOfflineSession { get; set; }
        public string PlayerSkin { get { return m_Data.playerSkin; } }
        public string LastServerAddress { get { return string.IsNullOrEmpty(m_Data.lastServerAddress) ? k_DefaultServerAddress : m_Data.lastServerAddress; } }
        /// <summary>
        /// 0 means no port is stored. Normalize keeps the value within 0 to 65535, and
        /// SetLastServer stores only ushort values, so the cast cannot wrap.
        /// </summary>
        public ushort LastServerPort => m_Data.lastServerPort != 0 ? (ushort)m_Data.lastServerPort : (ushort)k_DefaultServerPort;

        public VideoSettings Video { get { return m_Data.video.Clone(); } }
        public int FieldOfView { get { return m_Data.video.fieldOfView; } }
        public string ForcePowers { get { return m_Data.forcePowers; } }
        public int SaberColor { get { return m_Data.saberColor; } }
        public int SaberHilt { get { return m_Data.saberHilt; } }

        public ClientSettings() : this(Path.Combine(Application.persistentDataPath, k_FileName))
        {
        }

        /// <summary>
        /// Load must run before Normalize, because Normalize repairs whatever Load produced. That
        /// includes the fresh defaults used when the file is missing or unreadable.
        /// </summary>
        public ClientSettings(string filePath)
        {
            m_FilePath = filePath;
            Load();
            m_Data.Normalize();
        }

        public void SetMusicEnabled(bool isEnabled)
        {
            if (isEnabled == m_Data.audio.isMusicEnabled)
            {
                return;
            }

            m_Data.audio.isMusicEnabled = isEnabled;
            m_HasPendingChanges = true;
            OnAudioChanged?.Invoke();
        }

        public void SetMutedWhenUnfocused(bool isMuted)
        {
            if (isMuted == m_Data.audio.isMutedWhenUnfocused)
            {
                return;
            }

            m_Data.audio.isMutedWhenUnfocused = isMuted;
            m_HasPendingChanges = true;
            OnAudioChanged?.Invoke();
        }

        /// <summary>
        /// Always marks pending and raises the event, even if the values already equal the
        /// defaults.
        /// </summary>
        public void ResetAudio()
        {
            m_Data.audio = new AudioVolumeSettings();
            m_HasPendingChanges = true;
            OnAudioChanged?.Invoke();
        }

        public void ResetMouse()
        {
            m_Data.mouse = new MouseSettings();
            m_HasPendingChanges = true;
            OnMouseChanged?.Invoke();
        }

        public void SetVolume(AudioChannel channel, float volume)
        {
            float clampedVolume = SettingsMath.ClampVolume(volume);
            // Compares the clamped value, so a request that clamps to the stored volume does
            // nothing and raises no event.
            if (clampedVolume == m_Data.audio.Get(channel))
            {
                return;
            }

            m_Data.audio.Set(channel, clampedVolume);
            m_HasPendingChanges = true;
            OnAudioChanged?.Invoke();
        }

        public void SetMouseSensitivity(float sensitivity)
        {
            float clampedSensitivity = SettingsMath.ClampMouseSensitivity(sensitivity);
            if (clampedSensitivity == m_Data.mouse.sensitivity)
            {
                return;
            }

            m_Data.mouse.sensitivity = clampedSensitivity;
            m_HasPendingChanges = true;
            OnMouseChanged?.Invoke();
        }

        public void SetInvertPitch(bool invertPitch)
        {
            if (invertPitch == m_Data.mouse.invertPitch)
            {
                return;
            }

            m_Data.mouse.invertPitch = invertPitch;
            m_HasPendingChanges = true;
            OnMouseChanged?.Invoke();
        }

        public void SavePending()
        {
            if (!m_HasPendingChanges)
            {
                return;
            }

            // The flag is cleared before writing, and Save only logs a failed write. That change
            // is therefore not written again until another setter marks data pending or something
            // calls Save.
            m_HasPendingChanges = false;
            Save();
        }

        public void ApplyBindingOverrides(InputActionAsset asset)
        {
            if (asset == null)
            {
                return;
            }

            // Registers each asset once, so repeated calls do not make SetBindingOverrides reload
            // the same asset twice.
            if (!m_BoundAssets.Contains(asset))
            {
                m_BoundAssets.Add(asset);
            }

            LoadOverrides(asset, m_Data.bindingOverrides);
        }

        public void SetBindingOverrides(string bindingOverrides)
        {
            if (bindingOverrides == null)
            {
                bindingOverrides = string.Empty;
            }

            // The comparison runs after null becomes empty, so null and empty count as the same
            // value.
            if (bindingOverrides == m_Data.bindingOverrides)
            {
                return;
            }

            m_Data.bindingOverrides = bindingOverrides;
            Save();

            // Walks backwards so that RemoveAt does not skip the next entry. The == null test uses
            // Unity's object comparison, so it also catches destroyed assets.
            for (int i = m_BoundAssets.Count - 1; i >= 0; i--)
            {
                if (m_BoundAssets[i] == null)
                {
                    m_BoundAssets.RemoveAt(i);
                    continue;
                }

                LoadOverrides(m_BoundAssets[i], bindingOverrides);
            }

            OnBindingsChanged?.Invoke();
        }

        public void ClearCache()
        {
            m_BoundAssets.Clear();
        }

        private static void LoadOverrides(InputActionAsset asset, string bindingOverrides)
        {
            // Clears first so overrides from an earlier string do not survive; an empty string
            // therefore restores the default bindings.
            asset.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(bindingOverrides))
            {
                return;
            }

            try
            {
                asset.LoadBindingOverridesFromJson(bindingOverrides);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException)
            {
                Debug.LogWarning("[ClientSettings] Tastenbelegung unlesbar, Standardbelegung gilt: " + exception.Message);
                // Clears again so the asset ends with default bindings; the stored string itself
                // is left unchanged.
                asset.RemoveAllBindingOverrides();
            }
        }

        public void SetGame(GameSettings game)
        {
            if (game == null)
            {
                throw new ArgumentNullException(nameof(game));
            }

            // Cloning leaves the caller's object untouched. Comparing after Sanitize means input
            // that sanitizes to the stored values is a no-op.
            GameSettings clean = game.Clone();
            clean.Sanitize();
            if (clean.IsSameAs(m_Data.game))
            {
                return;
            }

            m_Data.game = clean;
            m_HasPendingChanges = true;
            OnGameChanged?.Invoke();
        }

        public void ResetGame()
        {
            SetGame(new GameSettings());
        }

        public void SetGraphics(GraphicsQualitySettings graphics)
        {
            if (graphics == null)
            {
                throw new ArgumentNullException(nameof(graphics));
            }

            GraphicsQualitySettings clean = graphics.Clone();
            // Marking the copy initialized stops SeedGraphicsDefaults from later replacing values
            // the user chose.
            clean.initialized = true;
            clean.Sanitize();
            if (clean.IsSameAs(m_Data.graphics))
            {
                return;
            }

            m_Data.graphics = clean;
            Save();
            OnGraphicsChanged?.Invoke();
        }

        /// <summary>
        /// Stores a one-time snapshot of the given graphics state if none was stored yet, and
        /// returns true when it did; later calls return false. It neither saves nor raises an
        /// event, so the snapshot reaches the file with the next Save.
        /// </summary>
        public bool SeedGraphicsDefaults(GraphicsQualitySettings current)
        {
            if (current == null)
            {
                throw new ArgumentNullException(nameof(current));
            }

            if (m_Data.graphics.initialized)
            {
                return false;
            }

            GraphicsQualitySettings snapshot = current.Clone();
            snapshot.initialized = true;
            snapshot.Sanitize();
            m_Data.graphics = snapshot;
            return true;
        }

        private void BackupUnreadableFile()
        {
            try
            {
                string backupPath = m_FilePath + k_UnreadableSuffix;
                // Overwrites any earlier backup, so only the latest unreadable file is kept. A
                // failed copy is only logged.
                File.Copy(m_FilePath, backupPath, true);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning("[ClientSettings] Unlesbare Einstellungen konnten nicht gesichert werden: " + exception.Message);
            }
        }

        /// <summary>
        /// Migrate stamps this value; files with a lower version run the steps for every newer
        /// version.
        /// </summary>
        public const int k_CurrentVersion = 3;

        private const string k_UnreadableSuffix = ".invalid";

        public const string k_DefaultPlayerName = "Padawan";

        public const int k_MaxPlayerNameLength = 35;

        private const string k_DefaultServerAddress = "127.0.0.1";

        private const int k_DefaultServerPort = 7777;

        private const string k_FileName = "client_settings.json";

        /// <summary>
        /// Trims before cutting to 35 characters: a 40-character name keeps its first 35, and null
        /// becomes empty. The cut happens after trimming, so the result can still end in a space.
        /// </summary>
        public static string SanitizePlayerName(string playerName)
        {
            string name = (playerName ?? string.Empty).Trim();
            if (name.Length <= k_MaxPlayerNameLength)
            {
                return name;
            }

            return name.Substring(0, k_MaxPlayerNameLength);
        }

        public void SetPlayerName(string playerName)
        {
            string clean = SanitizePlayerName(playerName);
            if (clean == m_Data.playerName)
            {
                return;
            }

            m_Data.playerName = clean;
            Save();
            OnProfileChanged?.Invoke();
        }

        public void SetPlayerSkin(string skinName)
        {
            if (skinName == null)
            {
                skinName = string.Empty;
            }

            if (skinName == m_Data.playerSkin)
            {
                return;
            }

            m_Data.playerSkin = skinName;
            Save();
            OnProfileChanged?.Invoke();
        }


        public void SetLastServer(string address, ushort port)
        {
            if (address == null)
            {
                address = string.Empty;
            }

            // The ushort port is compared against the stored int. No event is raised for this
            // change.
            if (address == m_Data.lastServerAddress && port == m_Data.lastServerPort)
            {
                return;
            }

            m_Data.lastServerAddress = address;
            m_Data.lastServerPort = port;
            Save();
        }

        public void SetVideo(VideoSettings video)
        {
            if (video == null)
            {
                throw new ArgumentNullException(nameof(video));
            }

            VideoSettings clean = video.Clone();
            clean.initialized = true;
            clean.Sanitize();
            if (clean.IsSameAs(m_Data.video))
            {
                return;
            }

            m_Data.video = clean;
            Save();
            OnVideoChanged?.Invoke();
        }

        /// <summary>
        /// The same one-time seeding as SeedGraphicsDefaults, applied to the video settings.
        /// </summary>
        public bool SeedVideoDefaults(VideoSettings current)
        {
            if (current == null)
            {
                throw new ArgumentNullException(nameof(current));
            }

            if (m_Data.video.initialized)
            {
                return false;
            }

            VideoSettings snapshot = current.Clone();
            snapshot.initialized = true;
            snapshot.Sanitize();
            m_Data.video = snapshot;
            return true;
        }



        public void SetForcePowers(string forcePowers)
        {
            if (forcePowers == null)
            {
                forcePowers = string.Empty;
            }

            if (forcePowers == m_Data.forcePowers)
            {
                return;
            }

            m_Data.forcePowers = forcePowers;
            Save();
            // Each of the last three events passes the new value to its handlers.
            OnForcePowersChanged?.Invoke(forcePowers);
        }

        public void SetSaberColor(int saberColor)
        {
            if (saberColor == m_Data.saberColor)
            {
                return;
            }

            m_Data.saberColor = saberColor;
            Save();
            OnSaberColorChanged?.Invoke(saberColor);
        }

        public void SetSaberHilt(int saberHilt)
        {
            // Negative hilts are ignored rather than clamped, which matches the lower bound
            // Normalize enforces on load.
            if (saberHilt == m_Data.saberHilt || saberHilt < 0)
            {
                return;
            }

            m_Data.saberHilt = saberHilt;
            Save();
            OnSaberHiltChanged?.Invoke(saberHilt);
        }

        public void Save()
        {
            try
            {
                // Writes the whole data as indented JSON. On an IO or permission error the
                // in-memory values stay changed, and only a warning is logged.
                File.WriteAllText(m_FilePath, JsonUtility.ToJson(m_Data, true));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning("[ClientSettings] Speichern fehlgeschlagen: " + exception.Message);
            }
        }

        private void Load()
        {
            // Without a file, the field initializer's defaults stay in place, and the constructor
            // then normalizes them.
            if (!File.Exists(m_FilePath))
            {
                return;
            }

            try
            {
                // A null result from the parser also falls back to defaults.
                m_Data = JsonUtility.FromJson<Data>(File.ReadAllText(m_FilePath)) ?? new Data();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
            {
                Debug.LogWarning("[ClientSettings] Einstellungen unlesbar, Standardwerte gelten: " + exception.Message);
                m_Data = new Data();
                // Keeps a copy of the unreadable file next to it, because the next Save would
                // overwrite it with defaults.
                BackupUnreadableFile();
            }
        }
    }
}
