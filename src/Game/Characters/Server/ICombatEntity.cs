/*
 * Read-only view of a combatant that combat code uses: entity number, player state, last command,
 * health, team, in-use flag and eye position.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface ICombatEntity
    {
        int EntityNumber { get; }
        PlayerState ps { get; }
        PlayerCommand LastCommand { get; }
        int Health { get; }
        Jk2Team Team { get; }
        bool IsInUse { get; }
        Vector3 EyePosition { get; }
    }
}
