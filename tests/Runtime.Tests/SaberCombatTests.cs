/*
 * Exercises the server-side saber combat system against a hand-built world. World implements the
 * combat world, saber host and blade source interfaces: it keeps players in a list, takes damage
 * off stats[0], counts removed thrown sabers and returns the blade directions the test sets for
 * each player. Setup starts the game to get the character tables, builds SaberCombatSystem with
 * Random(1) so its rolls repeat, and spawns two players. The tests advance World.Time by 50
 * between position updates or entity runs, then read health and player-state fields.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The server's saber rules with two players in an empty world: swings, blocks, the blade toggle and the thrown saber.</summary>
    public class SaberCombatTests
    {
        /// <summary>A world of player boxes only, which also serves as the saber host and hands out blades set by the test.</summary>
        internal class World : ICombatWorld, ISaberCombatHost, ISaberBladeSource
        {
            public readonly List<ICombatEntity> Players = new List<ICombatEntity>();
            public readonly Dictionary<ICombatEntity, Vector3> Blades = new Dictionary<ICombatEntity, Vector3>();
            public int Removed;
            /// <summary>
            /// Game time, starting at 1000 and advanced by the tests between saber updates.
            /// </summary>
            public int Time { get; set; } = 1000;
            public Jk2Gametype Gametype => Jk2Gametype.GT_FFA;
            public bool FriendlyFire => false;
            public IReadOnlyList<ICombatEntity> Entities => Players;
            /// <summary>
            /// Numbers outside the player list give null.
            /// </summary>
            public ICombatEntity GetEntity(int n) => n >= 0 && n < Players.Count ? Players[n] : null;

            /// <summary>
            /// Sweeps the box against every player's box and keeps the nearest hit, skipping the
            /// pass entity; the mask is ignored, and a miss returns fraction 1 at end.
            /// </summary>
            public virtual PmoveTrace Trace(Vector3 start, Vector3 mins, Vector3 maxs, Vector3 end, int pass, int mask)
            {
                PmoveTrace best = new PmoveTrace { fraction = 1f, endpos = end, entityNum = 1023 };
                foreach (ICombatEntity p in Players)
                {
                    PmoveTrace tr = SaberMath.TraceBox(start, mins, maxs, end, p.ps.origin, CombatClientState.PlayerMins, CombatClientState.PlayerMaxs);
                    if (p.EntityNumber != pass && tr.fraction < best.fraction)
                    {
                        best = tr;
                        best.entityNum = p.EntityNumber;
                    }
                }
                return best;
            }

            /// <summary>
            /// Only stats[0] is lowered; there is no armour, death or knockback.
            /// </summary>
            public void Damage(in DamageRequest request) => request.target.ps.stats[0] -= request.damage;
            public void AddEvent(ICombatEntity entity, EntityEvent entityEvent, int parameter) { }
            public void PlaySound(ICombatEntity entity, string soundPath) { }
            public void PlayEffect(string effectName, Vector3 origin, Vector3 direction) { }
            /// <summary>
            /// Every point is treated as visible to every other.
            /// </summary>
            public bool InPVS(Vector3 point1, Vector3 point2) => true;
            public void TempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int eventParm) { }
            public void PlaySoundAtPosition(Vector3 origin, string soundPath) { }
            public SaberEntity Updated;
            /// <summary>
            /// Keeps the last saber passed in, and removals (537) only bump the counter the
            /// thrown-saber test checks.
            /// </summary>
            public void UpdateSaberEntity(SaberEntity saber) => Updated = saber;
            public void RemoveSaberEntity(SaberEntity saber) => Removed++;
            public bool DamageWorldEntity(int n, ICombatEntity attacker, Vector3 direction, Vector3 point, int damage, MeansOfDeath mod) => false;
            public void TestLine(Vector3 start, Vector3 end, int color, int time) { }

            /// <summary>
            /// The blade base is fixed 0.5 up and 0.3 along +z from the origin; with no direction
            /// set for the player it returns false, so that player has no blade.
            /// </summary>
            public bool TryGetBlade(ICombatEntity entity, out Vector3 basePoint, out Vector3 direction)
            {
                basePoint = entity.ps.origin + new Vector3(0f, 0.5f, 0.3f);
                return Blades.TryGetValue(entity, out direction);
            }
        }

        /// <summary>
        /// Each player gets 100 in stats[0], the saber as weapon and saber anim level 1.
        /// </summary>
        static FakePlayer SaberPlayer(int number, float z, float yaw)
        {
            var player = new FakePlayer(number);
            player.ps.origin = new Vector3(0f, 0f, z);
            player.ps.viewangles = new Vector3(0f, yaw, 0f);
            player.ps.stats[0] = 100;
            player.ps.weapon = (int)Jk2Weapon.WP_SABER;
            player.ps.fd.saberAnimLevel = 1;
            return player;
        }

        World m_World;
        SaberCombatSystem m_Sabers;
        FakePlayer m_Attacker;
        FakePlayer m_Target;

        /// <summary>The attacker at the origin faces +z; the target stands 0.9 m in front of it with the given yaw.</summary>
        void Setup(float targetYaw)
        {
            Game.Start();
            CharacterTables tables = ServiceLocator.Get<CharacterTables>();
            m_World = new World();
            m_Sabers = new SaberCombatSystem(m_World, tables.SaberMoves, tables.Animations, new SaberRules(), m_World, m_World, new System.Random(1));
            m_Attacker = SaberPlayer(0, 0f, 0f);
            m_Target = SaberPlayer(1, 0.9f, targetYaw);
            m_World.Players.Add(m_Attacker);
            m_World.Players.Add(m_Target);
            m_Sabers.ClientSpawn(m_Attacker);
            m_Sabers.ClientSpawn(m_Target);
        }

        /// <summary>The attacker's blade swings from its left to straight ahead, through the target's body.</summary>
        void Swing()
        {
            m_Attacker.ps.saberMove = (int)SaberMove.LS_A_L2R;
            m_World.Blades[m_Attacker] = Vector3.left;
            m_Sabers.SaberPositionUpdate(m_Attacker, default);
            m_World.Time += 50;
            m_World.Blades[m_Attacker] = Vector3.forward;
            m_Sabers.SaberPositionUpdate(m_Attacker, default);
        }

        [Fact]
        public void ASwingThroughABodyDamagesItOnceButNotWithTheBladeOff()
        {
            Setup(0f);
            Swing();
            // One swing costs 25, from 100 to 75, even though the blade passes through on both
            // updates.
            Assert.Equal(75, m_Target.Health);

            // With the saber holstered, a second swing leaves health at 75.
            m_Sabers.ToggleSaber(m_Attacker);
            Assert.True(m_Attacker.ps.saberHolstered);
            Swing();
            Assert.Equal(75, m_Target.Health);
        }

        [Fact]
        public void ADefenderBlocksASwingFromTheFrontButNotFromBehind()
        {
            foreach (float yaw in new[] { 180f, 0f })
            {
                // Setup runs for each yaw, so both passes start from fresh players and a fresh
                // world.
                Setup(yaw);
                m_Target.ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERDEFEND] = 1;
                m_Target.ps.saberMove = (int)SaberMove.LS_READY;
                m_Target.ps.saberBlocking = (int)SaberBlockType.BLK_WIDE;
                Swing();
                bool isFacing = yaw == 180f;
                Assert.Equal(isFacing ? 100 : 75, m_Target.Health);
                // A block from the front leaves health at 100 and bounces the attacker's attack;
                // from behind, the hit lands and nothing is blocked.
                Assert.Equal(isFacing ? (int)SaberBlockedType.BLOCKED_ATK_BOUNCE : 0, m_Attacker.ps.saberBlocked);
            }
        }

        [Fact]
        public void AThrownSaberFliesOutAndReturnsToItsOwner()
        {
            Setup(0f);
            // The target is removed so the thrown saber hits no one on its way.
            m_World.Players.Remove(m_Target);
            PlayerState ps = m_Attacker.ps;
            ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERTHROW] = 1;
            ps.saberInFlight = true;
            // Setting saberInFlight with throw level 1 makes the next position update launch a
            // saber entity and clear saberCanThrow.
            m_Sabers.SaberPositionUpdate(m_Attacker, default);
            ThrownSaber saber = m_Sabers.GetSaberEntity(ps.saberEntityNum);
            Assert.True(saber.inuse);
            Assert.False(ps.saberCanThrow);

            float farthest = 0f;
            // At most 100 frames of 50 time units, stopping once the saber is back with its owner.
            for (int frame = 0; frame < 100 && ps.saberInFlight; frame++)
            {
                m_World.Time += 50;
                m_Sabers.RunSaberEntities();
                farthest = Mathf.Max(farthest, saber.currentOrigin.z);
            }

            Assert.False(ps.saberInFlight);
            Assert.False(saber.inuse);
            Assert.Equal(1, m_World.Removed);
            // Back at its owner, the entity is freed, removed once, and it flew 6 to 7.5 along +z.
            Assert.InRange(farthest, 6f, 7.5f);
        }

        [Fact]
        public void TheSharedSaberRollCoversBothEnds()
        {
            var seen = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < 200; i++)
                seen.Add(SaberBgHelpers.Q_irand(0, 1));
            Assert.Equal(new[] { 0, 1 }, new System.Collections.Generic.SortedSet<int>(seen));
            for (int i = 0; i < 200; i++)
                Assert.InRange(SaberBgHelpers.Q_irand(3, 5), 3, 5);
        }
    }
}
