/*
 * Player movement modes from PM_NORMAL at 0 through float, noclip, spectator, dead, freeze and two
 * intermission modes.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum PlayerMoveType
    {
        PM_NORMAL,
        PM_FLOAT,
        PM_NOCLIP,
        PM_SPECTATOR,
        PM_DEAD,
        PM_FREEZE,
        PM_INTERMISSION,
        PM_SPINTERMISSION
    }
}
