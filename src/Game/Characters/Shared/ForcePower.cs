/*
 * Force power indices. FP_FIRST and FP_HEAL are both 0, so NUM_FORCE_POWERS is 18, the count of
 * powers, which suits use as an array length.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum ForcePower
    {
        FP_FIRST = 0,
        FP_HEAL = 0,
        FP_LEVITATION,
        FP_SPEED,
        FP_PUSH,
        FP_PULL,
        FP_TELEPATHY,
        FP_GRIP,
        FP_LIGHTNING,
        FP_RAGE,
        FP_PROTECT,
        FP_ABSORB,
        FP_TEAM_HEAL,
        FP_TEAM_FORCE,
        FP_DRAIN,
        FP_SEE,
        FP_SABERATTACK,
        FP_SABERDEFEND,
        FP_SABERTHROW,
        NUM_FORCE_POWERS
    }
}
