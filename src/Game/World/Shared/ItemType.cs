/*
 * Item categories from IT_BAD at 0 through weapon, ammo, armor, health, powerup, holdable,
 * persistant powerup and team.
 */
namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    public enum ItemType
    {
        IT_BAD,
        IT_WEAPON,
        IT_AMMO,
        IT_ARMOR,
        IT_HEALTH,
        IT_POWERUP,
        IT_HOLDABLE,
        IT_PERSISTANT_POWERUP,
        IT_TEAM
    }
}
