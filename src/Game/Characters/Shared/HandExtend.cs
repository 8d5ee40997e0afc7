/*
 * Hand extend actions numbered 0 to 10; HANDEXTEND_NONE is 0, so a default value means no action.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum HandExtend
    {
        HANDEXTEND_NONE,
        HANDEXTEND_FORCEPUSH,
        HANDEXTEND_FORCEPULL,
        HANDEXTEND_FORCEGRIP,
        HANDEXTEND_SABERPULL,
        HANDEXTEND_CHOKE,
        HANDEXTEND_WEAPONREADY,
        HANDEXTEND_DODGE,
        HANDEXTEND_KNOCKDOWN,
        HANDEXTEND_DUELCHALLENGE,
        HANDEXTEND_TAUNT
    }
}
