/*
 * Game modes numbered from GT_FFA at 0; GT_MAX_GAME_TYPE is 9, the count of modes before it.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum Jk2Gametype
    {
        GT_FFA,
        GT_HOLOCRON,
        GT_JEDIMASTER,
        GT_TOURNAMENT,
        GT_SINGLE_PLAYER,
        GT_TEAM,
        GT_SAGA,
        GT_CTF,
        GT_CTY,
        GT_MAX_GAME_TYPE
    }
}
