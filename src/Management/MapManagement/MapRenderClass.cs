/*
 * Render classes for map surfaces, from Opaque at 0 to NoDraw at 7.
 */
namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    public enum MapRenderClass
    {
        Opaque,
        AlphaTest,
        AlphaBlend,
        Additive,
        Filter,
        Glass,
        Sky,
        NoDraw,
    }
}
