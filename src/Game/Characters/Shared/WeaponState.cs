/*
 * Weapon states from WEAPON_READY at 0 through raising, dropping, firing, two charging states and
 * idle.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum WeaponState
    {
        WEAPON_READY,
        WEAPON_RAISING,
        WEAPON_DROPPING,
        WEAPON_FIRING,
        WEAPON_CHARGING,
        WEAPON_CHARGING_ALT,
        WEAPON_IDLE
    }
}
