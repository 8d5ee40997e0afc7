/*
 * Tracked sound channels used by IForceHost; TRACK_CHANNEL_NONE is 50 and channels 1 to 5 are 51
 * to 55.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum ForceTrackChannel
    {
        TRACK_CHANNEL_NONE = 50,
        TRACK_CHANNEL_1,
        TRACK_CHANNEL_2,
        TRACK_CHANNEL_3,
        TRACK_CHANNEL_4,
        TRACK_CHANNEL_5
    }
}
