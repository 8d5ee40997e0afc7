/*
 * A player for combat tests that keeps nothing but its PlayerState and entity number: health is
 * ps.stats[0], the eye sits 0.9 above ps.origin, the team is TEAM_FREE, it always reports being in
 * use, it never yields a command or a saber blade, and every send, score and sync call does
 * nothing.
 */
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Runtime.Tests
{
    /// <summary>A server player with only a player state, for the combat systems' tests.</summary>
    sealed class FakePlayer : IServerPlayer
    {
        public FakePlayer(int number) => EntityNumber = number;
        public int EntityNumber { get; private set; }
        public PlayerState ps { get; } = new PlayerState();
        public PlayerCommand LastCommand => default;
        /// <summary>
        /// Health is read from the first stat slot, so a test sets health by writing ps.stats[0].
        /// </summary>
        public int Health => ps.stats[0];
        public Jk2Team Team => Jk2Team.TEAM_FREE;
        public bool IsInUse => true;
        public Vector3 EyePosition => ps.origin + Vector3.up * 0.9f;
        public string PlayerName => "p" + EntityNumber;
        public string RequestedForcePowers => null;
        public bool IsMovementLocked => false;
        public bool IsLocalClient => false;
        public int Score => 0;
        public void DropClient(string reason) { }
        /// <summary>
        /// The command queue is always empty, so the server loop receives no input from this
        /// player.
        /// </summary>
        public bool TryDequeueCommand(out PlayerCommand command) { command = default; return false; }
        public void PublishState() { }
        /// <summary>
        /// Renumbering also changes PlayerName, which is built from EntityNumber.
        /// </summary>
        public void AssignEntityNumber(int entityNumber) => EntityNumber = entityNumber;
        public void AcceptCommand(in PlayerCommand command) { }
        public void SyncBody(Vector3 mins, Vector3 maxs, bool isSolid) { }
        public void AdvancePose(int deltaMs) { }
        /// <summary>
        /// Always reports no blade, so saber traces find nothing on this player.
        /// </summary>
        public bool TryGetBlade(out Vector3 basePoint, out Vector3 direction) { basePoint = direction = default; return false; }
        public void SendEntityEvent(EntityEvent entityEvent, int parameter, bool includeOwner) { }
        public void SendSound(string soundPath) { }
        public void SendTrackedSound(int channel, string soundPath) { }
        public void SendMuteTrackedSound(int channel) { }
        public void SendPrint(string message, bool isCenterPrint) { }
        public void SendHitConfirmation(int damage) { }
        public void AddScore(int delta) { }
        public void AddDeath() { }
        public void ResetScore() { }
        public void PublishUserinfo(in ClientUserinfo userinfo) { }
        public void RespawnAtNextSpawnPoint() { }
    }
}
