using System;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The arena's entities on a dedicated server, reached by a player (setviewpos with sv_cheats).</summary>
    public class MapEntityTests
    {
        const int k_FrameMs = 16;

        [Fact]
        public void PickupsReachTheHudTheDoorOpensForAnApproachingPlayerAndTargetGiveHandsItsItemOver()
        {
            using var server = Join();
            Assert.Contains("101 von 107 Map-Entities gespawnt; ohne Spawn-Funktion im Port: keine", server.Output);

            // Armor adds to the 25 of the spawn. The DEMP2 and then the disruptor each come with 50 shots of
            // their own ammo, and each one's key selects it.
            Teleport(-8.5f, 6.8f, 270f);
            Until(() => Game.Screen.Contains("#armor-label \"50\""));
            Teleport(-0.9f, -8.4f, 90f);
            Until(() =>
            {
                Device.Key("7", null);
                return Game.Screen.Contains("#ammo-label \"50\"");
            });
            Teleport(-6.3f, -8.4f, 90f);
            Until(() =>
            {
                Device.Key("4", null);
                return GameObject.Find("Weapon_WP_DISRUPTOR") != null && Game.Screen.Contains("#ammo-label \"50\"");
            });
            // The disruptor in hand and the bowcaster on the floor are drawn from their (placeholder) models.
            Until(() => GameObject.Find("Weapon_WP_DISRUPTOR") != null && GameObject.Find("weapon_bowcaster_73") != null);

            // Holdables: the latest pickup is selected between the others; the inventory key steps on.
            Teleport(-6.5f, 8.4f, 270f);
            Until(() => Game.Screen.Contains("#inventory-select-name \"Forcefield\""));
            Teleport(-4.5f, 8.4f, 270f);
            Until(() => Game.Screen.Contains("#inventory-select-name \"BioTech Bacta Canister\""));
            Assert.Contains("Label \"Forcefield\"", Game.Screen);
            Device.Key("rightBracket", null);
            Until(() => Game.Screen.Contains("#inventory-select-name \"Forcefield\""));

            // The annex's door opens when a player comes near and prints once it is open.
            Teleport(-6f, 12f, 270f);
            Until(() => Game.Screen.Contains("#center-print-label \"The door is open\""));

            // The give pad's target_give hands over the armor it targets, which waits hidden.
            Teleport(-4f, 27f, 270f);
            Until(() => Game.Screen.Contains("#armor-label \"75\""));
        }

        [Fact]
        public void CaptureTheFlagGivesTheCarriersTeamAPoint()
        {
            using var server = Join("ctf");
            Assert.Contains("103 von 107 Map-Entities gespawnt", server.Output);
            Console("team red");
            Until(() => Game.Screen.Contains("joined the red team"));

            Teleport(7.6f, 0f, 180f);
            Until(() => Game.Screen.Contains("Padawan got the BLUE flag!"));
            Teleport(-7.6f, 0f, 0f);
            Until(() => Game.Screen.Contains("Padawan captured the BLUE flag!"));
            Assert.Contains("#red-score-label \"1\"", Game.Screen);
        }

        /// <summary>A dedicated server with cheats, this process's player in its match, and when one is named the
        /// gametype played (g_gametype, then map_restart reloads the map's entities for it).</summary>
        internal static NetworkTests.DedicatedServer Join(string gametype = null)
        {
            var server = new NetworkTests.DedicatedServer();
            try
            {
                Game.Start();
                Game.Until(() => server.Output.Contains("Map-Entities gespawnt"), 30);
                server.Type("sv_cheats 1");
                Game.Click("offline-button");
                Game.Click("direct-button");
                // The match's start spawns the player anew.
                Until(() => server.Output.Contains("Enter RunningState") && Game.Screen.Contains("#health-label \"1"));
                if (gametype != null)
                {
                    server.Type("g_gametype " + gametype);
                    server.Type("map_restart");
                    Until(() => server.Output.Split("Enter RunningState").Length > 2 && Game.Screen.Contains("#health-label \"1"));
                }
                return server;
            }
            catch
            {
                server.Dispose();
                throw;
            }
        }

        /// <summary>setviewpos to a point of the arena's floor (x, z in metres) facing the yaw.</summary>
        internal static void Teleport(float x, float z, float yaw)
        {
            Console(string.Format(CultureInfo.InvariantCulture, "setviewpos {0:F0} {1:F0} {2:F0} {3:F0}",
                -x / 0.0254f, -z / 0.0254f, 0.65f / 0.0254f, yaw));
        }

        /// <summary>
        /// Frames paced at real time or slower until the condition holds: the player's clock follows its frames,
        /// the server's real time, and the server does not run commands that come from ahead of it.
        /// </summary>
        internal static void Until(Func<bool> condition)
        {
            Game.Until(() =>
            {
                Thread.Sleep(k_FrameMs);
                return condition();
            });
        }

        internal static void Console(string command)
        {
            Device.Key("leftShift", true);
            Device.Key("backquote", null);
            Device.Key("leftShift", false);
            Until(() => Game.Screen.Contains("#console-input"));
            Game.Type("console-input", command);
            Device.Key("enter", null);
            Until(() => Game.Screen.Contains("\"] " + command + "\""));
            Device.Key("leftShift", true);
            Device.Key("backquote", null);
            Device.Key("leftShift", false);
            Game.Frames(1);
        }
    }
}
