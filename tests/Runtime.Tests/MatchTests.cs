/*
 * Tests loading a map and the round flow around it. The first test enumerates MapLoader.Load one
 * frame per phase. It then checks the loaded brushes with raycasts and the spawn points, and
 * checks that a failed load leaves no world. The round-flow test drives a dedicated server by
 * typed console lines, with a client clicking through the menu; it waits on the server's log and
 * the client's screen text. The last test asks the state machine for the next map under several
 * rotations and hands settings to the rules through the console listener.
 */
using System.Collections.Generic;
using System.Linq;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.Management.MapManagement;
using UnityEngine;
using Xunit;
using System.Text.RegularExpressions;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.ConsoleManagement;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Networked;
using UnityEngine.StandIn;

namespace Runtime.Tests
{
    /// <summary>The match: the map's world, and the round flow on a dedicated server.</summary>
    public class MatchTests
    {
        /// <summary>
        /// Raycasts use only this layer, so only the map's brush colliders can be hit.
        /// </summary>
        static readonly int s_BrushMask = LayerMask.GetMask("BrushCollision");

        [Fact]
        public void TheArenaLoadsPhaseByPhaseIntoBrushCollidersTheWorldBindsAndSpawnPoints()
        {
            Game.Start();
            var loader = new MapLoader();
            var phases = new List<MapLoadPhase>();
            // Load yields each phase as it goes; a frame between phases lets each step finish
            // before the next.
            foreach (MapLoadPhase phase in loader.Load("arena"))
            {
                phases.Add(phase);
                Game.Frames(1);
            }

            // All nine phases must come in exactly this order, with no failure.
            Assert.Equal(new[] { MapLoadPhase.Started, MapLoadPhase.PrefabLoaded, MapLoadPhase.Instantiated,
                MapLoadPhase.CollidersApplied, MapLoadPhase.TexturesApplied, MapLoadPhase.SkyboxApplied,
                MapLoadPhase.LightsApplied, MapLoadPhase.SpawnPointsReady, MapLoadPhase.Complete }, phases);
            // The floor brush's top is y 0; the west wall's inner face is x -10.
            Assert.True(Physics.Raycast(new Vector3(5f, 0.6096f, 5f), Vector3.down, out RaycastHit floor, 5f, s_BrushMask));
            Assert.Equal(0f, floor.point.y, 3);
            // A ray west from the centre at 1 m height meets the west wall's inner face.
            Assert.True(Physics.Raycast(new Vector3(0f, 1f, 0f), Vector3.left, out RaycastHit wall, 20f, s_BrushMask));
            Assert.Equal(-10f, wall.point.x, 3);
            // The arena has four spawn points, two of them for team one.
            Assert.Equal(4, ServerPlayerSpawnPoints.Instance.TotalCount);
            Assert.Equal(2, ServerPlayerSpawnPoints.Instance.GetTeamSpots(TeamId.TeamOne).Count);

            // The floor entity (sub-model 1) binds to its brush collider; no stand-in box is made.
            WorldEntityBodies.Current.Bind(64, 1, 0, Vector3.zero, new Vector3(-10f, -0.5f, -10f), new Vector3(10f, 0f, 10f), true);
            // The floor collider the raycast hit now carries entity number 64.
            Assert.Equal(64, floor.collider.GetComponent<EntityNumberMarker>().EntityNumber);
            Assert.Null(GameObject.Find("EntityBody_64"));

            // An unknown map fails after the old world is gone.
            Assert.Equal(new[] { MapLoadPhase.Started, MapLoadPhase.Failed }, loader.Load("nosuch").ToArray());
            Game.Frames(1);
            // A frame later the floor raycast misses, so the arena was removed, and the loader
            // holds no current map.
            Assert.False(Physics.Raycast(new Vector3(5f, 0.6096f, 5f), Vector3.down, 5f, s_BrushMask));
            Assert.Null(loader.Current);
        }
    

