/*
 * Skin status values: Undefined at 0, then Loading and Success, followed by failures for a missing
 * skin, parse errors, a missing prefab or shader file, invalid input, no assigner found and a
 * generic error.
 */
namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    public enum PlayerSkinStatus
    {
        Undefined,
        Loading,
        Success,
        SkinNotFound,
        ModelNameParseError,
        PrefabNotFound,
        ShaderFileParseError,
        ShaderFileNotFound,
        InvalidSkinDefinition,
        NoAssignerFound,
        InvalidSkinName,
        GenericError,
    }
}
