/*
 * Pushes the stored client settings into Unity engine state and keeps them there. The constructor
 * records the engine's own values, seeds defaults into the settings object, applies a stored
 * quality level, and then subscribes to the settings' change events and to focus and scene-load
 * events, so that each later change is applied again. Video and graphics write to QualitySettings,
 * Screen and the active URP asset. Audio goes to the sound manager and the mixer. Brightness,
 * bloom and camera anti-aliasing share one global post-processing Volume that is created on first
 * need. ClearCache undoes the subscriptions, cancels any pending window move and destroys the
 * volume, and it restores pipeline and quality values only in the editor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.SoundManagement;
using Unity.Multiplayer.Tools.NetStatsMonitor;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    ///  Wendet <see cref="ClientSettings" /> auf die Unity-Schicht an:
    ///  QualitySettings, Audio-Mixer, Vollbild via Screen und die gemeinsame
    ///  Post-Processing-Volume.
    /// </summary>
    public sealed class ClientSettingsApplier
    {
        /// <summary>
        /// SetVolume writes to these three mixer parameters; each must be exposed on the mixer,
        /// otherwise SetFloat fails and a warning is logged.
        /// </summary>
        public const string k_MasterVolumeParameter = "MasterVolume";
        public const string k_SfxVolumeParameter = "SFXVolume";
        public const string k_MusicVolumeParameter = "MusicVolume";
        /// <summary>
        /// Linear value sent to the master channel while the application is unfocused and muting is
        /// enabled; it goes through LinearToDecibel like every other volume.
        /// </summary>
        const float k_MutedVolume = 0f;
        /// <summary>
        /// settings must not be null. soundManager may be null, and then FindMixer yields no mixer
        /// and ApplyAudio does nothing.
        /// </summary>
        public ClientSettingsApplier(
            ClientSettings settings,
            SoundManager soundManager)
        {
            m_Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            m_SoundManager = soundManager;
            m_Mixer = FindMixer(soundManager);
            m_NetStatsMonitor = Object.FindAnyObjectByType<RuntimeNetStatsMonitor>(FindObjectsInactive.Include);
            m_IsFocused = Application.isFocused;
            // Records the engine values before any stored setting is applied, so ReleaseGraphics
            // can return the editor to the project's quality level, vsync and anisotropy.
            CaptureEngineState();

            // The video snapshot and the graphics defaults are read before the stored quality
            // level is switched below, so DefaultVideo and DefaultGraphics reflect the engine as
            // it started.
            VideoSettings engineVideo = ReadCurrentVideo();
            m_DefaultVideo = CreateDefaultVideo(engineVideo);
            m_DefaultGraphics = ReadCurrentGraphics();
            // The negated result of SeedVideoDefaults becomes m_HasStoredVideo, which gates both
            // the quality switch below and the video step in ApplyAll.
            m_HasStoredVideo = !m_Settings.SeedVideoDefaults(engineVideo);

            if (m_HasStoredVideo)
            {
                // The switch happens here, before ReadCurrentGraphics on the next step, so the
                // graphics seed is read under the stored quality level and its render pipeline
                // asset.
                ApplyQualityLevel(m_Settings.Video.qualityLevel);
            }

            m_HasStoredGraphics = !m_Settings.SeedGraphicsDefaults(ReadCurrentGraphics());

            // Every handler added here is removed in ClearCache; until then the settings object
            // and the static Application and SceneManager events keep calling into this instance.
            m_Settings.OnVideoChanged += ApplyVideo;
            m_Settings.OnGraphicsChanged += ApplyGraphics;
            m_Settings.OnAudioChanged += ApplyAudio;
            m_Settings.OnGameChanged += ApplyGame;
            Application.focusChanged += OnFocusChanged;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }
        /// <summary>
        /// Each call hands out a Clone of the value captured in the constructor, not the field
        /// itself.
        /// </summary>
        public VideoSettings DefaultVideo => m_DefaultVideo.Clone();
        public GraphicsQualitySettings DefaultGraphics => m_DefaultGraphics.Clone();
        /// <summary>
        /// The monitor is searched once in the constructor, inactive objects included; if none
        /// existed then, this stays false for the life of the instance.
        /// </summary>
        public bool IsNetworkStatsAvailable => m_NetStatsMonitor != null;
        /// <summary>
        ///  Uebernimmt nur bereits vorhandene Einstellungen und laesst fehlende
        ///  Bereiche unangetastet, zum Beispiel die Projektwerte im Editor.
        /// </summary>
        public void ApplyAll()
        {
            if (m_HasStoredVideo)
            {
                ApplyVideo();
            }

            if (m_HasStoredGraphics)
            {
                ApplyGraphics();
            }

            // Audio and game settings are applied whatever the two flags say.
            ApplyAudio();
            ApplyGame();
        }
        /// <summary>
        /// The quality level goes first because it can replace the pipeline asset, and vsync is
        /// written after it so the level switch cannot override the player's choice.
        /// </summary>
        public void ApplyVideo()
        {
            VideoSettings video = m_Settings.Video;

            // ApplyQualityLevel reports true only when the level actually changed; graphics are
            // then pushed again onto the pipeline asset that the new level brings.
            if (ApplyQualityLevel(video.qualityLevel))
            {
                ApplyGraphics();
            }

            QualitySettings.vSyncCount = video.vSync ? 1 : 0;
            Application.targetFrameRate = SettingsMath.ToTargetFrameRate(video.frameRateCap);
            // Brightness is part of the video settings, so the post-processing volume is refreshed
            // here as well as in ApplyGraphics.
            ApplyPostProcessing();

            // In the editor the window, display and resolution are left alone; the steps above
            // still apply.
            if (Application.isEditor)
            {
                return;
            }

            ApplyWindow(video);
        }
        /// <summary>
        ///  Ein- und Ausblenden der NetStats-Anzeige, sofern eine vorhanden ist.
        /// </summary>
        public void ApplyGame()
        {
            // Stays null when no RuntimeNetStatsMonitor was found at construction.
            if (m_NetStatsMonitor != null)
            {
                m_NetStatsMonitor.Visible = m_Settings.Game.showNetworkStats;
            }
        }
        /// <summary>
        ///  Fuellt die Liste mit den Anzeigenamen der angeschlossenen Monitore.
        ///  Rueckgabewert ist der Index des Monitors, in dem das Fenster liegt, oder
        ///  -1 wenn er nicht bestimmt werden kann. Im Editor bleibt die Liste leer.
        /// </summary>
        public int GetDisplays(List<string> names)
        {
            if (names == null)
            {
                throw new ArgumentNullException(nameof(names));
            }

            names.Clear();

            if (Application.isEditor)
            {
                return -1;
            }

            // Fills the shared m_Displays buffer, which TryGetTargetDisplay also uses. The labels
            // are 1-based: entry 0, named N with 1920 by 1080, becomes "1: N (1920 x 1080)".
            Screen.GetDisplayLayout(m_Displays);
            DisplayInfo current = Screen.mainWindowDisplayInfo;
            int currentIndex = -1;

            for (int i = 0; i < m_Displays.Count; i++)
            {
                DisplayInfo display = m_Displays[i];
                names.Add($"{i + 1}: {display.name} ({display.width} x {display.height})");

                // The window's display is found by value equality. If no entry matches, -1 is
                // returned; if several match, the last one wins.
                if (display.Equals(current))
                {
                    currentIndex = i;
                }
            }

            return currentIndex;
        }
        /// <summary>
        /// Call this before dropping the instance; afterwards no settings, focus or scene event
        /// reaches it.
        /// </summary>
        public void ClearCache()
        {
            m_Settings.OnVideoChanged -= ApplyVideo;
            m_Settings.OnGraphicsChanged -= ApplyGraphics;
            m_Settings.OnAudioChanged -= ApplyAudio;
            m_Settings.OnGameChanged -= ApplyGame;
            Application.focusChanged -= OnFocusChanged;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // The pending move is cancelled first so that its continuation cannot set a resolution
            // after teardown.
            CancelWindowMove();
            ReleaseGraphics();
        }
        /// <summary>
        /// Also runs on every focus change and scene load. The sound manager gets the music toggle
        /// and the UI volume; the mixer, if one was found, gets master, SFX and music.
        /// </summary>
        public void ApplyAudio()
        {
            if (m_SoundManager != null)
            {
                m_SoundManager.IsMusicEnabled = m_Settings.IsMusicEnabled;
                m_SoundManager.UiVolume = m_Settings.GetVolume(AudioChannel.Ui);
            }

            if (m_Mixer == null)
            {
                return;
            }

            // Only master is muted. For example, when unfocused with muting on, master receives 0
            // while SFX and music keep their stored values.
            bool isMuted = !m_IsFocused && m_Settings.IsMutedWhenUnfocused;
            SetVolume(k_MasterVolumeParameter, isMuted ? k_MutedVolume : m_Settings.GetVolume(AudioChannel.Master));
            SetVolume(k_SfxVolumeParameter, m_Settings.GetVolume(AudioChannel.Sfx));
            SetVolume(k_MusicVolumeParameter, m_Settings.GetVolume(AudioChannel.Music));
        }
        void OnFocusChanged(bool hasFocus)
        {
            // The flag must be set before ApplyAudio, which reads it to decide on muting.
            m_IsFocused = hasFocus;
            ApplyAudio();
        }
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Audio is applied again after each scene load, whatever the load mode.
            ApplyAudio();
        }
        void SetVolume(string parameter, float linearVolume)
        {
            // SetFloat returns false when the parameter is not exposed on the mixer; the value is
            // converted from linear to decibels first.
            if (m_Mixer.SetFloat(parameter, SettingsMath.LinearToDecibel(linearVolume)))
            {
                return;
            }

            // Der Hinweis erscheint nur einmal pro Sitzung
            if (m_HasReportedMissingParameter)
            {
                return;
            }

            // One flag covers all three parameters, so only the first missing parameter is ever
            // named in the log.
            m_HasReportedMissingParameter = true;
            Debug.LogWarning($"[{nameof(ClientSettingsApplier)}] Mixer-Parameter '{parameter}' ist nicht exponiert.");
        }
        static AudioMixer FindMixer(SoundManager soundManager)
        {
            if (soundManager == null)
            {
                return null;
            }

            // The mixer comes from the SFX group, or from the music group when there is no SFX
            // group; all three parameters are written to that one mixer.
            AudioMixerGroup group = soundManager.SfxGroup != null ? soundManager.SfxGroup : soundManager.MusicGroup;

            if (group == null)
            {
                Debug.LogWarning($"[{nameof(ClientSettingsApplier)}] Kein MasterMixer zugewiesen, Lautstaerken wirken nicht.");
                return null;
            }

            return group.audioMixer;
        }
        /// <summary>
        /// Anisotropy and dynamic lights apply under any pipeline. The pipeline details apply only
        /// under URP. Post-processing is refreshed because anti-aliasing and bloom are graphics
        /// settings.
        /// </summary>
        public void ApplyGraphics()
        {
            GraphicsQualitySettings graphics = m_Settings.Graphics;

            ApplyAnisotropicFiltering((AnisotropicMode)graphics.anisotropicFiltering);
            DynamicLights.IsEnabled = graphics.dynamicLights;
            ApplyPipeline(graphics);
            ApplyPostProcessing();
        }
        static void ApplyAnisotropicFiltering(AnisotropicMode mode)
        {
            int level = GraphicsPresets.GetAnisotropicLevel(mode);

            // A level of zero or below counts as off.
            if (level <= 0)
            {
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
                // Resets the global limits to k_EngineAnisotropicLimit, the same value that
                // ReleaseGraphics writes when restoring.
                Texture.SetGlobalAnisotropicFilteringLimits(
                    k_EngineAnisotropicLimit,
                    k_EngineAnisotropicLimit);
                return;
            }

            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            // Setting min and max to the same level pins every texture to it; level 8, for
            // example, gives limits (8, 8).
            Texture.SetGlobalAnisotropicFilteringLimits(level, level);
        }
        void ApplyPipeline(GraphicsQualitySettings graphics)
        {
            // Without an active URP asset, a warning is logged once per instance and the pipeline
            // step is skipped on every call.
            if (GraphicsSettings.currentRenderPipeline is not UniversalRenderPipelineAsset pipeline)
            {
                if (!m_HasReportedMissingPipeline)
                {
                    m_HasReportedMissingPipeline = true;
                    Debug.LogWarning($"[{nameof(ClientSettingsApplier)}] Keine Universal Render Pipeline aktiv, Grafik-Details wirken nicht.");
                }

                return;
            }

            // This must run before the first write so that PipelineState captures the asset's
            // original values.
            RememberPipelineState(pipeline);

            pipeline.renderScale = graphics.renderScale;
            pipeline.msaaSampleCount = GraphicsPresets.GetMsaaSampleCount((AntiAliasingMode)graphics.antiAliasing);
            SetAmbientOcclusion(pipeline, graphics.ambientOcclusion);
            ApplyShadows(pipeline, graphics);
        }
        static void ApplyShadows(UniversalRenderPipelineAsset pipeline, GraphicsQualitySettings graphics)
        {
            ShadowQuality quality = (ShadowQuality)graphics.shadowQuality;

            // When shadows are off, only the distance is zeroed; the shadowmap resolution and
            // cascade count keep their previous values.
            if (quality == ShadowQuality.Off)
            {
                pipeline.shadowDistance = 0f;
                return;
            }

            pipeline.shadowDistance = graphics.shadowDistance;
            pipeline.mainLightShadowmapResolution = GraphicsPresets.GetShadowResolution(quality);
            pipeline.shadowCascadeCount = GraphicsPresets.GetShadowCascadeCount(quality);
        }
        static void SetAmbientOcclusion(UniversalRenderPipelineAsset pipeline, bool isEnabled)
        {
            // Toggles the SSAO feature on every renderer in the asset; renderers that are null or
            // lack the feature are skipped.
            ReadOnlySpan<ScriptableRendererData> renderers = pipeline.rendererDataList;

            for (int i = 0; i < renderers.Length; i++)
            {
                ScriptableRendererData renderer = renderers[i];

                if (renderer != null && renderer.TryGetRendererFeature(out ScreenSpaceAmbientOcclusion occlusion))
                {
                    occlusion.SetActive(isEnabled);
                }
            }
        }
        /// <summary>
        /// Returns true as soon as any renderer has an active SSAO feature.
        /// </summary>
        static bool IsAmbientOcclusionActive(UniversalRenderPipelineAsset pipeline)
        {
            ReadOnlySpan<ScriptableRendererData> renderers = pipeline.rendererDataList;

            for (int i = 0; i < renderers.Length; i++)
            {
                ScriptableRendererData renderer = renderers[i];

                if (renderer != null
                    && renderer.TryGetRendererFeature(out ScreenSpaceAmbientOcclusion occlusion)
                    && occlusion.isActive)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// dynamicLights and bloom are fixed at true and false. The pipeline-derived fields are
        /// filled only under URP; otherwise they keep the type's initial values. Sanitize runs last
        /// on every path.
        /// </summary>
        static GraphicsQualitySettings ReadCurrentGraphics()
        {
            bool isEngineAnisotropic = QualitySettings.anisotropicFiltering == AnisotropicFiltering.ForceEnable;
            AnisotropicMode mode = GraphicsPresets.FromEngineAnisotropic(isEngineAnisotropic);
            GraphicsQualitySettings graphics = new GraphicsQualitySettings
            {
                anisotropicFiltering = (int)mode,
                dynamicLights = true,
                ambientOcclusion = false,
                bloom = false,
            };

            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline)
            {
                // When main light shadows are unsupported, the quality is derived from a distance
                // of 0, while shadowDistance below still records the raw asset distance: for
                // example, unsupported shadows at 50 give a quality from 0 and a distance of 50.
                float engineShadows = pipeline.supportsMainLightShadows ? pipeline.shadowDistance : 0f;
                graphics.renderScale = pipeline.renderScale;
                graphics.antiAliasing = (int)GraphicsPresets.FromMsaaSampleCount(pipeline.msaaSampleCount);
                graphics.shadowQuality = (int)GraphicsPresets.FromPipelineShadows(
                    engineShadows,
                    pipeline.mainLightShadowmapResolution,
                    pipeline.shadowCascadeCount);
                // Rounded to a whole number, so 47.6 becomes 48.
                graphics.shadowDistance = Mathf.RoundToInt(pipeline.shadowDistance);
                graphics.ambientOcclusion = IsAmbientOcclusionActive(pipeline);
            }

            graphics.Sanitize();
            return graphics;
        }
        void CaptureEngineState()
        {
            // Called only from the constructor, so these are the values from before this class
            // changed anything.
            m_EngineQualityLevel = QualitySettings.GetQualityLevel();
            m_EngineVSyncCount = QualitySettings.vSyncCount;
            m_EngineAnisotropicFiltering = QualitySettings.anisotropicFiltering;
        }
        void RememberPipelineState(UniversalRenderPipelineAsset pipeline)
        {
            // One entry per asset, matched by reference; the first capture wins, so later writes
            // never overwrite the original values.
            for (int i = 0; i < m_PipelineStates.Count; i++)
            {
                if (m_PipelineStates[i].Pipeline == pipeline)
                {
                    return;
                }
            }

            m_PipelineStates.Add(new PipelineState(pipeline));
        }
        void ReleaseGraphics()
        {
            // The volume and the camera flag are always released. Pipeline, quality and anisotropy
            // values are put back only in the editor; in a player they stay as set.
            ReleasePostProcessing();

            // Nur im Editor werden die Engine-Werte zurueckgesetzt
            if (!Application.isEditor)
            {
                return;
            }

            for (int i = 0; i < m_PipelineStates.Count; i++)
            {
                m_PipelineStates[i].Restore();
            }

            // Clearing lets a later ApplyPipeline capture fresh original values.
            m_PipelineStates.Clear();

            // The level is switched back only if it differs, and without expensive changes.
            if (QualitySettings.GetQualityLevel() != m_EngineQualityLevel)
            {
                QualitySettings.SetQualityLevel(m_EngineQualityLevel, applyExpensiveChanges: false);
            }

            QualitySettings.vSyncCount = m_EngineVSyncCount;
            QualitySettings.anisotropicFiltering = m_EngineAnisotropicFiltering;
            Texture.SetGlobalAnisotropicFilteringLimits(
                k_EngineAnisotropicLimit,
                k_EngineAnisotropicLimit);
        }
        public void BindViewCamera(Camera camera)
        {
            // Binding null only clears the reference; the stored default flag from an earlier
            // camera stays.
            m_ViewCamera = camera;

            if (camera == null)
            {
                return;
            }

            // The camera's own post-processing flag is saved before ApplyPostProcessing overrides
            // it, so RestoreViewCamera can write it back.
            m_ViewCameraDefaultPostProcessing = camera.GetUniversalAdditionalCameraData().renderPostProcessing;
            ApplyPostProcessing();
        }
        public void UnbindViewCamera(Camera camera)
        {
            // Only the currently bound camera is released; any other camera is ignored.
            if (m_ViewCamera != camera)
            {
                return;
            }

            RestoreViewCamera();
            m_ViewCamera = null;
        }
        void ApplyPostProcessing()
        {
            GraphicsQualitySettings graphics = m_Settings.Graphics;
            float brightness = m_Settings.Video.brightness;
            AntiAliasingMode antiAliasing = (AntiAliasingMode)graphics.antiAliasing;
            // For example, with anti-aliasing off, brightness unchanged and bloom off, needsVolume
            // is false and no volume is created.
            bool needsVolume = GraphicsPresets.NeedsPostProcessing(antiAliasing, SettingsMath.IsBrightnessChanged(brightness), graphics.bloom);

            // Ein einmal erzeugtes Volume bleibt bestehen und wird nur umgeschaltet
            if (needsVolume || m_Volume != null)
            {
                ApplyVolume(brightness, graphics.bloom);
            }

            if (m_ViewCamera == null)
            {
                return;
            }

            UniversalAdditionalCameraData cameraData = m_ViewCamera.GetUniversalAdditionalCameraData();
            cameraData.antialiasing = ToCameraAntialiasing(antiAliasing);
            // Camera-level anti-aliasing quality is always set to High, whatever the chosen mode.
            cameraData.antialiasingQuality = AntialiasingQuality.High;
            // Post-processing stays on if the camera had it on by default, and it is forced on
            // whenever the volume is needed.
            cameraData.renderPostProcessing = m_ViewCameraDefaultPostProcessing || needsVolume;
        }
        void ApplyVolume(float brightness, bool isBloomEnabled)
        {
            if (m_Volume == null)
            {
                // The volume is created on first use and kept until ReleasePostProcessing.
                CreateVolume();
            }

            m_ColorAdjustments.active = SettingsMath.IsBrightnessChanged(brightness);
            m_ColorAdjustments.postExposure.Override(SettingsMath.BrightnessToPostExposure(brightness));
            m_Bloom.active = isBloomEnabled;

            // Vignette and tonemapping are active only when the bound camera did not render
            // post-processing by default, or when no camera was bound; CreateVolume sets them to
            // zero intensity and to no tonemapping mode.
            bool needsHdrPath = !m_ViewCameraDefaultPostProcessing;

            m_Vignette.active = needsHdrPath;
            m_Tonemapping.active = needsHdrPath;
        }
        void CreateVolume()
        {
            GameObject volumeObject = new GameObject(k_VolumeName);
            // DontDestroyOnLoad keeps the volume across scene loads, so it is created at most once
            // until it is released.
            Object.DontDestroyOnLoad(volumeObject);

            m_VolumeProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            m_ColorAdjustments = m_VolumeProfile.Add<ColorAdjustments>();

            m_Bloom = m_VolumeProfile.Add<Bloom>();
            // Bloom's intensity is overridden to 0 here and is not changed anywhere else in this
            // class; ApplyVolume only toggles active.
            m_Bloom.intensity.Override(0f);

            // 0 haelt die Komponente aktiv aber ohne sichtbare Wirkung
            m_Vignette = m_VolumeProfile.Add<Vignette>(false);
            m_Vignette.intensity.Override(0f);

            // Like the vignette, it is added in the inactive state with a neutral override.
            m_Tonemapping = m_VolumeProfile.Add<Tonemapping>(false);
            m_Tonemapping.mode.Override(TonemappingMode.None);

            m_Volume = volumeObject.AddComponent<Volume>();
            m_Volume.isGlobal = true;
            // The high priority gives this global volume precedence over scene volumes of lower
            // priority.
            m_Volume.priority = k_VolumePriority;
            // The profile is assigned through sharedProfile, so this Volume uses the in-memory
            // profile created above.
            m_Volume.sharedProfile = m_VolumeProfile;
        }
        void RestoreViewCamera()
        {
            if (m_ViewCamera != null)
            {
                // Writes back the flag that was saved when the camera was bound.
                m_ViewCamera.GetUniversalAdditionalCameraData().renderPostProcessing = m_ViewCameraDefaultPostProcessing;
            }
        }
        /// <summary>
        /// Any value other than the three post-process modes maps to None.
        /// </summary>
        static AntialiasingMode ToCameraAntialiasing(AntiAliasingMode mode)
        {
            switch (mode)
            {
                case AntiAliasingMode.Fxaa: return AntialiasingMode.FastApproximateAntialiasing;
                case AntiAliasingMode.Smaa: return AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                case AntiAliasingMode.Taa: return AntialiasingMode.TemporalAntiAliasing;
                default: return AntialiasingMode.None;
            }
        }
        void ReleasePostProcessing()
        {
            // The camera is restored while the reference is still set, and then the reference is
            // dropped.
            RestoreViewCamera();
            m_ViewCamera = null;

            if (m_Volume != null)
            {
                Object.Destroy(m_Volume.gameObject);
            }

            if (m_VolumeProfile != null)
            {
                // The components created by Add are destroyed one by one before the profile
                // itself.
                foreach (VolumeComponent component in m_VolumeProfile.components)
                {
                    Object.Destroy(component);
                }

                Object.Destroy(m_VolumeProfile);
            }

            // The references are nulled so that a later ApplyPostProcessing creates a fresh
            // volume.
            m_Volume = null;
            m_VolumeProfile = null;
            m_ColorAdjustments = null;
            m_Bloom = null;
            m_Vignette = null;
            m_Tonemapping = null;
        }
        static bool ApplyQualityLevel(int storedLevel)
        {
            // With six levels, a stored 9 clamps to 5; with no levels, the upper bound becomes
            // Max(-1, 0), which is 0.
            int clamped = Mathf.Clamp(storedLevel, 0, Mathf.Max(QualitySettings.names.Length - 1, 0));

            if (QualitySettings.GetQualityLevel() == clamped)
            {
                return false;
            }

            // Returns true only when the level actually switched.
            QualitySettings.SetQualityLevel(clamped, applyExpensiveChanges: true);
            return true;
        }
        void ApplyWindow(VideoSettings video)
        {
            // Any earlier move is cancelled first, so only the latest request can finish.
            CancelWindowMove();

            // When no display is chosen, the index is out of range, or the window is already on
            // the target display, the resolution is applied at once.
            if (!TryGetTargetDisplay(video.displayIndex, out DisplayInfo display))
            {
                ApplyResolution(video);
                return;
            }

            m_WindowMoveCancellation = new CancellationTokenSource();
            // The move is started and not awaited; ApplyResolution runs inside it once the move
            // completes.
            MoveWindowAsync(display, video, m_WindowMoveCancellation.Token);
        }
        bool TryGetTargetDisplay(int displayIndex, out DisplayInfo display)
        {
            display = default;

            // -1 is the "no display chosen" value that ReadCurrentVideo seeds.
            if (displayIndex == -1)
            {
                return false;
            }

            Screen.GetDisplayLayout(m_Displays);

            if (displayIndex >= m_Displays.Count)
            {
                return false;
            }

            display = m_Displays[displayIndex];
            // Returns false when the target is already the window's display, so no move is needed.
            return !display.Equals(Screen.mainWindowDisplayInfo);
        }
        void ApplyResolution(VideoSettings video)
        {
            FullScreenMode mode = (FullScreenMode)video.fullScreenMode;
            // m_SupportedSizes is a reused buffer, refilled from Screen.resolutions on each call.
            m_SupportedSizes.Clear();

            foreach (Resolution item in Screen.resolutions)
            {
                m_SupportedSizes.Add(new ScreenSize(item.width, item.height));
            }

            DisplayInfo display = Screen.mainWindowDisplayInfo;
            // VideoResolutionRules decides the final size from the requested size, the windowed
            // flag, the supported sizes and the current display size.
            ScreenSize resolved = VideoResolutionRules.Resolve(new ScreenSize(video.width, video.height), mode == FullScreenMode.Windowed, m_SupportedSizes, new ScreenSize(display.width, display.height));

            // An empty result leaves the size untouched and only updates the fullscreen mode when
            // it differs.
            if (resolved.IsEmpty)
            {
                if (Screen.fullScreenMode != mode)
                {
                    Screen.fullScreenMode = mode;
                }
                return;
            }
            // SetResolution is called only when the width, height or mode differ from the current
            // state.
            if (Screen.width != resolved.Width || Screen.height != resolved.Height || Screen.fullScreenMode != mode)
            {
                Screen.SetResolution(resolved.Width, resolved.Height, mode);
            }
        }
        /// <summary>
        ///  Verschiebt das Fenster auf den gewaehlten Monitor und setzt danach die Aufloesung.
        /// </summary>
        async Awaitable MoveWindowAsync(DisplayInfo display, VideoSettings video, CancellationToken cancellationToken)
        {
            try
            {
                // Moves the window to position (0, 0) on the target display; the resolution is
                // applied only after the move, because ApplyResolution reads the window's display.
                await Awaitable.FromAsyncOperation(Screen.MoveMainWindowTo(ref display, Vector2Int.zero), cancellationToken);
                ApplyResolution(video);
            }
            catch (OperationCanceledException)
            {
                // Eine neuere Anfrage hat diese abgeloest.
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
        /// <summary>
        /// Cancels and disposes the source and clears the field, so a second call does nothing.
        /// </summary>
        void CancelWindowMove()
        {
            if (m_WindowMoveCancellation == null)
            {
                return;
            }

            m_WindowMoveCancellation.Cancel();
            m_WindowMoveCancellation.Dispose();
            m_WindowMoveCancellation = null;
        }
        /// <summary>
        ///  Was der Spieler beim ersten Start bekommt wenn noch nichts gespeichert ist.
        /// </summary>
        static VideoSettings ReadCurrentVideo()
        {
            // Only the fullscreen mode, vsync and quality level come from the engine. Width,
            // height, frame cap and field of view are 0, the display index is -1 and brightness is
            // 1.
            return new VideoSettings
            {
                width = 0,
                height = 0,
                fullScreenMode = (int)Screen.fullScreenMode,
                vSync = QualitySettings.vSyncCount > 0,
                frameRateCap = 0,
                qualityLevel = QualitySettings.GetQualityLevel(),
                fieldOfView = 0,
                displayIndex = -1,
                brightness = 1f,
            };
        }
        static VideoSettings CreateDefaultVideo(VideoSettings current)
        {
            // The defaults match the engine snapshot except for the fullscreen mode, which is
            // always FullScreenWindow.
            VideoSettings defaults = current.Clone();
            defaults.fullScreenMode = (int)FullScreenMode.FullScreenWindow;
            return defaults;
        }
        /// <summary>
        ///  Haelt die urspruenglichen Werte einer Pipeline, damit sie im Editor
        ///  wiederhergestellt werden koennen.
        /// </summary>
        sealed class PipelineState
        {
            readonly float m_RenderScale;
            readonly int m_MsaaSampleCount;
            readonly float m_ShadowDistance;
            readonly int m_ShadowResolution;
            readonly int m_ShadowCascadeCount;
            /// <summary>
            /// These two lists run in parallel: index i of the states list holds the original
            /// isActive of feature i.
            /// </summary>
            readonly List<ScreenSpaceAmbientOcclusion> m_AmbientOcclusionFeatures = new List<ScreenSpaceAmbientOcclusion>();
            readonly List<bool> m_AmbientOcclusionStates = new List<bool>();
            public PipelineState(UniversalRenderPipelineAsset pipeline)
            {
                Pipeline = pipeline;
                m_RenderScale = pipeline.renderScale;
                m_MsaaSampleCount = pipeline.msaaSampleCount;
                m_ShadowDistance = pipeline.shadowDistance;
                m_ShadowResolution = pipeline.mainLightShadowmapResolution;
                m_ShadowCascadeCount = pipeline.shadowCascadeCount;

                ReadOnlySpan<ScriptableRendererData> renderers = pipeline.rendererDataList;

                for (int i = 0; i < renderers.Length; i++)
                {
                    ScriptableRendererData renderer = renderers[i];

                    // The same traversal as SetAmbientOcclusion, so exactly the features it
                    // toggles get recorded.
                    if (renderer != null && renderer.TryGetRendererFeature(out ScreenSpaceAmbientOcclusion occlusion))
                    {
                        m_AmbientOcclusionFeatures.Add(occlusion);
                        m_AmbientOcclusionStates.Add(occlusion.isActive);
                    }
                }
            }
            public UniversalRenderPipelineAsset Pipeline { get; }
            /// <summary>
            /// A destroyed asset is skipped entirely, and each SSAO feature is null-checked on its
            /// own.
            /// </summary>
            public void Restore()
            {
                if (Pipeline == null)
                {
                    return;
                }

                Pipeline.renderScale = m_RenderScale;
                Pipeline.msaaSampleCount = m_MsaaSampleCount;
                Pipeline.shadowDistance = m_ShadowDistance;
                Pipeline.mainLightShadowmapResolution = m_ShadowResolution;
                Pipeline.shadowCascadeCount = m_ShadowCascadeCount;

                for (int i = 0; i < m_AmbientOcclusionFeatures.Count; i++)
                {
                    if (m_AmbientOcclusionFeatures[i] != null)
                    {
                        m_AmbientOcclusionFeatures[i].SetActive(m_AmbientOcclusionStates[i]);
                    }
                }
            }
        }
        /// <summary>
        /// Overwritten in the constructor with Application.isFocused, and afterwards by
        /// OnFocusChanged.
        /// </summary>
        bool m_IsFocused = true;
        bool m_HasReportedMissingParameter;
        /// <summary>
        /// The anisotropy limit written when filtering is off and on editor restore.
        /// </summary>
        const int k_EngineAnisotropicLimit = -1;
        int m_EngineQualityLevel;
        int m_EngineVSyncCount;
        AnisotropicFiltering m_EngineAnisotropicFiltering;
        bool m_HasReportedMissingPipeline;
        /// <summary>
        /// The original values of each URP asset written by ApplyPipeline, used only for restoring
        /// in the editor.
        /// </summary>
        readonly List<PipelineState> m_PipelineStates = new List<PipelineState>();
        /// <summary>
        /// A reused display buffer shared by GetDisplays and TryGetTargetDisplay.
        /// </summary>
        readonly List<DisplayInfo> m_Displays = new List<DisplayInfo>();
        readonly List<ScreenSize> m_SupportedSizes = new List<ScreenSize>();
        const string k_VolumeName = "ClientSettings.PostProcessVolume";
        const float k_VolumePriority = 1000f;
        Camera m_ViewCamera;
        /// <summary>
        /// The bound camera's own post-processing flag; it also decides whether vignette and
        /// tonemapping are active.
        /// </summary>
        bool m_ViewCameraDefaultPostProcessing;
        Volume m_Volume;
        VolumeProfile m_VolumeProfile;
        ColorAdjustments m_ColorAdjustments;
        Bloom m_Bloom;
        Vignette m_Vignette;
        Tonemapping m_Tonemapping;
        readonly ClientSettings m_Settings;
        readonly SoundManager m_SoundManager;
        readonly AudioMixer m_Mixer;
        readonly RuntimeNetStatsMonitor m_NetStatsMonitor;
        readonly VideoSettings m_DefaultVideo;
        readonly GraphicsQualitySettings m_DefaultGraphics;
        /// <summary>
        /// Set once in the constructor and used only by ApplyAll.
        /// </summary>
        readonly bool m_HasStoredVideo;
        readonly bool m_HasStoredGraphics;
        /// <summary>
        /// Non-null only while a window move may still be pending.
        /// </summary>
        CancellationTokenSource m_WindowMoveCancellation;
    }
}
