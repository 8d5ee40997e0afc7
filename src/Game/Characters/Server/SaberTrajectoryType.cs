/*
 * Trajectory kinds with gapped values 0, 2 and 5, so 1, 3 and 4 name nothing.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum SaberTrajectoryType
    {
        TR_STATIONARY,
        TR_LINEAR = 2,
        TR_GRAVITY = 5
    }
}
