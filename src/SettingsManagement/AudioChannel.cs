/*
 * Audio channels numbered 0 to 3: Master, Sfx, Music and Ui.
 */
namespace Synotia.JediArena.Runtime.SettingsManagement
{
    public enum AudioChannel
    {
        Master,
        Sfx,
        Music,
        Ui,
    }
}
