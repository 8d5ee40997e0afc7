/*
 * Plays the loadout screens and the skin loader through the game as a player would, then checks
 * what is shown, what lands in the saved settings file and how skins apply to a model. Each test
 * begins with Game.Start, so settings and skin state start fresh; the first test also uses
 * Game.Restart to show that choices survive a second run on the same data folder. Skin checks go
 * through the SkinDefinitionLoader from the service locator and the PlayerSkinManager on the
 * application's singleton.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.PlayerSkinManagement;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Runtime.Tests
{
    public class LoadoutTests
    {
        /// <summary>
        /// Reads the settings file back from disk, so each check sees what was written rather than
        /// what the screen holds.
        /// </summary>
        static JObject SavedSettings() =>
            JObject.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "client_settings.json")));

        /// <summary>
        /// Searches every UI document for the named element and takes the first found; First throws
        /// if no document has it.
        /// </summary>
        static Background PreviewBackground(string areaName) =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Select(d => d.rootVisualElement.Q(areaName)).First(e => e != null).style.backgroundImage.value;

        [Fact]
        public void NameSkinAndSaberChosenOnThePlayerScreenAreSavedAndShownAgain()
        {
            Game.Start();
            Device.Click("offline-button");
            Device.Click("player-button");
            Game.Frames(1);
            // A fresh profile starts with the name Padawan and the first skin.
            Assert.Contains("TextField #name-field [Name] value=\"Padawan\"", Game.Screen);
            Assert.Contains("Label #skin-label \"sentinel/default\"", Game.Screen);
            Assert.Contains("Button #warden/ash \"ash\"", Game.Screen);
            // Both previews are drawn into render textures that serve as the elements'
            // backgrounds.
            Assert.NotNull(PreviewBackground("preview-area").renderTexture);
            Assert.NotNull(PreviewBackground("saber-preview").renderTexture);

            // The spaces around the name are trimmed before saving, as the saved Nox shows.
            Device.Type("name-field", "  Nox ");
            Device.Click("next-button");
            Game.Frames(1);
            // The next button steps one skin along the loader's order, from sentinel/default to
            // sentinel/blue.
            Assert.Contains("Label #skin-label \"sentinel/blue\"", Game.Screen);
            Device.Click("warden/ash");
            Device.Click("SABER_GREEN");
            Device.Click("saber-hilt-stepper", ">");
            Game.Frames(1);
            Assert.Contains("Label #skin-label \"warden/ash\"", Game.Screen);
            Assert.Contains("Label \"Luke\"", Game.Screen);

            // Nothing is saved explicitly; the choices are already in the file.
            JObject saved = SavedSettings();
            Assert.Equal("Nox", (string)saved["playerName"]);
            Assert.Equal("warden/ash", (string)saved["playerSkin"]);
            // The green saber is stored as colour 3, and one step of the hilt stepper gives hilt
            // 1, shown as Luke.
            Assert.Equal(3, (int)saved["saberColor"]);
            Assert.Equal(1, (int)saved["saberHilt"]);

            // The screen is built anew from the profile when the section comes back, and on the next run.
            Device.Click("servers-button");
            Device.Click("player-button");
            Game.Frames(1);
            Assert.Contains("TextField #name-field [Name] value=\"Nox\"", Game.Screen);
            Assert.Contains("Label #skin-label \"warden/ash\"", Game.Screen);

            // Restart keeps the data folder, so these values can only come from the saved file.
            Game.Restart();
            Device.Click("offline-button");
            Device.Click("player-button");
            Game.Frames(1);
            Assert.Contains("Label #player-label \"PLAYER  Nox\"", Game.Screen);
            Assert.Contains("TextField #name-field [Name] value=\"Nox\"", Game.Screen);
            Assert.Contains("Label #skin-label \"warden/ash\"", Game.Screen);
            Assert.Contains("Label \"Luke\"", Game.Screen);
        }

        [Fact]
        public void SkinFilesLoadDefaultFirstPerModelAndCycleAround()
        {
            Game.Start();
            var skins = ServiceLocator.Get<SkinDefinitionLoader>();
            // Each model's default skin comes first, then its others.
            Assert.Equal(new[] { "sentinel/default", "sentinel/blue", "sentinel/red", "warden/default", "warden/ash" }, skins.GetAllSkinNames());
            // Next past the last name wraps to the first, previous before the first wraps to the
            // last, and an unknown name gives the first as its next.
            Assert.Equal("sentinel/default", skins.GetNextSkinName("warden/ash"));
            Assert.Equal("warden/ash", skins.GetPreviousSkinName("sentinel/default"));
            Assert.Equal("sentinel/default", skins.GetNextSkinName("nobody/none"));

            // Names are matched without regard to case.
            SkinDefinition skin = skins.GetByName("SENTINEL/Default");
            Assert.Equal("models/players/sentinel/icon_default", skin.IconTextureKey);
            Assert.Equal("models/players/sentinel/torso", skin.Surfaces.Single(s => s.surfaceName == "torso").textureKey);
            SkinSurface cloak = skin.Surfaces.Single(s => s.surfaceName == "cloak");
            Assert.True(cloak.isOff);
            Assert.Equal("", cloak.textureKey);
        }

        [Fact]
        public void ASkinSwitchesTheModelsSurfacesOnAndOff()
        {
            Game.Start();
            var model = new GameObject("model");
            Renderer Part(string name)
            {
                var part = new GameObject(name);
                part.transform.SetParent(model.transform, false);
                return part.AddComponent<MeshRenderer>();
            }
            // Torso and hood start disabled so the test can see which parts the skin switches on
            // and which it leaves off.
            Renderer cloak = Part("Cloak_2"), torso = Part("torso"), eyes = Part("eyes_off"), tag = Part("*hand"), hood = Part("hood");
            torso.enabled = false;
            hood.enabled = false;
            PlayerSkinManager skins = ApplicationEntryPoint.Singleton.PlayerSkinManager;

            Assert.True(skins.TryApplySkin(model, "sentinel/default"));
            Assert.False(cloak.enabled);
            // The skin turned torso on, while Cloak_2, eyes_off, *hand and hood end up off.
            Assert.True(torso.enabled);
            Assert.False(eyes.enabled);
            Assert.False(tag.enabled);
            Assert.False(hood.enabled);

            Assert.True(skins.TryApplySkin(model, "sentinel/red"));
            // A skin whose cloak is on brings that part back.
            Assert.True(cloak.enabled);
            // An unknown skin is refused and returns false.
            Assert.False(skins.TryApplySkin(model, "nobody/none"));
        }

        [Fact]
        public void ASkinThatFailsToLoadKeepsThePreviousAndTheNextRequestStillLoads()
        {
            Game.Start();
            PlayerSkinManager skins = ApplicationEntryPoint.Singleton.PlayerSkinManager;
            string error = null;
            void OnError(PlayerSkinErrorEvent evt) => error = evt.status.ToString();
            skins.EventManager.AddListener<PlayerSkinErrorEvent>(OnError);
            Assert.Equal("sentinel/default", skins.CurrentSkinName);

            // A failed change reports its status through the event manager and leaves the current
            // skin as it was.
            skins.ChangeSkin("nobody/none");
            Assert.Equal("SkinNotFound", error);
            Assert.Equal("sentinel/default", skins.CurrentSkinName);

            // The next request still loads, and its prefab carries the skin's name.
            skins.ChangeSkin("warden/ash");
            Assert.Equal("warden/ash", skins.CurrentSkinName);
            Assert.Equal("warden/ash", skins.GetCurrentPlayerPrefab().name);
            // From the last skin in the order, next wraps round to the first.
            skins.LoadNextSkin();
            Assert.Equal("sentinel/default", skins.CurrentSkinName);
        }
    }
}
