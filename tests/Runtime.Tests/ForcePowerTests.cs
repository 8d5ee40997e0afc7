/*
 * Drives the server-side force power system against a two-player test world and checks point
 * costs, regeneration, push, grip and heal. Each test calls Arena.Start, which loads the power
 * table from the JSON data file, builds a ForcePowerSystem with the Arena as both world and host,
 * and joins a caster and a target. Powers fire either at once through ExecuteGenericCommand or
 * frame by frame through Arena.Frames, which sends each player a command stamped with the
 * advancing Arena.Time. Damage and SetHealth write straight into stats[0].
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    public class ForcePowerTests
    {
        // Levels in enum order after "rank-side-": heal, jump, speed, push, pull, trick, grip, ...
        const string k_Light = "7-1-313300000000000000";
        /// <summary>
        /// The target's string; by the digit order above it holds jump and grip at level 1 and the
        /// other listed powers at 0, which is why the grip test casts with it.
        /// </summary>
        const string k_Dark = "7-2-010000100000000000";

        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own Arena, with entity
        /// numbers and Time starting fresh.
        /// </summary>
        readonly Arena m_Arena = new Arena();

        [Fact]
        public void UsingAPowerCostsItsPointsWhichComeBackOverTimeAndALevelZeroPowerCannotBeUsed()
        {
            var (caster, target) = m_Arena.Start(k_Light);
            m_Arena.Force.ExecuteGenericCommand(caster, (int)GenericCommand.GENCMD_FORCE_SPEED);
            // From the same k_Light start, speed leaves 50 where push leaves 80 and heal 75.
            Assert.Equal(50, caster.ps.fd.forcePower);
            // Speed stays on as the bit of forcePowersActive at its ForcePower value.
            Assert.NotEqual(0, caster.ps.fd.forcePowersActive & (1 << (int)ForcePower.FP_SPEED));

            // One point per g_forceRegenTime (200 ms).
            m_Arena.Frames(5, 200, caster, 0);
            // Five frames of 200 ms add 1000 ms of Time, so 1000 / 200 = 5 points and 50 becomes
            // 55.
            Assert.Equal(55, caster.ps.fd.forcePower);

            // Pull is at level 0 in this configuration.
            m_Arena.Force.ExecuteGenericCommand(caster, (int)GenericCommand.GENCMD_FORCE_PULL);
            Assert.Equal(55, caster.ps.fd.forcePower);
            // Nothing happened: no points spent and the target is still at rest.
            Assert.Equal(Vector3.zero, target.ps.velocity);
        }

        [Fact]
        public void PushMovesATargetAwayAndCreditsTheCasterForItsFall()
        {
            var (caster, target) = m_Arena.Start(k_Light);
            m_Arena.Force.ExecuteGenericCommand(caster, (int)GenericCommand.GENCMD_FORCE_THROW);
            // The target stands 2 m along +z and the caster faces +z, so away from the caster
            // means a positive z velocity.
            Assert.True(target.ps.velocity.z > 0f);
            // otherKiller names the entity credited if the pushed target then dies from its fall.
            Assert.Equal(caster.EntityNumber, target.ps.otherKiller);
            Assert.Equal(80, caster.ps.fd.forcePower);
        }

        [Fact]
        public void GripDamagesOverTimeAndLetsGoWhenThePointsRunOut()
        {
            var (caster, target) = m_Arena.Start(k_Dark);
            // Twelve 100 ms frames with only the caster holding the grip button, 1.2 s in all,
            // enough for grip to take hold and deal damage.
            m_Arena.Frames(12, 100, caster, CommandButtons.BUTTON_FORCEGRIP);
            Assert.NotEqual(0, caster.ps.fd.forcePowersActive & (1 << (int)ForcePower.FP_GRIP));
            Assert.Equal((int)PlayerMoveType.PM_FREEZE, target.ps.forceGripChangeMovetype);
            Assert.True(target.Health < 100);

            // The pool is emptied by hand, and health is read afterwards, so any damage during the
            // next 20 frames would fail the last assert.
            caster.ps.fd.forcePower = 0;
            int health = target.Health;
            m_Arena.Frames(20, 100, caster, CommandButtons.BUTTON_FORCEGRIP);
            // With no points grip drops, the target's movetype override goes back to 0 and no more
            // damage is dealt.
            Assert.Equal(0, caster.ps.fd.forcePowersActive & (1 << (int)ForcePower.FP_GRIP));
            Assert.Equal(0, target.ps.forceGripChangeMovetype);
            Assert.Equal(health, target.Health);
        }

        [Fact]
        public void HealRaisesHealthUpToTheCapAndCostsNothingAtFullHealth()
        {
            var (caster, _) = m_Arena.Start(k_Light);
            // Health is set straight to 90 so that the heal's gain is cut off at 100.
            caster.ps.stats[0] = 90;
            m_Arena.Force.ExecuteGenericCommand(caster, (int)GenericCommand.GENCMD_FORCE_HEAL);
            Assert.Equal(100, caster.Health);
            Assert.Equal(75, caster.ps.fd.forcePower);

            m_Arena.Force.ExecuteGenericCommand(caster, (int)GenericCommand.GENCMD_FORCE_HEAL);
            // At full health the second heal is refused and the pool stays at 75.
            Assert.Equal(75, caster.ps.fd.forcePower);
        }

        /// <summary>A world of two players two metres apart, the caster facing the target.</summary>
        sealed class Arena : ICombatWorld, IForceHost
        {
            /// <summary>
            /// An entity's number is its index here: Join passes Count before Add, and GetEntity
            /// returns null outside that range.
            /// </summary>
            readonly List<ICombatEntity> m_Entities = new List<ICombatEntity>();
            public ForcePowerSystem Force;

            /// <summary>
            /// Builds a fresh ForcePowerSystem on every call; Force must be set before Join, which
            /// uses it to store each player's power string.
            /// </summary>
            public (FakePlayer caster, FakePlayer target) Start(string casterPowers)
            {
                string json = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Data/JK2_ForcePowers.json"));
                Force = new ForcePowerSystem(this, new ForcePowerTable(JsonConvert.DeserializeObject<ForcePowerDefinitionFile>(json)), this, new ForceRules());
                // The caster joins first and so is entity 0; the target is entity 1, 2 m along +z
                // and turned 180 degrees to face the caster.
                var caster = Join(casterPowers, Vector3.zero, 0f);
                var target = Join(k_Dark, new Vector3(0f, 0f, 2f), 180f);
                return (caster, target);
            }

            FakePlayer Join(string powers, Vector3 origin, float yaw)
            {
                var player = new FakePlayer(m_Entities.Count);
                player.ps.origin = origin;
                player.ps.viewangles = new Vector3(0f, yaw, 0f);
                player.ps.stats[0] = player.ps.stats[8] = 100;
                m_Entities.Add(player);
                // The power string is stored before the two init calls, which run in this order.
                Force.GetClientState(player).forcePowers = powers;
                Force.InitForcePowers(player);
                Force.SpawnInitForcePowers(player);
                return player;
            }

            public void Frames(int count, int ms, FakePlayer caster, int buttons)
            {
                for (int i = 0; i < count; i++)
                {
                    // Time moves before the commands, so each frame's commands carry the new time,
                    // and regeneration is measured by these steps.
                    Time += ms;
                    foreach (FakePlayer player in m_Entities)
                    {
                        // Only the caster gets the buttons; the target sends empty commands so it
                        // still runs its own force update each frame.
                        var command = new PlayerCommand { serverTime = Time, buttons = player == caster ? buttons : 0 };
                        Force.ForcePowersUpdate(player, in command);
                    }
                }
            }

            public int Time { get; private set; }
            public Jk2Gametype Gametype => Jk2Gametype.GT_FFA;
            public bool FriendlyFire => false;
            public IReadOnlyList<ICombatEntity> Entities => m_Entities;
            public ICombatEntity GetEntity(int n) => n >= 0 && n < m_Entities.Count ? m_Entities[n] : null;
            /// <summary>
            /// Every trace comes back with fraction 1, reaching its end unhindered.
            /// </summary>
            public PmoveTrace Trace(Vector3 start, Vector3 mins, Vector3 maxs, Vector3 end, int pass, int mask) => new PmoveTrace { fraction = 1f, endpos = end, entityNum = 1023 };
            /// <summary>
            /// Damage subtracts straight from stats[0], with no armor or death handling.
            /// </summary>
            public void Damage(in DamageRequest request) => request.target.ps.stats[0] -= request.damage;
            public void AddEvent(ICombatEntity entity, EntityEvent entityEvent, int parameter) { }
            public void PlaySound(ICombatEntity entity, string soundPath) { }
            public void PlayEffect(string effectName, Vector3 origin, Vector3 direction) { }
            public void SetHealth(ICombatEntity entity, int health) => entity.ps.stats[0] = health;
            /// <summary>
            /// Every pair of points counts as visible.
            /// </summary>
            public bool InPVS(Vector3 a, Vector3 b) => true;
            /// <summary>
            /// A box 0.8 m wide on x and z, from 0.6 m below the origin to 1 m above it.
            /// </summary>
            public void GetAbsBounds(ICombatEntity entity, out Vector3 absmin, out Vector3 absmax)
            {
                absmin = entity.ps.origin + new Vector3(-0.4f, -0.6f, -0.4f);
                absmax = entity.ps.origin + new Vector3(0.4f, 1f, 0.4f);
            }
            public void PlayTrackedSound(ICombatEntity entity, ForceTrackChannel channel, string soundPath) { }
            public void MuteTrackedSound(ICombatEntity entity, ForceTrackChannel channel) { }
            public void PlayEntitySound(ICombatEntity entity, string soundPath) { }
            public void TossClientWeapon(ICombatEntity entity, Vector3 direction, float speed) { }
            public void ForceThrowDoors(ICombatEntity self, Vector3 forward, float radius, bool pull, int aimed) { }
            public void SendForceRank(ICombatEntity entity, int maxRank, bool showForceMenu, Jk2Team team) { }
            public void MoveToSpectator(ICombatEntity entity) { }
        }

    }
}
