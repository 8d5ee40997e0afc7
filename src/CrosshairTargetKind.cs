/*
 * What the crosshair rests on: nothing, a hostile, an ally, or an untargetable target.
 */
namespace Synotia.JediArena.Runtime
{
    internal enum CrosshairTargetKind
    {
        None,
        Hostile,
        Ally,
        Untargetable,
    }
}
