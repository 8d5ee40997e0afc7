/*
 * Gametype team choice numbered 0 to 3: None, Red, Blue and Spectator.
 */
namespace Synotia.JediArena.Runtime.GametypeManagement
{
    public enum GametypeTeam
    {
        None,
        Red,
        Blue,
        Spectator,
    }
}
