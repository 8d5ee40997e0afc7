/*
 * Main menu sections: Servers, Player, Force and Options.
 */
namespace Synotia.JediArena.Runtime
{
    internal enum MainMenuSection
    {
        Servers,
        Player,
        Force,
        Options,
    }
}
