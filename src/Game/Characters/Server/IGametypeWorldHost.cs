/*
 * Entity-level hooks that a concrete gametype world gives to flag and item code. They cover flag
 * pickup, dropped-item and flag upkeep keyed by giTag, flag return, contents queries, client
 * messages and names, spawn protection and a thrown saber's motion.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>Entity-level item and flag callbacks supplied by the concrete gametype world.</summary>
    public interface IGametypeWorldHost
    {
        int MaxHolocronCarry { get; }

        /// <summary>
        /// ent is passed by readonly reference, so the struct is not copied and cannot be changed
        /// through it.
        /// </summary>
        int PickupTeam(in FlagEntityInfo ent, ICombatEntity other, Jk2Team team);

        void CheckDroppedItem(int giTag);

        void DroppedFlagThink(int giTag);

        void FreeFlagEntity(int giTag);

        void ReturnFlag(Jk2Team team);

        int PointContents(Vector3 point);

        void SendServerCommand(int clientNum, string? message, bool isCenterPrint);

        string? GetNetname(ICombatEntity ent);

        void GiveSpawnInvulnerability(ICombatEntity ent);

        bool TryGetFlyingSaber(ICombatEntity owner, out Vector3 trBase, out Vector3 trDelta, out Vector3 currentOrigin);
    }
}
