/*
 * Holds a snapshot of the values a HUD shows for a player (force, saber, weapon, ammo, duel and
 * holdable state) as a plain value type. Two snapshots compare field by field.
 */
using System;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
public struct PlayerHudState : IEquatable<PlayerHudState>
{
    public int forcePower;
    public int forcePowerMax;
    public int forcePowerSelected;
    public int forcePowersActive;
    public int forcePowersKnown;
    public int saberAnimLevel;
    public int saberDrawAnimLevel;
    public bool isSaberActive;
    public int weapon;
    public int ammo;
    public int ammoMax;
    public bool isRageRecovering;
    public bool isDueling;
    public int duelIndex;
    public bool isFallingToDeath;
    public int holdableItem;
    public int holdableItems;

    /// <summary>
    /// Two states are equal only when all 17 fields match.
    /// </summary>
    public readonly bool Equals(PlayerHudState other)
    {
        return forcePower == other.forcePower
               && forcePowerMax == other.forcePowerMax
               && forcePowerSelected == other.forcePowerSelected
               && forcePowersActive == other.forcePowersActive
               && forcePowersKnown == other.forcePowersKnown
               && saberAnimLevel == other.saberAnimLevel
               && saberDrawAnimLevel == other.saberDrawAnimLevel
               && isSaberActive == other.isSaberActive
               && weapon == other.weapon
               && ammo == other.ammo
               && ammoMax == other.ammoMax
               && isRageRecovering == other.isRageRecovering
               && isDueling == other.isDueling
               && duelIndex == other.duelIndex
               && isFallingToDeath == other.isFallingToDeath
               && holdableItem == other.holdableItem
               && holdableItems == other.holdableItems;
    }

    public override readonly bool Equals(object obj)
    {
        return obj is PlayerHudState other && Equals(other);
    }

    /// <summary>
    /// The hash mixes 11 of the fields, nesting a second Combine because HashCode.Combine takes at
    /// most eight values. Equal states still hash alike, since every hashed field is also compared
    /// in Equals.
    /// </summary>
    public override readonly int GetHashCode()
    {
        return HashCode.Combine(
            forcePower,
            forcePowerSelected,
            forcePowersActive,
            saberDrawAnimLevel,
            isSaberActive,
            weapon,
            ammo,
            HashCode.Combine(isRageRecovering, isDueling, duelIndex, isFallingToDeath));
    }
}
}
