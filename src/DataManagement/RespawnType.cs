/*
 * Respawn modes: Normal, Interval, or None, where no respawn mode is selected.
 */
namespace Synotia.JediArena.Runtime.DataManagement
{
    public enum RespawnType
    {
        Normal,
        Interval,
        None
    }
}
