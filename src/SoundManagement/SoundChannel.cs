/*
 * Sound channels with fixed values; Auto is zero, so unset fields read as Auto.
 */
namespace Synotia.JediArena.Runtime.SoundManagement
{
    public enum SoundChannel
    {
        Auto = 0,
        Local = 1,
        Weapon = 2,
        Voice = 3,
        Item = 4,
        Body = 5,
        LocalSound = 6,
        Announcer = 7,
    }
}
