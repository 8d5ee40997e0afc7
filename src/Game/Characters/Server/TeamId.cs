/*
 * Two team identifiers; TeamOne is 0 and so is the default.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum TeamId
    {
        TeamOne,
        TeamTwo
    }
}
