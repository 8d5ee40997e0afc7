/*
 * Anti-aliasing choices: Off, FXAA, SMAA and TAA, then MSAA at 2x, 4x and 8x.
 */
namespace Synotia.JediArena.Runtime.SettingsManagement
{
    public enum AntiAliasingMode
    {
        Off,
        Fxaa,
        Smaa,
        Taa,
        Msaa2x,
        Msaa4x,
        Msaa8x,
    }
}
