/*
 * Selects a saber's touch behavior; SaberGotHit is 0, so it is the default.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum SaberTouch
    {
        SaberGotHit,
        ThrownSaberTouch
    }
}
