/*
 * Reasons an item use failed, numbered 1 to 4; no member is 0.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum ItemUseFail
    {
        SENTRY_NOROOM = 1,
        SENTRY_ALREADYPLACED = 2,
        SHIELD_NOROOM = 3,
        SEEKER_ALREADYDEPLOYED = 4
    }
}
