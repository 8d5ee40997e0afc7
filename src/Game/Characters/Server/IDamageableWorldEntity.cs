/*
 * Read-only view of a world entity: number, a takes-damage flag, health, in-use flag and origin.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IDamageableWorldEntity
    {
        int EntityNumber { get; }
        bool TakesDamage { get; }
        int Health { get; }
        bool IsInUse { get; }
        Vector3 Origin { get; }
    }
}
