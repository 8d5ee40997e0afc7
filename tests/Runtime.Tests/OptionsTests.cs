/*
 * Drives the options screen of the running game through named UI elements and checks two things:
 * the screen text, and the values that reach the engine (quality settings, render pipeline, audio
 * mixer, post-processing volume) and client_settings.json under the persistent data path. The
 * small helpers wrap each Device action with a frame wait so the UI has reacted before the next
 * assertion. Line and Stepper find elements by their "#name" in the screen dump and read lines
 * relative to them. Each UI test begins with a fresh Game.Start through OpenOptions, and the
 * restart test uses Game.Restart to check that the saved file is read back. The last tests call
 * Sanitize, VideoResolutionRules.Resolve and GraphicsPresets directly, without the UI.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.SettingsManagement;
using Synotia.JediArena.Runtime.SoundManagement;
using Unity.Multiplayer.Tools.NetStatsMonitor;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using Xunit;

namespace Runtime.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Frames waited after a key press, and after the right mouse press in the controls test,
        /// before the bindings are checked.
        /// </summary>
        const int k_RebindFrames = 12;

        /// <summary>
        /// The optional text picks a part inside the named element: a stepper arrow such as "&lt;"
        /// or "&gt;", or a binding button by its caption, such as "W".
        /// </summary>
        static void Click(string name, string text = null)
        {
            Device.Click(name, text);
            Game.Frames(1);
        }

        static void Type(string name, string value)
        {
            Device.Type(name, value);
            Game.Frames(1);
        }

        static void Key(string key)
        {
            Device.Key(key, null);
            Game.Frames(k_RebindFrames);
        }

        /// <summary>From the game's start: offline, the main menu's options section, then the tab.</summary>
        static void OpenOptions(string tab)
        {
            Game.Start();
            Click("offline-button");
            Click("options-button");
            Click(tab);
        }

        /// <summary>The screen line of the named element, or the line that far below it.</summary>
        static string Line(string name, int below = 0)
        {
            string[] lines = Game.Screen.Split('\n');
            // An element matches as "#name " followed by more text or as "#name" at the line's
            // end, so a name that is only the prefix of a longer name does not match; for example
            // "Label #video-status" with no text is still found.
            int i = Array.FindIndex(lines, l => l.Contains("#" + name + " ") || l.EndsWith("#" + name));
            // Returns null when the element is absent, which Assert.Null uses to prove a page is
            // hidden; below offsets into the following lines, and the trim removes indentation so
            // assertions compare bare text.
            return i < 0 ? null : lines[i + below].Trim();
        }

        /// <summary>
        /// Reads the line two below the stepper's name, where the tests expect its current value
        /// label, e.g. "Label \"Desktop\"" for the resolution stepper.
        /// </summary>
        static string Stepper(string name) => Line(name, 2);

        /// <summary>
        /// Reads and parses the file on every access, so each use sees what was last written; a
        /// missing file or broken JSON makes it throw.
        /// </summary>
        static JObject Saved => JObject.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "client_settings.json")));

        /// <summary>
        /// The mixer is reached through the sound manager's SFX group, and the named parameter is
        /// read in decibels.
        /// </summary>
        static float MixerDecibel(string parameter)
        {
            ServiceLocator.Get<SoundManager>().SfxGroup.audioMixer.GetFloat(parameter, out float value);
            return value;
        }

        [Fact]
        public void TheOptionsOpenFromTheMainMenuSwitchTabsAndCloseWithBackOrEscape()
        {
            OpenOptions("options-button");
            Assert.NotNull(Line("video-page"));
            Assert.Null(Line("graphics-page"));

            Click("graphics-tab");
            Assert.NotNull(Line("graphics-page"));
            Assert.Null(Line("video-page"));

            // Back closes the options and returns to the join-server screen.
            Click("back-button");
            Assert.Null(Line("options-screen"));
            Assert.NotNull(Line("join-server-screen"));

            // Reopened on the last tab; Escape closes, even with the focus still on the menu button.
            Click("options-button");
            Assert.NotNull(Line("graphics-page"));
            // Escape must close the options even though the focus is still on the options button.
            Key("escape");
            Assert.Null(Line("options-screen"));
            Assert.NotNull(Line("join-server-screen"));
        }

        [Fact]
        public void TheVideoTabEditsAPendingCopyThatApplyStoresAndAppliesRevertAndDefaultsUndo()
        {
            OpenOptions("video-tab");
            Click("vsync-stepper", ">");
            Click("frame-rate-stepper", ">");
            Click("frame-rate-stepper", ">");
            Click("quality-stepper", "<");
            Type("fov-slider", "90");
            // Changed values stay pending: the status text appears, and vSync is still 0 in the
            // engine until apply.
            Assert.Equal("Label #video-status \"Changes are not applied yet.\"", Line("video-status"));
            Assert.Equal(0, QualitySettings.vSyncCount);

            Click("video-apply-button");
            // Quality level 2 with one "<" step gives 1, the two frame-rate steps give a cap of
            // 60, and the vSync step gives 1.
            Assert.Equal(1, QualitySettings.GetQualityLevel());
            Assert.Equal(1, QualitySettings.vSyncCount);
            Assert.Equal(60, Application.targetFrameRate);
            // The saved values must match what was applied, including the field of view typed as
            // 90.
            JToken video = Saved["video"];
            Assert.Equal(new object[] { true, 60, 1, 90 },
                new object[] { (bool)video["vSync"], (int)video["frameRateCap"], (int)video["qualityLevel"], (int)video["fieldOfView"] });

            // A resolution step that is not applied is undone by revert, which also clears the
            // status text.
            Click("resolution-stepper", ">");
            Assert.Equal("Label \"1280 x 720\"", Stepper("resolution-stepper"));
            Click("video-revert-button");
            Assert.Equal("Label \"Desktop\"", Stepper("resolution-stepper"));
            Assert.Equal("Label #video-status", Line("video-status"));

            // Defaults restore High and are applied and saved at once, without the apply button.
            Click("video-defaults-button");
            Assert.Equal("Label \"High\"", Stepper("quality-stepper"));
            Assert.Equal(2, QualitySettings.GetQualityLevel());
            Assert.Equal(2, (int)Saved["video"]["qualityLevel"]);
        }

        [Fact]
        public void TheGraphicsTabAppliesAPresetAndSingleChoicesToThePipelineAndTheVolume()
        {
            OpenOptions("graphics-tab");
            // Picking the Low preset also changes dependent choices: shadows go Off, and the
            // shadow-distance slider is shown disabled.
            Click("preset-stepper", ">");
            Assert.Equal("Label \"Low\"", Stepper("preset-stepper"));
            Assert.Equal("Label \"Off\"", Stepper("shadow-quality-stepper"));
            Assert.EndsWith("(disabled)", Line("shadow-distance-slider"));

            // Five ">" steps from the Low preset's anti-aliasing choice end on MSAA 4x, which is
            // saved as 5; changing any single choice turns the preset label to Custom.
            for (int i = 0; i < 5; i++)
                Click("anti-aliasing-stepper", ">");
            Click("bloom-stepper", ">");
            Assert.Equal("Label \"MSAA 4x\"", Stepper("anti-aliasing-stepper"));
            Assert.Equal("Label \"Custom\"", Stepper("preset-stepper"));

            Click("graphics-apply-button");
            var pipeline = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
            // Applied values reach the pipeline asset: a 0.75 render scale, 4 MSAA samples and a
            // shadow distance of 0 while shadows are off.
            Assert.Equal(new object[] { 0.75f, 4, 0f }, new object[] { pipeline.renderScale, pipeline.msaaSampleCount, pipeline.shadowDistance });
            // Bloom is switched on the Bloom component of the scene's Volume profile.
            Assert.True(UnityEngine.Object.FindAnyObjectByType<Volume>().sharedProfile.components.OfType<Bloom>().Single().active);
            Assert.Equal(5, (int)Saved["graphics"]["antiAliasing"]);
            Assert.True((bool)Saved["graphics"]["bloom"]);

            Click("bloom-stepper", ">");
            // Revert returns to the last applied bloom value, On, not to the default.
            Click("graphics-revert-button");
            Assert.Equal("Label \"On\"", Stepper("bloom-stepper"));
            Click("graphics-defaults-button");
            Assert.Equal("Label \"Off\"", Stepper("anti-aliasing-stepper"));
            // Defaults are pushed into the pipeline at once, so MSAA is back to a single sample.
            Assert.Equal(1, pipeline.msaaSampleCount);
        }

        [Fact]
        public void TheAudioTabSetsTheMixerAndTheMusicAndSavesOnClose()
        {
            OpenOptions("audio-tab");
            // Volume changes reach the mixer live, before any save or close.
            Type("master-volume-slider", "50");
            Type("music-volume-slider", "0");
            Click("music-enabled-stepper", ">");
            Assert.Equal("Label #master-volume-value \"50 %\"", Line("master-volume-value"));
            // 50 % is a linear 0.5, and 20 × log10(0.5) ≈ -6.02 dB.
            Assert.Equal(-6.02f, MixerDecibel(ClientSettingsApplier.k_MasterVolumeParameter), 2);
            // A volume of 0 maps to the silence constant rather than minus infinity.
            Assert.Equal(SettingsMath.k_SilenceDecibel, MixerDecibel(ClientSettingsApplier.k_MusicVolumeParameter));
            Assert.False(ServiceLocator.Get<SoundManager>().IsMusicEnabled);

            // Closing with back writes the audio values, stored as fractions (50 → 0.5).
            Click("back-button");
            JToken audio = Saved["audio"];
            Assert.Equal(new object[] { 0.5f, 0f, false },
                new object[] { (float)audio["master"], (float)audio["music"], (bool)audio["isMusicEnabled"] });

            // Reopening lands on the last tab, audio, so its defaults button is on screen; at 100
            // % the mixer is back at 0 dB.
            Click("options-button");
            Click("audio-defaults-button");
            Assert.Equal("SliderInt #master-volume-slider [Master volume] value=100", Line("master-volume-slider"));
            Assert.Equal(0f, MixerDecibel(ClientSettingsApplier.k_MasterVolumeParameter));
        }

        [Fact]
        public void TheMouseTabSavesSensitivityAndInvertOnATabSwitch()
        {
            OpenOptions("mouse-tab");
            Type("sensitivity-slider", "2.5");
            Click("invert-pitch-stepper", ">");
            // The sensitivity label shows two decimals.
            Assert.Equal("Label #sensitivity-value \"2.50\"", Line("sensitivity-value"));

            // Switching to another tab is enough to save the mouse values.
            Click("video-tab");
            Assert.Equal(2.5f, (float)Saved["mouse"]["sensitivity"]);
            Assert.True((bool)Saved["mouse"]["invertPitch"]);

            Click("mouse-tab");
            Click("mouse-defaults-button");
            Assert.Equal("Label \"Off\"", Stepper("invert-pitch-stepper"));
            // The defaults are saved at once, with a sensitivity of 1.
            Assert.Equal(1f, (float)Saved["mouse"]["sensitivity"]);
        }

        [Fact]
        public void TheGameTabStoresCrosshairCameraAndHudChoicesAndSwitchesTheNetStats()
        {
            OpenOptions("game-tab");
            Click("crosshair-stepper", ">");
            Type("crosshair-size-slider", "32");
            Click("crosshair-color-stepper", ">");
            Type("third-person-range-slider", "200");
            Type("hud-scale-slider", "97");
            Click("kill-feed-stepper", ">");
            Click("network-stats-stepper", ">");
            Assert.Equal("Label \"C\"", Stepper("crosshair-stepper"));
            // A HUD scale of 97 is shown as 95 % and saved as 0.95.
            Assert.Equal("Label #hud-scale-value \"95 %\"", Line("hud-scale-value"));
            // Turning the kill feed off disables the notify-time row.
            Assert.EndsWith("(disabled)", Line("notify-time-row"));
            // The network-stats choice hides the statistics monitor at once.
            Assert.False(UnityEngine.Object.FindAnyObjectByType<RuntimeNetStatsMonitor>().Visible);

            Click("back-button");
            JToken game = Saved["game"];
            // The third-person range typed as 200 is saved as 160, and the single crosshair step
            // is saved as index 2.
            Assert.Equal(new object[] { 2, 32, 1, 160, 0.95f, false, false },
                new object[] { (int)game["drawCrosshair"], (int)game["crosshairSize"], (int)game["crosshairColor"],
                    (int)game["thirdPersonRange"], (float)game["hudScale"], (bool)game["drawKillFeed"], (bool)game["showNetworkStats"] });
        }

        [Fact]
        public void TheControlsTabRebindsTakesTheKeyFromOthersClearsResetsAndSaves()
        {
            OpenOptions("controls-tab");
            Click("bindings-scroll", "W");
            // Five lines below the list's name is the W binding button, and nine below is the
            // Backpedal (S) button; the lines are checked by these offsets.
            Assert.Equal("Button \"PRESS A KEY\" (focused)", Line("bindings-scroll", 5));
            Key("k");
            Assert.Equal("Button \"K\" (focused)", Line("bindings-scroll", 5));

            Click("bindings-scroll", "E");
            Key("s");
            // Binding S to another action takes it from Backpedal, reports where it came from and
            // leaves Backpedal unbound ("---").
            Assert.Equal("Label #bindings-status \"Key was taken from: Backpedal\"", Line("bindings-status"));
            Assert.Equal("Button \"---\"", Line("bindings-scroll", 9));

            Click("bindings-scroll", "K");
            // The right mouse button during a rebind clears the binding instead of binding the
            // button.
            Device.MouseButton("right", null);
            Game.Frames(k_RebindFrames);
            Assert.Equal("Button \"---\" (focused)", Line("bindings-scroll", 5));

            // Escape during a rebind cancels it and leaves the options open.
            Click("bindings-scroll", "UP ARROW");
            Key("escape");
            Assert.Equal("Label #bindings-status \"Cancelled.\"", Line("bindings-status"));
            string overrides = (string)Saved["bindingOverrides"];
            // The overrides are saved as one string holding the binding paths, so S must now
            // appear there.
            Assert.Contains("<Keyboard>/s", overrides);

            Click("bindings-reset-button");
            Assert.Equal("Button \"W\"", Line("bindings-scroll", 5));
            Assert.Equal("Button \"S\"", Line("bindings-scroll", 9));
            // Reset restores W and S and removes every keyboard override from the saved string.
            Assert.DoesNotContain("<Keyboard>", (string)Saved["bindingOverrides"]);
        }

        [Fact]
        public void TheSettingsFileIsReadBackAndAppliedOnTheNextStart()
        {
            OpenOptions("video-tab");
            Click("quality-stepper", "<");
            Click("video-apply-button");
            Click("audio-tab");
            Type("master-volume-slider", "50");
            Click("controls-tab");
            Click("bindings-scroll", "W");
            Key("k");
            Click("back-button");

            // Values applied before any menu opens show that the file is read and applied at
            // start: quality 1 and -6.02 dB for 50 %.
            Game.Restart();
            Assert.Equal(1, QualitySettings.GetQualityLevel());
            Assert.Equal(-6.02f, MixerDecibel(ClientSettingsApplier.k_MasterVolumeParameter), 2);
            Click("offline-button");
            Click("options-button");
            Click("audio-tab");
            Assert.Equal("SliderInt #master-volume-slider [Master volume] value=50", Line("master-volume-slider"));
            Click("controls-tab");
            Assert.Equal("Button \"K\"", Line("bindings-scroll", 5));

            // An unreadable file is kept aside and the defaults apply.
            string file = Path.Combine(Application.persistentDataPath, "client_settings.json");
            File.WriteAllText(file, "{ not json");
            Game.Restart();
            // The broken file is renamed with an ".invalid" suffix, and quality returns to its
            // default of 2.
            Assert.True(File.Exists(file + ".invalid"));
            Assert.Equal(2, QualitySettings.GetQualityLevel());
        }

        [Fact]
        public void SanitizeKeepsEveryChoiceTheTabsOfferAndRepairsTheRest()
        {
            var graphics = new GraphicsQualitySettings { antiAliasing = (int)AntiAliasingMode.Msaa8x, shadowQuality = 9, anisotropicFiltering = -1, renderScale = 3f, shadowDistance = 0 };
            graphics.Sanitize();
            // Msaa8x is kept as 6, shadow quality 9 becomes High, anisotropy -1 becomes X8, render
            // scale 3 becomes 2 and shadow distance 0 becomes 50.
            Assert.Equal(new object[] { 6, (int)ShadowQuality.High, (int)AnisotropicMode.X8, 2f, 50 },
                new object[] { graphics.antiAliasing, graphics.shadowQuality, graphics.anisotropicFiltering, graphics.renderScale, graphics.shadowDistance });
            // 7 is past the last mode and falls back to Off.
            graphics.antiAliasing = 7;
            graphics.Sanitize();
            Assert.Equal((int)AntiAliasingMode.Off, graphics.antiAliasing);

            var video = new VideoSettings { width = 1280, height = 0, fullScreenMode = 2, frameRateCap = 10, fieldOfView = 30, displayIndex = -5, brightness = 0.1f };
            video.Sanitize();
            // A width without a height clears both, so 1280×0 becomes 0×0; the other values are
            // repaired as listed: 2→1, 10→30, 30→60, -5→-1 and 0.1→0.5.
            Assert.Equal(new object[] { 0, 0, 1, 30, 60, -1, 0.5f },
                new object[] { video.width, video.height, video.fullScreenMode, video.frameRateCap, video.fieldOfView, video.displayIndex, video.brightness });

            var game = new GameSettings { drawCrosshair = 9, crosshairColor = 5, hudScale = 1.004f, notifyTime = 0, thirdPersonVertOffset = -3 };
            game.Sanitize();
            // The listed repairs are 9→1, 5→0, 1.004→1, 0→3 and -3→0.
            Assert.Equal(new object[] { 1, 0, 1f, 3, 0 },
                new object[] { game.drawCrosshair, game.crosshairColor, game.hudScale, game.notifyTime, game.thirdPersonVertOffset });
        }

        [Fact]
        public void VideoResolutionRulesClampAWindowAndKeepFullscreenToSupportedSizes()
        {
            var display = new ScreenSize(1920, 1080);
            var supported = new[] { new ScreenSize(1280, 720), new ScreenSize(1920, 1080) };
            // With the flag true, 2000×300 on a 1920×1080 display becomes 1920×480: the width is
            // cut to the display and the height raised to 480.
            Assert.Equal(new ScreenSize(1920, 480), VideoResolutionRules.Resolve(new ScreenSize(2000, 300), true, supported, display));
            // An empty size stays empty, and without a display size (459) nothing is clamped.
            Assert.True(VideoResolutionRules.Resolve(default, true, supported, display).IsEmpty);
            Assert.Equal(new ScreenSize(3000, 2000), VideoResolutionRules.Resolve(new ScreenSize(3000, 2000), true, supported, default));
            // With the flag false, a supported size is kept; an unsupported one (461), or no
            // supported list at all (462), falls back to the display size.
            Assert.Equal(new ScreenSize(1280, 720), VideoResolutionRules.Resolve(new ScreenSize(1280, 720), false, supported, display));
            Assert.Equal(display, VideoResolutionRules.Resolve(new ScreenSize(1600, 900), false, supported, display));
            Assert.Equal(display, VideoResolutionRules.Resolve(new ScreenSize(1280, 720), false, null, display));
        }

        [Fact]
        public void GraphicsPresetsAreDetectedAndTheEngineValuesMapBackToChoices()
        {
            foreach (GraphicsPreset preset in new[] { GraphicsPreset.Low, GraphicsPreset.Medium, GraphicsPreset.High })
                Assert.Equal(preset, GraphicsPresets.Detect(GraphicsPresets.Create(preset)));
            GraphicsQualitySettings changed = GraphicsPresets.Create(GraphicsPreset.High);
            changed.renderScale = 0.9f;
            // One changed field is enough for Custom, and Custom cannot be created (473).
            Assert.Equal(GraphicsPreset.Custom, GraphicsPresets.Detect(changed));
            Assert.Throws<ArgumentOutOfRangeException>(() => GraphicsPresets.Create(GraphicsPreset.Custom));

            foreach (AntiAliasingMode mode in new[] { AntiAliasingMode.Off, AntiAliasingMode.Msaa2x, AntiAliasingMode.Msaa4x, AntiAliasingMode.Msaa8x })
                Assert.Equal(mode, GraphicsPresets.FromMsaaSampleCount(GraphicsPresets.GetMsaaSampleCount(mode)));
            // SMAA uses a single MSAA sample, and a count of 3 maps to Msaa2x.
            Assert.Equal(1, GraphicsPresets.GetMsaaSampleCount(AntiAliasingMode.Smaa));
            Assert.Equal(AntiAliasingMode.Msaa2x, GraphicsPresets.FromMsaaSampleCount(3));

            foreach (ShadowQuality quality in new[] { ShadowQuality.Low, ShadowQuality.Medium, ShadowQuality.High, ShadowQuality.VeryHigh })
                Assert.Equal(quality, GraphicsPresets.FromPipelineShadows(50f, GraphicsPresets.GetShadowResolution(quality), GraphicsPresets.GetShadowCascadeCount(quality)));
            Assert.Equal(ShadowQuality.Off, GraphicsPresets.FromPipelineShadows(0f, 4096, 4));
            // The third flag alone requires post-processing with anti-aliasing off; MSAA with both
            // flags false does not.
            Assert.True(GraphicsPresets.NeedsPostProcessing(AntiAliasingMode.Off, false, true));
            Assert.False(GraphicsPresets.NeedsPostProcessing(AntiAliasingMode.Msaa4x, false, false));
        }
    }
}
