/*
 * Shader families for map surfaces: Lit, Glass, Water, Unlit and Hidden.
 */
namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    public enum MapSurfaceShaderKind
    {
        Lit,
        Glass,
        Water,
        Unlit,
        Hidden,
    }
}
