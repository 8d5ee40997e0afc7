/*
 * Value-type record of a voice's entity, channel, category, sequence and playing state.
 */
namespace Synotia.JediArena.Runtime.SoundManagement
{
    internal struct SoundVoice
    {
        public int entityNumber;
        public SoundChannel channel;
        public SoundCategory category;

        public int sequence;

        public bool isPlaying;
    }
}
