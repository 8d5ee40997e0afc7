/*
 * Hit-location codes used in combat. HL_NONE is 0, and each named location counts up from
 * HL_FOOT_RT at 1. HL_MAX is 23, one past the last location, HL_GENERIC6.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum CombatHitLocation
    {
        HL_NONE = 0,
        HL_FOOT_RT = 1,
        HL_FOOT_LT,
        HL_LEG_RT,
        HL_LEG_LT,
        HL_WAIST,
        HL_BACK_RT,
        HL_BACK_LT,
        HL_BACK,
        HL_CHEST_RT,
        HL_CHEST_LT,
        HL_CHEST,
        HL_ARM_RT,
        HL_ARM_LT,
        HL_HAND_RT,
        HL_HAND_LT,
        HL_HEAD,
        HL_GENERIC1,
        HL_GENERIC2,
        HL_GENERIC3,
        HL_GENERIC4,
        HL_GENERIC5,
        HL_GENERIC6,
        HL_MAX
    }
}
