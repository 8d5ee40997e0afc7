/*
 * Reached behaviours for movers and trains; None is 0, so an unset field of this type reads as
 * None.
 */
namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public enum EntityReached
    {
        None,
        Reached_BinaryMover,
        Reached_Train,
    }
}
