using System.Collections.Generic;
using System.Linq;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.Management.MapManagement;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The match: the map's world, and (MatchTests.2.cs) the round flow on a dedicated server.</summary>
    public partial class MatchTests
    {
        static readonly int s_BrushMask = LayerMask.GetMask("BrushCollision");

        [Fact]
        public void TheArenaLoadsPhaseByPhaseIntoBrushCollidersTheWorldBindsAndSpawnPoints()
        {
            Game.Start();
            var loader = new MapLoader();
            var phases = new List<MapLoadPhase>();
            foreach (MapLoadPhase phase in loader.Load("arena"))
            {
                phases.Add(phase);
                Game.Frames(1);
            }

            Assert.Equal(new[] { MapLoadPhase.Started, MapLoadPhase.PrefabLoaded, MapLoadPhase.Instantiated,
                MapLoadPhase.CollidersApplied, MapLoadPhase.TexturesApplied, MapLoadPhase.SkyboxApplied,
                MapLoadPhase.LightsApplied, MapLoadPhase.SpawnPointsReady, MapLoadPhase.Complete }, phases);
            // The floor brush's top is y 0; the west wall's inner face is x -10.
            Assert.True(Physics.Raycast(new Vector3(5f, 0.6096f, 5f), Vector3.down, out RaycastHit floor, 5f, s_BrushMask));
            Assert.Equal(0f, floor.point.y, 3);
            Assert.True(Physics.Raycast(new Vector3(0f, 1f, 0f), Vector3.left, out RaycastHit wall, 20f, s_BrushMask));
            Assert.Equal(-10f, wall.point.x, 3);
            Assert.Equal(4, ServerPlayerSpawnPoints.Instance.TotalCount);
            Assert.Equal(2, ServerPlayerSpawnPoints.Instance.GetTeamSpots(TeamId.TeamOne).Count);

            // The floor entity (sub-model 1) binds to its brush collider; no stand-in box is made.
            WorldEntityBodies.Current.Bind(64, 1, 0, Vector3.zero, new Vector3(-10f, -0.5f, -10f), new Vector3(10f, 0f, 10f), true);
            Assert.Equal(64, floor.collider.GetComponent<EntityNumberMarker>().EntityNumber);
            Assert.Null(GameObject.Find("EntityBody_64"));

            // An unknown map fails after the old world is gone.
            Assert.Equal(new[] { MapLoadPhase.Started, MapLoadPhase.Failed }, loader.Load("nosuch").ToArray());
            Game.Frames(1);
            Assert.False(Physics.Raycast(new Vector3(5f, 0.6096f, 5f), Vector3.down, 5f, s_BrushMask));
            Assert.Null(loader.Current);
        }
    }
}
