/*
 * Weapon identifiers from WP_NONE at 0 to WP_TURRET at 15; WP_NUM_WEAPONS is 16, the count of
 * entries before it, and equals Jk2Constants.MAX_WEAPONS.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum Jk2Weapon
    {
        WP_NONE,
        WP_STUN_BATON,
        WP_SABER,
        WP_BRYAR_PISTOL,
        WP_BLASTER,
        WP_DISRUPTOR,
        WP_BOWCASTER,
        WP_REPEATER,
        WP_DEMP2,
        WP_FLECHETTE,
        WP_ROCKET_LAUNCHER,
        WP_THERMAL,
        WP_TRIP_MINE,
        WP_DET_PACK,
        WP_EMPLACED_GUN,
        WP_TURRET,
        WP_NUM_WEAPONS
    }
}
