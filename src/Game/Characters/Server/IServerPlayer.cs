/*
 * Server-side view of one connected player. It extends ICombatEntity with identity, queued input,
 * state publishing, body and pose sync, blade lookup, per-player events, sounds and prints, and
 * score and death counters.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IServerPlayer : ICombatEntity
    {
        string? PlayerName { get; }
        string? RequestedForcePowers { get; }
        bool IsMovementLocked { get; }
        bool IsLocalClient { get; }

        void DropClient(string? reason);
        int Score { get; }
        bool TryDequeueCommand(out PlayerCommand command);
        void PublishState();
        void AssignEntityNumber(int entityNumber);
        /// <summary>
        /// The command comes by readonly reference, so the struct is not copied.
        /// </summary>
        void AcceptCommand(in PlayerCommand command);
        void SyncBody(Vector3 mins, Vector3 maxs, bool isSolid);
        void AdvancePose(int deltaMs);
        /// <summary>
        /// Gives the same output as ISaberBladeSource.TryGetBlade, but for this player only, so no
        /// entity argument is needed.
        /// </summary>
        bool TryGetBlade(out Vector3 basePoint, out Vector3 direction);
        void SendEntityEvent(EntityEvent entityEvent, int parameter, bool includeOwner);
        void SendSound(string? soundPath);
        void SendTrackedSound(int channel, string? soundPath);
        void SendMuteTrackedSound(int channel);
        void SendPrint(string? message, bool isCenterPrint);
        void SendHitConfirmation(int damage);
        void AddScore(int delta);
        void AddDeath();
        void ResetScore();
        void PublishUserinfo(in ClientUserinfo userinfo);
        void RespawnAtNextSpawnPoint();
    }
}
