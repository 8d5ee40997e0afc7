using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Networked;

namespace Synotia.JediArena.Runtime.ConsoleManagement
{
    /// <summary>
    /// The match's console commands, run through the networked game state's round flow.
    /// </summary>
    public partial class ServerCommandListener
    {
        partial void ExecuteMatchCommand(string verb, string argument, ref string reply)
        {
            NetworkedGameState gameState = NetworkedGameState.Singleton;
            if (gameState == null || !gameState.IsServer)
                return;
            switch (verb)
            {
                case "map_restart":
                    gameState.RestartMap();
                    reply = "Restarting the map.";
                    break;
                case "nextmap":
                    string nextMapName = gameState.NextMapInRotation;
                    gameState.ChangeMap(nextMapName);
                    reply = $"Changing the map to {nextMapName}.";
                    break;
                case "map":
                    if (ServiceLocator.Get<MapDataLoader>()?.GetByMapId(argument) == null)
                    {
                        reply = $"Can't find map '{argument}'.";
                        break;
                    }
                    gameState.ChangeMap(argument);
                    reply = $"Changing the map to {argument}.";
                    break;
            }
        }

        partial void ApplyRulesSettings()
        {
            ServerCombatWorld world = RoundFlowStateMachine.ServerWorld;
            ServerConfiguration config = ServiceLocator.Get<ServerConfigurationLoader>()?.Configuration;
            if (world == null || config == null)
                return;
            GameRulesCvars cvars = world.Rules.Cvars;
            cvars.g_doWarmup = config.g_doWarmup != 0;
            cvars.timelimit = config.timelimit;
            cvars.fraglimit = config.fraglimit;
        }
    }
}
