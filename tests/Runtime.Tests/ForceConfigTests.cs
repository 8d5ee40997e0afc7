/*
 * Tests the force power screen through the UI. Each test starts the game, opens the screen from
 * the offline join screen, clicks named buttons or the template stepper, then reads the rendered
 * screen text from Game.Screen. The saved configuration is read back from the forcePowers field of
 * client_settings.json in the persistent data path. Ranks cost points out of a pool of 60, side
 * choice limits which powers can be raised, and apply, reset, server defaults and templates each
 * change both the screen and the saved string.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Runtime.Tests
{
    public class ForceConfigTests
    {
        static void OpenForceScreen()
        {
            Game.Start();
            Device.Click("offline-button");
            Device.Click("force-button");
            Game.Frames(1);
        }

        /// <summary>
        /// All the clicks land before one frame runs, so the screen is checked only after the last
        /// click.
        /// </summary>
        static void Click(params string[] names)
        {
            foreach (string name in names)
                Device.Click(name);
            Game.Frames(1);
        }

        /// <summary>
        /// Clicks the template stepper, passing "&lt;" or "&gt;" as its text.
        /// </summary>
        static void Step(string text)
        {
            Device.Click("template-stepper", text);
            Game.Frames(1);
        }

        static string SavedForcePowers()
        {
            string file = Path.Combine(Application.persistentDataPath, "client_settings.json");
            // Gives null when the settings file does not exist yet.
            return File.Exists(file) ? (string)JObject.Parse(File.ReadAllText(file))["forcePowers"] : null;
        }

        [Fact]
        public void RanksChosenOnTheScreenAreSavedOnApplyAndComeBackOnReopen()
        {
            OpenForceScreen();
            Assert.Contains("Label #rank-label \"Jedi Knight\"", Game.Screen);
            Assert.Contains("Label \"Force Push\"", Game.Screen);
            Assert.Contains("Label #points-label \"60\"", Game.Screen);

            Click("Push+", "Push+");
            // Two Push+ clicks cost 3 points, taking the pool from 60 to 57.
            Assert.Contains("Label #points-label \"57\"", Game.Screen);
            Assert.Contains("Label #description-label \"Push your foes away", Game.Screen);
            // Changes stay on the screen until apply, so nothing is saved yet.
            Assert.True(string.IsNullOrEmpty(SavedForcePowers()));

            Click("apply-button");
            Assert.Contains("Label #status-label \"Saved. Takes effect the next time you spawn.\"", Game.Screen);
            Assert.Equal("6-1-010200000000000000", SavedForcePowers());

            Click("back-button");
            Assert.Contains("#join-server-screen", Game.Screen);
            Assert.DoesNotContain("#force-config-screen", Game.Screen);
            Click("force-button");
            // Reopening the screen reads back the applied ranks, and the pool shows 57 again.
            Assert.Contains("Label #points-label \"57\"", Game.Screen);
        }

        [Fact]
        public void ResetKeepsTheStarterPowersAndServerDefaultsClearTheSavedConfiguration()
        {
            OpenForceScreen();
            Click("Push+", "apply-button", "reset-button");
            // After reset the pool reads 58, not 60, so reset does not refund everything.
            Assert.Contains("Label #points-label \"58\"", Game.Screen);

            Click("defaults-button");
            Assert.Contains("Label #points-label \"60\"", Game.Screen);
            Assert.Contains("Label #status-label \"Using the server's default force powers.\"", Game.Screen);
            // Server defaults save an empty string and show the full 60 points.
            Assert.Equal("", SavedForcePowers());
        }

        [Fact]
        public void TheSideOffersOnlyItsOwnPowersAndDropsTheOthersRanks()
        {
            OpenForceScreen();
            // The screen starts on the light side, so the dark power Grip cannot be raised.
            Assert.Contains("Button #Grip+ \"+\" (disabled)", Game.Screen);
            Click("Heal+", "side-button");
            Assert.Contains("Button #side-button \"DARK\"", Game.Screen);
            Assert.Contains("Button #Heal+ \"+\" (disabled)", Game.Screen);
            Assert.DoesNotContain("Button #Grip+ \"+\" (disabled)", Game.Screen);

            Click("Grip+", "apply-button");
            // The ranks saved on the dark side no longer contain the Heal rank that was raised on
            // the light side before switching.
            Assert.Equal("6-2-010000100000000000", SavedForcePowers());
        }

        [Fact]
        public void SaberDefenceAndThrowWaitForSaberAttackAndPointsRunOut()
        {
            OpenForceScreen();
            Assert.Contains("Button #SaberDefend+ \"+\" (disabled)", Game.Screen);
            Click("SaberAttack+");
            // The trailing newline makes sure the button's line has no "(disabled)" suffix.
            Assert.Contains("Button #SaberDefend+ \"+\"\n", Game.Screen);

            Click("Jump-");
            // Lowering Jump from its starting rank is refused with the same status message used
            // when points run out.
            Assert.Contains("Label #status-label \"Not enough force points or power not available.\"", Game.Screen);

            foreach (string power in new[] { "Push", "Pull", "Speed", "Sight", "Heal", "Protect", "Absorb", "MindTrick", "TeamHeal" })
                Click(power + "+", power + "+", power + "+");
            Click("Jump+", "Jump+");
            // Three ranks of each listed power plus two of Jump use up the whole pool.
            Assert.Contains("Label #points-label \"0\"", Game.Screen);
            Click("SaberDefend+");
            Assert.Contains("Label #status-label \"Not enough force points or power not available.\"", Game.Screen);
        }

        [Fact]
        public void TemplatesFollowTheSideAndLoseTeamPowersOutsideTeamGames()
        {
            OpenForceScreen();
            // The template names shown depend on the current side; after switching sides the
            // stepper offers that side's templates, and stepping back reaches "Custom".
            Step(">");
            Assert.Contains("Label \"duelist\"", Game.Screen);
            Step(">");
            Click("apply-button");
            Assert.Contains("Label \"guardian\"", Game.Screen);
            // The guardian template asks for Team Heal 2 (the twelfth digit); a game without teams drops it.
            Assert.Equal("6-1-311112000320001120", SavedForcePowers());

            Click("side-button");
            Step(">");
            Assert.Contains("Label \"brute\"", Game.Screen);
            Step("<");
            Assert.Contains("Label \"Custom\"", Game.Screen);
        }
    }
}
