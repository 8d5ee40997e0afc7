/*
 * These tests drive PmoveRunner with 8 ms commands over BoxColliders on the BrushCollision layer,
 * then check the player state's origin, velocity, ground entity and view height, and the events
 * each step raised. Each movement test calls Start first, which builds a floor and a standing
 * player. Run then feeds commands whose serverTime follows the state's own commandTime. One test
 * uses PlayerAngles alone to check how the legs' yaw follows the view.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The movement step through PmoveRunner over brush boxes, as the server and the predicting client run it, and the legs' turn that the client draws.</summary>
    public class PlayerMovementTests
    {
        /// <summary>
        /// Every command's serverTime is this many milliseconds past commandTime, so Run(125) spans
        /// one second of movement.
        /// </summary>
        const int k_Msec = 8;
        /// <summary>
        /// Origin height for a player resting on the floor top at y = 0. StandingOnTheFloorStaysPut
        /// asserts that the steps leave it exactly here.
        /// </summary>
        static readonly float s_StandY = Jk2Units.ToMeters(24f) + 0.002f;

        PmoveRunner m_Runner;
        /// <summary>
        /// The same state is mutated by every Run call in a test. xUnit builds a new class instance
        /// for each test, so tests do not share it.
        /// </summary>
        readonly PlayerState m_Ps = new PlayerState();

        /// <summary>A floor whose top is y = 0 and a player standing on it at the origin, facing +z.</summary>
        void Start()
        {
            // Game.Start runs before the CharacterTables are taken from the ServiceLocator.
            Game.Start();
            CharacterTables tables = ServiceLocator.Get<CharacterTables>();
            m_Runner = new PmoveRunner(new UnityPmoveWorld(), tables.Animations, tables.SaberMoves, tables.Weapons);
            // A 20 m square, 1 m thick floor whose top is y = 0.
            Box(new Vector3(-10f, -1f, -10f), new Vector3(10f, 0f, 10f));
            m_Ps.origin = new Vector3(0f, s_StandY, 0f);
            // The ground starts unset; the first step has to find the floor, which the tests then
            // see as ENTITYNUM_WORLD.
            m_Ps.groundEntityNum = Jk2Constants.ENTITYNUM_NONE;
            m_Ps.stats[(int)StatIndex.STAT_HEALTH] = 100;
            m_Ps.gravity = Jk2Constants.DEFAULT_GRAVITY;
            m_Ps.speed = 250;
            m_Runner.SetClient(0, m_Ps);
        }

        static BoxCollider Box(Vector3 min, Vector3 max)
        {
            var brush = new GameObject("brush") { layer = LayerMask.NameToLayer("BrushCollision") };
            // The box is centred between its corners and sized to span them: the floor is centred
            // at (0, -0.5, 0) with size (20, 1, 20).
            brush.transform.position = (min + max) * 0.5f;
            var box = brush.AddComponent<BoxCollider>();
            box.size = max - min;
            return box;
        }

        /// <summary>Runs commands of 8 ms and returns the events they raised.</summary>
        List<EntityEvent> Run(int commands, sbyte forward = 0, sbyte up = 0)
        {
            var events = new List<EntityEvent>();
            for (int i = 0; i < commands; i++)
            {
                // serverTime is derived from the state's commandTime, so each command continues
                // from wherever the previous step left the player.
                var cmd = new PlayerCommand { serverTime = m_Ps.commandTime + k_Msec, forwardmove = forward, upmove = up };
                m_Runner.Run(m_Ps, in cmd, Jk2Gametype.GT_FFA, false);
                // Events are gathered after every command, so the returned list covers all
                // commands in order.
                foreach (PmoveEvent e in m_Runner.Context.events)
                    events.Add(e.entityEvent);
            }
            return events;
        }

        [Fact]
        public void StandingOnTheFloorStaysPut()
        {
            Start();
            Assert.Empty(Run(100));
            Assert.Equal(new Vector3(0f, s_StandY, 0f), m_Ps.origin);
            Assert.Equal(Jk2Constants.ENTITYNUM_WORLD, m_Ps.groundEntityNum);
        }

        [Fact]
        public void ForwardInputAcceleratesUpToTheSpeed()
        {
            Start();
            Run(5, forward: 127);
            float early = m_Ps.velocity.z;
            // After five commands (40 ms), the player is moving forward but is still well below
            // full speed.
            Assert.InRange(early, 0.1f, Jk2Units.ToMeters(200f));

            Run(120, forward: 127);
            // After 125 commands in total (one second), forward speed has settled at the 250 set
            // in Start.
            Assert.InRange(Jk2Units.ToQuakeUnits(m_Ps.velocity.z), 248f, 251f);
            Assert.True(m_Ps.origin.z > 4f);
            Assert.Equal(s_StandY, m_Ps.origin.y, 3);

            Run(100);
            // With no input, friction brings the velocity all the way to zero.
            Assert.Equal(Vector3.zero, m_Ps.velocity);
        }

        [Fact]
        public void AJumpLeavesTheGroundAndLands()
        {
            Start();
            Assert.Contains(EntityEvent.EV_JUMP, Run(1, up: 127));
            Assert.Equal(Jk2Constants.ENTITYNUM_NONE, m_Ps.groundEntityNum);

            float top = 0f;
            var landing = new List<EntityEvent>();
            // Stepping stops at most after 200 commands (1.6 s), or as soon as a ground entity is
            // set again. The jump button stays held the whole time.
            for (int i = 0; i < 200 && m_Ps.groundEntityNum == Jk2Constants.ENTITYNUM_NONE; i++)
            {
                landing = Run(1, up: 127);
                top = Mathf.Max(top, m_Ps.origin.y - s_StandY);
            }

            // 225 units/s against 800 units/s² rise 225² / 1600 = 31.6 units.
            Assert.InRange(Jk2Units.ToQuakeUnits(top), 29f, 34f);
            Assert.Equal(Jk2Constants.ENTITYNUM_WORLD, m_Ps.groundEntityNum);
            Assert.Contains(EntityEvent.EV_FALL, landing);
            Assert.Equal(s_StandY, m_Ps.origin.y, 2);

            // The button held since the jump does not jump again.
            Run(20, up: 127);
            Assert.Equal(Jk2Constants.ENTITYNUM_WORLD, m_Ps.groundEntityNum);
        }

        [Fact]
        public void AWallStopsTheMove()
        {
            Start();
            // A 3 m high wall spanning z = 2 to 2.5, straight ahead of the player.
            Box(new Vector3(-10f, 0f, 2f), new Vector3(10f, 3f, 2.5f));
            Run(250, forward: 127);
            // Half the player's width. The origin must stop within 2 cm short of the wall face
            // minus this.
            float half = Jk2Units.ToMeters(15f);
            Assert.InRange(m_Ps.origin.z, 2f - half - 0.02f, 2f - half);
            Assert.Equal(s_StandY, m_Ps.origin.y, 3);
            Assert.Equal(0f, m_Ps.velocity.z, 2);
        }

        [Fact]
        public void AStepIsClimbedButNotAHigherOne()
        {
            Start();
            // A 16-unit step covering x up to 0.5. Both boxes start at z = 1.
            Box(new Vector3(-10f, 0f, 1f), new Vector3(0.5f, Jk2Units.ToMeters(16f), 8f));
            // A 24-unit block beside it, covering x from 0.5. Here the player at x = 2 stays on
            // the floor, short of z = 1.
            Box(new Vector3(0.5f, 0f, 1f), new Vector3(10f, Jk2Units.ToMeters(24f), 8f));
            Run(80, forward: 127);
            Assert.True(m_Ps.origin.z > 1.5f);
            Assert.Equal(s_StandY + Jk2Units.ToMeters(16f), m_Ps.origin.y, 2);

            m_Ps.origin = new Vector3(2f, s_StandY, 0f);
            m_Ps.velocity = Vector3.zero;
            Run(80, forward: 127);
            Assert.True(m_Ps.origin.z < 1f);
            Assert.Equal(s_StandY, m_Ps.origin.y, 2);
        }

        [Fact]
        public void AStandingPlayersLegsKeepTheirYawUntilTheViewTurnsPastTheTolerance()
        {
            // PlayerAngles needs no runner or world, so Start is not called.
            var angles = new PlayerAngles();
            angles.Reset(Vector3.zero);
            var input = new PlayerAnglesInput
            {
                viewAngles = new Vector3(0f, 20f, 0f), isOnGround = true, frametime = 50f, weapon = (int)Jk2Weapon.WP_BRYAR_PISTOL,
                legsAnim = (int)Jk2Anim.BOTH_STAND1, torsoAnim = (int)Jk2Anim.BOTH_STAND1,
            };
            angles.Update(in input);
            // A 20-degree turn is inside the tolerance, so the legs keep yaw 0.
            Assert.Equal(0f, angles.LegsAngles.y);

            // 60 degrees is past the legs' 40: they swing 50 ms * 2 * 0.3 = 30 degrees toward the view.
            input.viewAngles.y = 60f;
            angles.Update(in input);
            Assert.Equal(30f, angles.LegsAngles.y, 1);
        }

        [Fact]
        public void CrouchLowersTheViewHeightAndStandsOnlyWhereTheBoxFits()
        {
            Start();
            // A negative upmove crouches on the first command. Both the view height and the box
            // top drop.
            Run(1, up: -127);
            Assert.Equal(Jk2Constants.CROUCH_VIEWHEIGHT, m_Ps.viewheight);
            Assert.Equal(Jk2Units.ToMeters(Jk2Constants.CROUCH_MAXS_2), m_Runner.Context.maxs.y, 4);

            // A ceiling 50 units above the floor leaves room for the crouched top (40) but not the standing one (64).
            BoxCollider ceiling = Box(new Vector3(-10f, Jk2Units.ToMeters(50f), -10f), new Vector3(10f, 2f, 10f));
            Run(5);
            Assert.Equal(Jk2Constants.CROUCH_VIEWHEIGHT, m_Ps.viewheight);

            // Disabling the collider removes the ceiling, and one command is enough to stand back
            // up.
            ceiling.enabled = false;
            Run(1);
            Assert.Equal(Jk2Constants.DEFAULT_VIEWHEIGHT, m_Ps.viewheight);
            Assert.Equal(Jk2Units.ToMeters(Jk2Constants.DEFAULT_MAXS_2), m_Runner.Context.maxs.y, 4);
        }
    }
}
