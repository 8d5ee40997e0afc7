/*
 * Sound categories; General is zero, the default for unset fields.
 */
namespace Synotia.JediArena.Runtime.SoundManagement
{
    public enum SoundCategory
    {
        General,
        Footstep,
        Impact,
    }
}
