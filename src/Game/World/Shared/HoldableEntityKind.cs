/*
 * Byte-sized holdable kind: None at 0, then Shield and Sentry.
 */
namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    public enum HoldableEntityKind : byte
    {
        None = 0,
        Shield,
        Sentry,
    }
}
