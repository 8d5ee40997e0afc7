/*
 * Numbers of generic player commands, set explicitly from 1 to 20 with no gaps. No member is 0, so
 * a default GenericCommand matches none of them.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum GenericCommand
    {
        /// <summary>
        /// Because the values are explicit, reordering the members does not change their numbers.
        /// </summary>
        GENCMD_SABERSWITCH = 1,
        GENCMD_ENGAGE_DUEL = 2,
        GENCMD_FORCE_HEAL = 3,
        GENCMD_FORCE_SPEED = 4,
        GENCMD_FORCE_THROW = 5,
        GENCMD_FORCE_PULL = 6,
        GENCMD_FORCE_DISTRACT = 7,
        GENCMD_FORCE_RAGE = 8,
        GENCMD_FORCE_PROTECT = 9,
        GENCMD_FORCE_ABSORB = 10,
        GENCMD_FORCE_HEALOTHER = 11,
        GENCMD_FORCE_FORCEPOWEROTHER = 12,
        GENCMD_FORCE_SEEING = 13,
        GENCMD_USE_SEEKER = 14,
        GENCMD_USE_FIELD = 15,
        GENCMD_USE_BACTA = 16,
        GENCMD_USE_ELECTROBINOCULARS = 17,
        GENCMD_ZOOM = 18,
        GENCMD_USE_SENTRY = 19,
        GENCMD_SABERATTACKCYCLE = 20
    }
}
