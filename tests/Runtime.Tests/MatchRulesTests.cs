/*
 * Tests the match rules and the server-side pieces around them, each test on its own. The vote
 * test drives GameRulesSystem directly through RulesHost, a stub that records messages. The
 * console and holocron tests start a real server with Game.Start and read its state or the
 * client's screen text. The last two build their own physics or saber world: one checks where a
 * point trace starting inside a body box stops, the other follows a dead owner's saber until it is
 * cleared.
 */
using System.Collections.Generic;
using System.Linq;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.ConsoleManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The match's rules and the server console that hands settings and commands to them; the saber at point-blank range and the dead saber.</summary>
    public class MatchRulesTests
    {
        /// <summary>Keeps the messages the rules send; every other service answers as a plain server would.</summary>
        sealed class RulesHost : IGameRulesHost
        {
            /// <summary>
            /// Every SendServerCommand message lands here in order, so the vote test can count
            /// announcements and read the last reply.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// The clock never moves, so every time check in the rules sees the same moment on each
            /// call.
            /// </summary>
            public int Time => 1000;
            public Jk2Gametype Gametype => Jk2Gametype.GT_FFA;
            /// <summary>
            /// Client number and centre-print flag are dropped, so broadcasts, replies and centre
            /// prints all share one list.
            /// </summary>
            public void SendServerCommand(int clientNum, string message, bool isCenterPrint = false) => Messages.Add(message);
            /// <summary>
            /// Every spawn is reported as succeeding.
            /// </summary>
            public bool ClientSpawn(GameRulesClient client) => true;
            public void ClientUserinfoChanged(GameRulesClient client) { }
            public void Respawn(GameRulesClient client) { }
            public void PlayerDie(GameRulesClient client, int health) { }
            public void CopyToBodyQue(GameRulesClient client) { }
            public void MoveClientToIntermission(GameRulesClient client) { }
            public void MapRestart() { }
            public void NextMap() { }
            public bool HasNextMap => false;
            /// <summary>
            /// Any map is accepted for any gametype.
            /// </summary>
            public bool DoesMapSupportGametype(string mapName, Jk2Gametype gametype) => true;
            public void ExecuteVote(string command, string argument) { }
        }

        [Fact]
        public void ACallerHasThreeVotesAMatch()
        {
            // InitGame must run before ClientConnect; the client is number 0 with a fresh
            // PlayerState.
            var host = new RulesHost();
            var rules = new GameRulesSystem(host, new GameRulesCvars());
            rules.InitGame(false, true);
            GameRulesClient client = rules.ClientConnect(0, new PlayerState(), false);
            // The announcement text is built from netname, which is why it is set before the first
            // vote.
            client.netname = "p0";
            // Alone, the caller's own yes passes each vote at once.
            for (int i = 0; i < 4; i++)
            {
                // The same vote is called four times; the counter, not the vote's content, decides
                // which calls are refused.
                rules.CallVote(client, "fraglimit", "11");
                // CheckVote settles the vote just called, so the next call does not find one still
                // running.
                rules.CheckVote();
            }

            // Of the four calls only three are announced; the fourth gets the maximum-votes reply,
            // which is the last message.
            Assert.Equal(3, host.Messages.Count(m => m == "p0 called a vote"));
            Assert.Equal("You have called the maximum number of votes.", host.Messages.Last());
            // After a new InitGame the same client may call again, so the per-caller count does
            // not carry into the next match.
            rules.InitGame(true, false);
            rules.CallVote(client, "fraglimit", "11");
            Assert.Equal("p0 called a vote", host.Messages.Last());
        }

        [Fact]
        public void TheConsoleHandsTheWarmupToTheRulesAndSaysNoMatchRunsBeforeOne()
        {
            Game.Start();
            // The port is set here, and the test waits until the server's game state exists and is
            // waiting for players.
            ApplicationEntryPoint.Singleton.ConnectionManager.StartServerIP("127.0.0.1", 7793);
            Game.Until(() => NetworkedGameState.Singleton != null && NetworkedGameState.Singleton.waitingForPlayers.Value);
            // A fresh listener on its own GameObject; ExecuteCommand returns the reply text, which
            // the asserts compare.
            var console = new GameObject("console").AddComponent<ServerCommandListener>();

            Assert.Equal("g_warmup set to \"8\"", console.ExecuteCommand("g_warmup 8"));
            // The echo alone is not enough: the value must also reach the cvars of the server
            // world's rules.
            Assert.Equal(8, RoundFlowStateMachine.ServerWorld.Rules.Cvars.g_warmup);
            // No player has joined, so the map commands change nothing and say so.
            Assert.Equal("No match is running.", console.ExecuteCommand("map arena"));
            Assert.Equal("No match is running.", console.ExecuteCommand("map_restart"));
            // Five frames give any map change time to take effect; the state still waiting shows
            // nothing was started.
            Game.Frames(5);
            Assert.True(NetworkedGameState.Singleton.waitingForPlayers.Value);
        }

        [Fact]
        public void AServerSwitchedToHolocronGivesForceSpeedOnlyWithItsHolocron()
        {
            // Join starts the match in ffa, then switches to holocron: a new session sets each player's powers up again.
            using var server = MapEntityTests.Join("holocron");
            // For over a second f3 is pressed every polled step; the force bar stays at 100, so
            // before the holocron that key spends nothing.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            MapEntityTests.Until(() =>
            {
                UnityEngine.StandIn.Device.Key("f3", null);
                return clock.Elapsed.TotalSeconds > 1;
            });
            Assert.Contains("#force-label \"100\"", Game.Screen);

            // Moving the player to x -2.5 makes the client show "Obtained Speed".
            MapEntityTests.Teleport(-2.5f, 0f, 0f);
            MapEntityTests.Until(() => Game.Screen.Contains("Obtained Speed"));
            // Now f3 is pressed until the force bar leaves 100, which shows the power works once
            // the holocron is held.
            MapEntityTests.Until(() =>
            {
                UnityEngine.StandIn.Device.Key("f3", null);
                return !Game.Screen.Contains("#force-label \"100\"");
            });
        }

        static void Body(int entityNumber, Vector3 origin)
        {
            // The body is a 0.76 by 1.8 by 0.76 box on the Player layer, centred on origin; at y
            // 0.9 it spans y 0 to 1.8.
            var body = new GameObject("body") { layer = LayerMask.NameToLayer("Player") };
            body.transform.position = origin;
            body.AddComponent<BoxCollider>().size = new Vector3(0.76f, 1.8f, 0.76f);
            // The marker carries the entity number that a trace reports as entityNum.
            body.AddComponent<EntityNumberMarker>().EntityNumber = entityNumber;
        }

        [Fact]
        public void APointTraceThatStartsInsideABodyStopsThereAndNamesIt()
        {
            Game.Start();
            var world = new UnityPmoveWorld();
            // Body 5 spans z 0.62 to 1.38 and body 6 spans z 2.62 to 3.38, one behind the other
            // along +z.
            Body(5, new Vector3(0f, 0.9f, 1f));
            Body(6, new Vector3(0f, 0.9f, 3f));
            // At x 0, y 1, z 1.2 this point lies inside body 5.
            Vector3 inside = new Vector3(0f, 1f, 1.2f);

            // A blade whose base is in the body next to the attacker hits that body, not the one behind it.
            PmoveTrace tr = world.Trace(inside, Vector3.zero, Vector3.zero, new Vector3(0f, 1f, 4f), 0, ContentFlags.MASK_SHOT);
            // The trace starts inside body 5 and reaches beyond it, so it is startsolid but not
            // allsolid, stops at fraction 0 and names 5.
            Assert.Equal((5, 0f, true, false), (tr.entityNum, tr.fraction, tr.startsolid, tr.allsolid));
            // Ending 0.1 m to the side, at x -0.1, still within body 5's half-width of 0.38, the
            // whole trace stays inside, so it is allsolid.
            tr = world.Trace(inside, Vector3.zero, Vector3.zero, inside + Vector3.left * 0.1f, 0, ContentFlags.MASK_SHOT);
            Assert.True(tr.allsolid);
            // The tracer's own body is passed.
            tr = world.Trace(inside, Vector3.zero, Vector3.zero, new Vector3(0f, 1f, 4f), 5, ContentFlags.MASK_SHOT);
            Assert.Equal(6, tr.entityNum);
            Assert.False(tr.startsolid);
        }

        /// <summary>The saber tests' world with a floor whose top is y = 0 instead of the player boxes.</summary>
        sealed class FloorWorld : SaberCombatTests.World
        {
            /// <summary>
            /// Pass and mask are ignored; every trace is a box trace against one 200 by 200 slab
            /// from y -1 to 0.
            /// </summary>
            public override PmoveTrace Trace(Vector3 start, Vector3 mins, Vector3 maxs, Vector3 end, int pass, int mask) =>
                SaberMath.TraceBox(start, mins, maxs, end, Vector3.zero, new Vector3(-100f, -1f, -100f), new Vector3(100f, 0f, 100f));
        }

        [Fact]
        public void ADeadOwnersThrownSaberFallsBouncesLiesAndGoesWhenTheOwnerSpawnsAgain()
        {
            Game.Start();
            CharacterTables tables = ServiceLocator.Get<CharacterTables>();
            var world = new FloorWorld();
            // The seeded Random makes each run of the saber simulation the same; the floor world
            // serves as several of the system's services.
            var sabers = new SaberCombatSystem(world, tables.SaberMoves, tables.Animations, new SaberRules(), world, world, new System.Random(1));
            var owner = new FakePlayer(0);
            world.Players.Add(owner);
            PlayerState ps = owner.ps;
            // Health 100, a saber and saber throw level 1 are set before ClientSpawn so the spawn
            // sets up a throwable saber.
            ps.stats[0] = 100;
            ps.weapon = (int)Jk2Weapon.WP_SABER;
            ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERTHROW] = 1;
            sabers.ClientSpawn(owner);
            ps.saberInFlight = true;
            // With saberInFlight set, the position update launches the saber; 100 ms and one run
            // carry it into flight.
            sabers.SaberPositionUpdate(owner, default);
            world.Time += 100;
            sabers.RunSaberEntities();

            // Health at 0 with the saber in flight: the next run removes the flying saber and
            // hands a DeadSaber to the world's update.
            ps.stats[0] = 0;
            world.Time += 50;
            sabers.RunSaberEntities();
            DeadSaber dead = Assert.IsType<DeadSaber>(world.Updated);
            Assert.Equal(1, world.Removed);
            Assert.Equal(ps.saberEntityNum, dead.ownerNum);
            // 100 frames of 50 ms give the dead saber five simulated seconds to fall and bounce.
            for (int frame = 0; frame < 100; frame++)
            {
                world.Time += 50;
                sabers.RunSaberEntities();
            }

            // Once settled, its bounce count is back to 0 and its trajectory is stationary.
            Assert.Equal((0, SaberTrajectoryType.TR_STATIONARY), (dead.bounceCount, dead.pos.trType));
            // It lies between 0.1 and 0.15 above the floor top at y 0 and stays in use while the
            // owner is dead.
            Assert.InRange(dead.currentOrigin.y, 0.1f, 0.15f);
            Assert.True(dead.inuse);

            ps.stats[0] = 100;
            // Respawning the owner is what clears it: the next run frees the dead saber, the
            // world's second removal.
            sabers.ClientSpawn(owner);
            sabers.RunSaberEntities();
            Assert.False(dead.inuse);
            Assert.Equal(2, world.Removed);
        }
    }
}