        [Fact]
        public void TheServerWaitsForEnoughReadyPlayersThenRunsRestartsCountsDownAndSwitchesTheMap()
        {
            using var server = new NetworkTests.DedicatedServer();
            Game.Start();
            Game.Until(() => server.Output.Contains("[RoundFlow] Enter WaitingForReadyState"), 30);
            // The echo in the server's output confirms the setting before the client joins.
            server.Type("sv_minclients 2");
            Game.Until(() => server.Output.Contains("sv_minclients set to \"2\""));

            // One player of two: the map is there but the match waits.
            Game.Click("offline-button");
            Game.Click("direct-button");
            Game.Until(() => Game.Screen.Contains("#waiting-label \"Waiting for players\""));
            // With one of two players, the server never enters RunningState.
            Assert.DoesNotContain("Enter RunningState", server.Output);

            // With one player enough, the next join that reports ready starts the match.
            server.Type("sv_minclients 1");
            // Escape opens the game menu; disconnecting and joining again makes a join that
            // reports ready under the lowered minimum.
            Device.Key("escape", null);
            Game.Frames(1);
            Game.Click("disconnect-button");
            Game.Click("direct-button");
            Game.Until(() => server.Output.Contains("[RoundFlow] Enter RunningState") && Game.Screen.Contains("#round-label \"Round 1\""));
            Assert.DoesNotContain("#waiting-label \"Waiting for players\"", Game.Screen);

            // A restart keeps the map and moves the round label on to 2.
            server.Type("map_restart");
            Game.Until(() => Game.Screen.Contains("#round-label \"Round 2\""));

            // A time limit counts the rest of the minute down.
            server.Type("timelimit 1");
            // A one-minute limit shows 0:50 to 0:59 within the first ten seconds of the countdown.
            Game.Until(() => Regex.IsMatch(Game.Screen, "#timer-label \"0:5[0-9]\""));

            // A map change reloads the map on both sides; the new map counts its rounds from 1.
            server.Type("map arena");
            // Up to 20 s: two RunningState entries in the log, one before and one after the
            // switch, and round 1 again on the client.
            Game.Until(() => server.Output.Contains("[RoundFlow] Enter SwitchingMapState")
                && Regex.Matches(server.Output, "Enter RunningState").Count == 2
                && Game.Screen.Contains("#round-label \"Round 1\""), 20);
            Assert.Contains("Map-Wechsel: arena -> arena", server.Output);
        }

        [Fact]
        public void TheRotationGivesTheMapAfterTheCurrentOneAndTheConsoleHandsRulesToTheMatch()
        {
            Game.Start();
            ApplicationEntryPoint.Singleton.ConnectionManager.StartServerIP("127.0.0.1", 7792);
            Game.Until(() => NetworkedGameState.Singleton != null && NetworkedGameState.Singleton.waitingForPlayers.Value);
            // The state machine lives on the same object as the networked game state.
            var machine = NetworkedGameState.Singleton.GetComponent<RoundFlowStateMachine>();
            ServerConfiguration config = ServiceLocator.Get<ServerConfigurationLoader>().Configuration;

            config.sv_mapRotation = new[] { "duel1", "arena", "ctf2" };
            // The current map is arena, so the entry after it is ctf2.
            Assert.Equal("ctf2", machine.GetNextMapFromRotation());
            config.sv_mapRotation = new[] { "ctf2", "ARENA" };
            // ARENA matches arena whatever the case; being last, the rotation wraps to its first
            // entry.
            Assert.Equal("ctf2", machine.GetNextMapFromRotation());
            config.sv_mapRotation = new[] { "duel1", "ctf2" };
            // Without the current map in the rotation, the first entry is given.
            Assert.Equal("duel1", machine.GetNextMapFromRotation());
            config.sv_mapRotation = new string[0];
            // An empty rotation gives the current map, and no next map is reported.
            Assert.Equal("arena", machine.GetNextMapFromRotation());
            Assert.False(NetworkedGameState.Singleton.HasNextMap);

            // A ready report of a client that is not connected starts nothing.
            machine.ClientReadyForRound(7);
            Game.Frames(2);
            // Two frames later the server still waits, so client 7's ready report changed nothing.
            Assert.True(NetworkedGameState.Singleton.waitingForPlayers.Value);

            var console = new GameObject("console").AddComponent<ServerCommandListener>();
            // An unknown map is refused with its name before any state change.
            Assert.Equal("Can't find map 'nosuch'.", console.ExecuteCommand("map nosuch"));
            Assert.Equal("timelimit set to \"5\"", console.ExecuteCommand("timelimit 5"));
            // The accepted time limit reaches the cvars of the server world's rules.
            Assert.Equal(5, RoundFlowStateMachine.ServerWorld.Rules.Cvars.timelimit);
        }
    }
}
