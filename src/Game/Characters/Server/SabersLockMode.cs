/*
 * Saber lock positions numbered 0 to 7, with LOCK_RANDOM last at 7.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum SabersLockMode
    {
        LOCK_TOP,
        LOCK_DIAG_TR,
        LOCK_DIAG_TL,
        LOCK_DIAG_BR,
        LOCK_DIAG_BL,
        LOCK_R,
        LOCK_L,
        LOCK_RANDOM
    }
}
