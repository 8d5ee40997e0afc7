/*
 * Runs console commands from two sources, lines read from standard input and direct calls to
 * ExecuteCommand, and answers each with a reply string. Standard input is read on a background
 * thread and queued, and Update drains the queue on the main thread, logging each non-empty reply.
 * ExecuteCommand splits off the first word as the verb. Status and kick read the hosting state's
 * player names, and map commands go to NetworkedGameState. Other words are looked up as
 * ServerConfiguration fields by reflection, and for the four rule settings an assigned value is
 * also copied into the running round's rules.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.ConnectionManagement;
using Synotia.JediArena.Runtime.DataManagement;
using UnityEngine;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Networked;

namespace Synotia.JediArena.Runtime.ConsoleManagement
{
    /// <summary>
    /// The dedicated server's console: runs the commands typed on its standard input and those
    /// sent by rcon, and returns each reply. A server setting (a field of ServerConfiguration)
    /// given alone shows its value, followed by a value sets it. The match's commands (map,
    /// map_restart, nextmap) are those a passed vote runs too.
    /// </summary>
    public class ServerCommandListener : MonoBehaviour
    {
        const string k_UnknownCommandFormat = "Unknown command: '{0}'.";
        const string k_NoMatchMessage = "No match is running.";
        static readonly char[] s_Separators = { ' ' };

        /// <summary>
        /// Filled by the reader thread and emptied by Update, so it has to be a concurrent queue.
        /// </summary>
        readonly ConcurrentQueue<string> m_Lines = new ConcurrentQueue<string>();

        /// <summary>Reads standard input on a background thread; the commands run on the frame loop.</summary>
        public void ListenToStandardInput()
        {
            new Thread(() =>
            {
                string line;
                // ReadLine returns null at the end of the stream, which ends the thread; as a
                // background thread it does not keep the process alive on quit.
                while ((line = Console.ReadLine()) != null)
                    m_Lines.Enqueue(line);
            }) { IsBackground = true, Name = nameof(ServerCommandListener) }.Start();
        }

        void Update()
        {
            while (m_Lines.TryDequeue(out string line))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                string reply = ExecuteCommand(line.Trim());
                if (!string.IsNullOrEmpty(reply))
                    Debug.Log(reply);
            }
        }

        public string ExecuteCommand(string command)
        {
            // At most two parts: "kick Bob Smith" gives the verb "kick" and the argument "Bob
            // Smith".
            string[] parts = command.Split(s_Separators, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return string.Empty;
            // Only the verb is lower-cased; the setting lookup gets the word as typed and ignores
            // case itself, and the unknown-command reply repeats it as typed.
            string verb = parts[0].ToLowerInvariant();
            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            ConnectionManager connection = ApplicationEntryPoint.Singleton.ConnectionManager;
            switch (verb)
            {
                case "status":
                    return Status(connection);
                case "kick":
                case "clientkick":
                    return Kick(connection, verb == "clientkick", argument);
                case "quit":
                    // The connection is shut down before the application quits, and the reply is
                    // still returned to the caller.
                    connection.RequestShutdown();
                    Application.Quit();
                    return "Server shutting down.";
                case "map":
                case "map_restart":
                case "nextmap":
                    // The default reply, which ExecuteMatchCommand overwrites only when it has
                    // something else to say.
                    string reply = k_NoMatchMessage;
                    ExecuteMatchCommand(verb, argument, ref reply);
                    return reply;
                case "g_dowarmup":
                case "g_warmup":
                case "timelimit":
                case "fraglimit":
                    // The running match's rules take the new value too, as when a vote passes.
                    string setting = Setting(parts[0], argument);
                    // Only an assignment touches the rules; the name alone just queries the value.
                    if (argument.Length > 0)
                        ApplyRulesSettings();
                    return setting ?? string.Format(k_UnknownCommandFormat, parts[0]);
                default:
                    // Any other word is tried as a setting name, so a typo comes back as an
                    // unknown command.
                    return Setting(parts[0], argument) ?? string.Format(k_UnknownCommandFormat, parts[0]);
            }
        }

        static string Status(ConnectionManager connection)
        {
            ServerConfiguration config = ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration;
            var text = new StringBuilder();
            text.Append("map: ").Append(config?.g_mapname).Append('\n').Append("num name");
            // Sorted by client id and padded to three places: client 7 named Kyle prints as "  7
            // Kyle".
            foreach (var player in connection.m_Hosting.PlayerNames.OrderBy(p => p.Key))
                text.Append('\n').Append(player.Key.ToString().PadLeft(3)).Append(' ').Append(player.Value);
            return text.ToString();
        }

        /// <summary>kick takes a player's name, clientkick a client number.</summary>
        static string Kick(ConnectionManager connection, bool byNumber, string argument)
        {
            var players = connection.m_Hosting.PlayerNames;
            ulong clientId;
            if (byNumber)
            {
                // A number that does not parse and one with no connected player get the same
                // reply.
                if (!ulong.TryParse(argument, out clientId) || !players.ContainsKey(clientId))
                    return $"No player '{argument}'.";
            }
            else
            {
                // The first name that is equal when case is ignored wins. With no match,
                // FirstOrDefault gives a default pair whose Value is null, which the next line
                // tests.
                var match = players.FirstOrDefault(p => string.Equals(p.Value, argument, StringComparison.OrdinalIgnoreCase));
                if (match.Value == null)
                    return $"No player '{argument}'.";
                clientId = match.Key;
            }
            string name = players[clientId];
            // The client is given the name of ServerEndedSession as the reason.
            connection.NetworkManager.DisconnectClient(clientId, ConnectStatus.ServerEndedSession.ToString());
            return $"{name} was kicked.";
        }

        /// <summary>Null when no server setting has that name.</summary>
        static string Setting(string name, string value)
        {
            ServerConfiguration config = ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration;
            // Any spelling of a field's name finds it, and replies use the declared spelling;
            // array fields are never shown or set.
            FieldInfo field = typeof(ServerConfiguration).GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (config == null || field == null || field.FieldType.IsArray)
                return null;
            if (value.Length == 0)
                return $"\"{field.Name}\" is \"{field.GetValue(config)}\"";
            try
            {
                // Invariant culture, so a decimal value is written with a dot whatever the
                // machine's locale.
                field.SetValue(config, Convert.ChangeType(value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                return $"\"{value}\" is not a valid value for {field.Name}.";
            }
            return $"{field.Name} set to \"{field.GetValue(config)}\"";
        }
    

        /// <summary>Runs a match command and sets its reply; without a match the reply stays.</summary>
        void ExecuteMatchCommand(string verb, string argument, ref string reply)
        {
            NetworkedGameState gameState = NetworkedGameState.Singleton;
            // On a client, or before the game state exists, the caller's reply stays as it was.
            if (gameState == null || !gameState.IsServer)
                return;
            // An unknown map is refused before the running-match test, so this reply comes even
            // without a match; without a map loader every map counts as unknown.
            if (verb == "map" && ServiceLocator.Get<MapDataLoader>()?.GetByMapId(argument) == null)
            {
                reply = $"Can't find map '{argument}'.";
                return;
            }
            // Only a running match acts on the commands; before it the reply stays.
            if (!gameState.IsMatchRunning)
                return;
            switch (verb)
            {
                case "map_restart":
                    gameState.RestartMap();
                    reply = "Restarting the map.";
                    break;
                case "nextmap":
                    // Captured once and used for both the change and the reply.
                    string nextMapName = gameState.NextMapInRotation;
                    gameState.ChangeMap(nextMapName);
                    reply = $"Changing the map to {nextMapName}.";
                    break;
                case "map":
                    gameState.ChangeMap(argument);
                    reply = $"Changing the map to {argument}.";
                    break;
            }
        }

        /// <summary>Hands the rules' settings of the configuration to the running match.</summary>
        void ApplyRulesSettings()
        {
            ServerCombatWorld world = RoundFlowStateMachine.ServerWorld;
            ServerConfiguration config = ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration;
            // Without a running round's world or a configuration there is nothing to copy to or
            // from.
            if (world == null || config == null)
                return;
            GameRulesCvars cvars = world.Rules.Cvars;
            // The configuration holds warmup as a number, and any value other than 0 turns it on.
            cvars.g_doWarmup = config.g_doWarmup != 0;
            cvars.g_warmup = config.g_warmup;
            cvars.timelimit = config.timelimit;
            // All four values are copied whichever setting changed, so the rules mirror the
            // configuration.
            cvars.fraglimit = config.fraglimit;
        }
    }
}
