/*
 * Selects a missile's death behavior; None is 0, the default value.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum MissileDie
    {
        None,
        laserTrapDelayedExplode,
        DetPackDie
    }
}
