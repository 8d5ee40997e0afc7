/*
 * Holdable items; HI_NUM_HOLDABLE is 7, the count of entries before it.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum Holdable
    {
        HI_NONE,
        HI_SEEKER,
        HI_SHIELD,
        HI_MEDPAC,
        HI_DATAPAD,
        HI_BINOCULARS,
        HI_SENTRY_GUN,
        HI_NUM_HOLDABLE
    }
}
