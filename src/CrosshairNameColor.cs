/*
 * Color categories for a crosshair target's name: hostile, either team, or untargetable.
 */
namespace Synotia.JediArena.Runtime
{
    internal enum CrosshairNameColor
    {
        Hostile,
        RedTeam,
        BlueTeam,
        Untargetable,
    }
}
