/*
 * Internal callback contract that takes the requested skin name as a string.
 */
namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    internal interface IPlayerSkinChangeHandler
    {
        void OnSkinChangeRequested(string skinName);
    }
}
