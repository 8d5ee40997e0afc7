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
