/*
 * Saber block width, numbered 0 to 2: none, tight or wide.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum SaberBlockType
    {
        BLK_NO,
        BLK_TIGHT,
        BLK_WIDE
    }
}
