/*
 * Selects a missile's touch behavior; None is 0, the default value.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum MissileTouch
    {
        None,
        touch_NULL,
        touchLaserTrap,
        charge_stick
    }
}
