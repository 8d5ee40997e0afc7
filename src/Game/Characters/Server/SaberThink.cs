/*
 * Selects a saber's think behavior; SaberUpdateSelf is 0, so it is the default.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public enum SaberThink
    {
        SaberUpdateSelf,
        SaberFirstThrown,
        SaberBackToOwner,
        FreeEntity
    }
}
