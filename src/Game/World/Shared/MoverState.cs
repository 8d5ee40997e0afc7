/*
 * Mover state: two end positions and the two directions of travel between them.
 */
namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    public enum MoverState
    {
        MOVER_POS1,
        MOVER_POS2,
        MOVER_1TO2,
        MOVER_2TO1
    }
}
