/*
 * Texture origin, System or Custom; System is zero, the default.
 */
namespace Synotia.JediArena.Runtime.TextureManagement
{
    public enum TextureSource
    {
        System,

        Custom,
    }
}
