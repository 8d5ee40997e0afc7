/*
 * Runs end-to-end network tests. A second player process is launched through dotnet with
 * redirected standard input and output, a master server is created in this process, and the game
 * started here acts as client, driven through Game and Device calls and checked against the screen
 * text and the server's captured output. DedicatedServer owns the child process, gathers its
 * output lines under a lock and writes console commands to its standard input; disposing it kills
 * the child if it is still running. The last two tests call the hosting approval check and the
 * server command listener directly, with no second process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.ConnectionManagement;
using Synotia.JediArena.Runtime.ConsoleManagement;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>A dedicated server in a second player process, the master server in this one, and the client as the game starts here.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Port the in-process master server is created on; only the first test starts one.
        /// </summary>
        const int k_MasterPort = 7351;

        /// <summary>The player started with -batchmode; its console is standard input. Without the flag, a second client that takes device lines.</summary>
        internal sealed class DedicatedServer : IDisposable
        {
            readonly Process m_Process;
            /// <summary>
            /// Gathers every line the child prints and doubles as the lock object, because output
            /// callbacks arrive on a thread-pool thread while Output is read from the test thread.
            /// </summary>
            readonly StringBuilder m_Output = new StringBuilder();

            /// <summary>
            /// The player path is quoted so a base directory containing spaces still reaches dotnet
            /// as one argument; UseShellExecute must be false for the redirections to be allowed.
            /// </summary>
            public DedicatedServer(string arguments = "-batchmode")
            {
                var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" {arguments}")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                m_Process = Process.Start(start);
                // The handler is attached before BeginOutputReadLine so no early line is lost; the
                // end-of-stream callback carries null Data, which AppendLine turns into an empty
                // line.
                m_Process.OutputDataReceived += (_, e) => { lock (m_Output) m_Output.AppendLine(e.Data); };
                m_Process.BeginOutputReadLine();
            }

            /// <summary>
            /// Builds a fresh copy on each call, so polling conditions in Game.Until see lines as
            /// they arrive.
            /// </summary>
            public string Output { get { lock (m_Output) return m_Output.ToString(); } }

            /// <summary>
            /// Each command is one line; the test then waits for the server's echo in Output before
            /// relying on the change.
            /// </summary>
            public void Type(string command) => m_Process.StandardInput.WriteLine(command);

            /// <summary>
            /// The child is killed only if it is still running and the handle is then released; the
            /// using declarations in the tests make this run even when an assertion throws.
            /// </summary>
            public void Dispose()
            {
                if (!m_Process.HasExited)
                    m_Process.Kill();
                m_Process.Dispose();
            }
        }

        [Fact]
        public void TheServerIsListedJoinedTakesRconIsLeftRefusesWhenFullAndSendsAKickedPlayerBackWithTheReason()
        {
            using var master = new MasterServer.MasterServer(k_MasterPort);
            using var server = new DedicatedServer();
            Game.Start();
            // Every client step below needs the server to be listening, and this text must match
            // the server's log line exactly.
            Game.Until(() => server.Output.Contains("Server hoert auf 127.0.0.1:7777"), 30);

            Game.Click("offline-button");
            // The server's report may reach the master after the first list: refresh until it is there.
            Game.Until(() =>
            {
                if (Game.Screen.Contains("No servers found"))
                    Device.Click("refresh-button");
                return Game.Screen.Contains("\"1 servers\"");
            });
            // The listed entry must carry the server's name, not just appear in the count.
            Assert.Contains("Label \"Jedi Arena\"", Game.Screen);
            Device.Select("server-list", 0);
            Game.Click("join-button");
            // Both sides must agree: the client has left the main menu and the server has approved
            // its first connection as Padawan.
            Game.Until(() => !Game.Screen.Contains("#main-menu") && server.Output.Contains("Client 1 (Padawan): Success"));
            Assert.Equal("127.0.0.1", ServiceLocator.Get<ClientSettings>().LastServerAddress);

            // rcon from the client's console (Shift+`) runs on the server's console, behind its password.
            server.Type("rconPassword secret");
            Game.Until(() => server.Output.Contains("rconPassword set to \"secret\""));
            Device.Key("leftShift", true);
            Device.Key("backquote", null);
            Device.Key("leftShift", false);
            // The console input appears only after the Shift+backquote press above.
            Game.Until(() => Game.Screen.Contains("#console-input"));
            Game.Type("console-input", "rcon wrong status");
            Device.Key("enter", null);
            // A wrong password must be refused before the right one is tried, so the password
            // check is proven to matter.
            Game.Until(() => Game.Screen.Contains("\"Bad rconpassword.\""));
            Game.Type("console-input", "rcon secret status");
            Device.Key("enter", null);
            // The status reply lists the single connected player.
            Game.Until(() => Game.Screen.Contains("  1 Padawan"));

            // Leaving from the game menu, then back in.
            Device.Key("escape", null);
            Game.Until(() => Game.Screen.Contains("#disconnect-button"));
            Game.Click("disconnect-button");
            // Leaving by hand must show its own reason on the list screen, distinct from the kick
            // below.
            Game.Until(() => Game.Screen.Contains("#list-state-label \"You left the server.\""));
            Game.Click("direct-button");
            // The server numbers this new connection as client 2.
            Game.Until(() => !Game.Screen.Contains("#main-menu") && server.Output.Contains("Client 2 (Padawan): Success"));

            // A kick by player name must send the client back with the session-ended reason.
            server.Type("kick Padawan");
            Game.Until(() => Game.Screen.Contains("#list-state-label \"The server ended the session.\""));

            // With the limit at 0, the next join is refused as full.
            server.Type("sv_maxclients 0");
            Game.Until(() => server.Output.Contains("sv_maxclients set to \"0\""));
            Game.Click("direct-button");
            Game.Until(() => Game.Screen.Contains("#list-state-label \"The server is full.\""));
        }

        [Fact]
        public void CancellingTheConnectionReturnsToTheMenu()
        {
            Game.Start();
            Game.Click("offline-button");
            // This test starts no server, so the attempt stays pending and the timer label is
            // shown until quit is pressed.
            Game.Type("port-field", "7790");
            Device.Click("direct-button");
            Assert.Contains("#timer-label", Device.Screen());
            Device.Click("quit-button");
            Game.Frames(2);

            // The screen is passed as the failure message so a mismatch prints what was actually
            // shown.
            Assert.True(Game.Screen.Contains("#list-state-label \"Connection cancelled.\""), Game.Screen);
        }

        [Fact]
        public void ApprovalRefusesAnotherVersionThenAFullServer()
        {
            Game.Start();
            // Reaches the hosting state through its field to call the approval check without any
            // network.
            HostingState hosting = ApplicationEntryPoint.Singleton.ConnectionManager.m_Hosting;
            var payload = new Synotia.JediArena.Runtime.ConnectionPayload { applicationVersion = Application.version, playerName = "a" };

            Assert.Equal(ConnectStatus.Success, hosting.GetConnectStatus(payload));
            // A missing payload counts as an incompatible version.
            Assert.Equal(ConnectStatus.IncompatibleVersions, hosting.GetConnectStatus(null));
            ServiceLocator.Get<ServerConfigurationLoader>().Configuration.sv_maxclients = 0;
            Assert.Equal(ConnectStatus.ServerFull, hosting.GetConnectStatus(payload));
            // With the server still full, an old version is reported as IncompatibleVersions, so
            // the version check comes before the capacity check.
            payload.applicationVersion = "0.0.1";
            Assert.Equal(ConnectStatus.IncompatibleVersions, hosting.GetConnectStatus(payload));
        }

        [Fact]
        public void TheServerConsoleShowsAndSetsSettingsAndRefusesTheRest()
        {
            Game.Start();
            var console = new GameObject("console").AddComponent<ServerCommandListener>();

            // Typing only the name prints the current value, 8 here.
            Assert.Equal("\"sv_maxclients\" is \"8\"", console.ExecuteCommand("sv_maxclients"));
            // Command names are matched without regard to case.
            Assert.Equal("sv_maxclients set to \"4\"", console.ExecuteCommand("SV_MAXCLIENTS 4"));
            Assert.Equal(4, ServiceLocator.Get<ServerConfigurationLoader>().Configuration.sv_maxclients);
            Assert.Equal("\"four\" is not a valid value for sv_maxclients.", console.ExecuteCommand("sv_maxclients four"));
            Assert.Equal("No player 'nobody'.", console.ExecuteCommand("kick nobody"));
            // clientkick looks players up by number and kick by name; both report a player that is
            // not there.
            Assert.Equal("No player '3'.", console.ExecuteCommand("clientkick 3"));
            // Only known settings are accepted; any other name is an unknown command, whatever its
            // argument.
            Assert.Equal("Unknown command: 'sv_mapRotation'.", console.ExecuteCommand("sv_mapRotation x"));
            Assert.Equal("Unknown command: 'fly'.", console.ExecuteCommand("fly"));
        }
    }
}
