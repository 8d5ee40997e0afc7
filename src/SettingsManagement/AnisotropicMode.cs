/*
 * Anisotropic filtering levels: Off at 0, then 2x, 4x, 8x and 16x.
 */
namespace Synotia.JediArena.Runtime.SettingsManagement
{
    public enum AnisotropicMode
    {
        Off,
        X2,
        X4,
        X8,
        X16,
    }
}
