using Synotia.JediArena.Runtime;
using UnityEngine.StandIn;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The match's HUD and game menu on a client of a dedicated server.</summary>
    public class MatchHudTests
    {
        static bool Shows(string text) => Game.Screen.Contains(text);

        static void Menu()
        {
            Device.Key("escape", null);
            Game.Frames(1);
        }

        /// <summary>The obituary as the client receives it from the server.</summary>
        static void Kill(string killerName, string victimName)
        {
            GameApplication.Instance.Broadcast(new KillFeedReceivedEvent { killerName = killerName, victimName = victimName, meansOfDeath = "MOD_SABER" });
            Game.Frames(2);
        }

        [Fact]
        public void HudMessagesFadeASpectatorJoinsFromTheMenuAndTheKillerIsToldWhomTheyKilled()
        {
            using var server = new NetworkTests.DedicatedServer();
            Game.Start();
            Game.Until(() => server.Output.Contains("Server hoert auf 127.0.0.1:7777"), 30);
            // Team scores show when the first player's join starts a team gametype, and go with it.
            server.Type("g_gametype tffa");
            Game.Until(() => server.Output.Contains("g_gametype set to \"tffa\""));
            Game.Click("offline-button");
            Game.Click("direct-button");
            Game.Until(() => Shows("#round-label \"Round 1\"") && Shows("#team-score-row"));
            server.Type("g_gametype ffa");
            server.Type("map_restart");
            Game.Until(() => !Shows("#team-score-row") && !Shows("\"SPECTATOR\""));

            // The force select starts faded out, shows on the next-power key and fades 1.4 s later.
            Assert.False(Shows("#force-select"));
            Device.Key("x", null);
            Game.Until(() => Shows("#force-select-name"));
            Game.Until(() => !Shows("#force-select"));

            // A player is offered no team switch in a free-for-all; a spectator is, and it joins the battle.
            Menu();
            Assert.False(Shows("#switch-team-button"));
            Game.Click("spectate-button");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Game.Until(() => Shows("#state-hint-label \"Open the menu to join the game\"") && Shows("joined the spectators."));
            // The centre print fades out after its three seconds.
            Game.Until(() => !Shows("joined the spectators."));

            // An obituary gives the killer alone the centre print; a spectator has no place on the scoreboard.
            Kill("Rey", "Padawan");
            Assert.False(Shows("You killed"));
            Kill("Padawan", "Rey");
            Assert.Contains("You killed Rey", Game.Screen);
            Assert.False(Shows("place with"));

            // The server takes one team change in five seconds.
            Game.Until(() => clock.Elapsed.TotalSeconds > 5.5);
            Menu();
            Game.Click("switch-team-button");
            Game.Until(() => Shows("joined the battle.") && !Shows("\"SPECTATOR\""));
            Kill("Padawan", "Rey");
            Assert.Contains("You killed Rey", Game.Screen);
            Assert.Contains("1st place with 0.", Game.Screen);
        }

        static void ToggleCrosshairNames()
        {
            Menu();
            Game.Click("options-button");
            Game.Click("game-tab");
            Device.Click("crosshair-names-stepper", ">");
            Game.Click("back-button");
            Game.Click("resume-button");
        }

        [Fact]
        public void TheNameUnderTheCrosshairGoesWithTheSettingAndComesBackAtOnce()
        {
            using var server = MapEntityTests.Join();
            // A second player, without -batchmode a client, joins and stands 3 m north of the centre.
            using var other = new NetworkTests.DedicatedServer("");
            foreach (string line in new[] { "click offline-button", "wait 2", "click direct-button", "wait 3", "key leftShift down",
                "key backquote", "key leftShift up", "type console-input setviewpos 0 -118 26 270", "key enter" })
                other.Type(line);
            // This player stands 3 m south of it, facing north.
            MapEntityTests.Teleport(0f, -3f, 270f);
            MapEntityTests.Until(() => Shows("#crosshair-name-label \"Padawan\""));

            ToggleCrosshairNames();
            Assert.False(Shows("#crosshair-name-label"));
            ToggleCrosshairNames();
            Game.Frames(1);
            Assert.True(Shows("#crosshair-name-label \"Padawan\""), Game.Screen);
        }

        [Fact]
        public void TeamGamesGiveSpectatorsTheRowsTheTeamsLeave()
        {
            Assert.Equal(2, ScoreboardLayout.Compute(true, 2, 0, 0, 0, 2).spectatorRows);
            // 19 compact rows: 13 and 5 team players leave one row for three spectators.
            ScoreboardRowBudget budget = ScoreboardLayout.Compute(true, 21, 13, 5, 0, 3);
            Assert.Equal(new[] { 13, 5, 1 }, new[] { budget.leadingTeamRows, budget.trailingTeamRows, budget.spectatorRows });
        }
    }
}
