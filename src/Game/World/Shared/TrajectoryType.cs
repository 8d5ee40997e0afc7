/*
 * Trajectory kinds from TR_STATIONARY at 0 to TR_GRAVITY at 5.
 */
namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    public enum TrajectoryType
    {
        TR_STATIONARY,
        TR_INTERPOLATE,
        TR_LINEAR,
        TR_LINEAR_STOP,
        TR_SINE,
        TR_GRAVITY
    }
}
