/*
 * Kinds of CTF event message, numbered 0 to 4 and sent through ITeamGameHost.SendCtfMessage.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public enum CtfMessage
    {
        CTFMESSAGE_FRAGGED_FLAG_CARRIER,
        CTFMESSAGE_FLAG_RETURNED,
        CTFMESSAGE_PLAYER_RETURNED_FLAG,
        CTFMESSAGE_PLAYER_CAPTURED_FLAG,
        CTFMESSAGE_PLAYER_GOT_FLAG
    }
}
