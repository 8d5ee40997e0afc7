/*
 * Sprite types drawn on characters: a force push and three glow or flash kinds.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    internal enum SpriteKind
    {
        ForcePush,
        RedGlow,
        YellowGlow,
        LightningFlash
    }
}
