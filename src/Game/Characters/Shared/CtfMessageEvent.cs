/*
 * Packs a CTF message, a client number and a team into one int as separate 8-bit fields, and
 * unpacks them again.
 */
using Synotia.JediArena.Runtime.Game;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// EV_CTFMESSAGE-Parameter: Nachricht, Client und Team bit-gepackt
    /// in einen einzigen int-Wert.
    /// </summary>
    public static class CtfMessageEvent
    {
        public const int k_None = -1;

        const int k_ClientShift = 8;
        const int k_TeamShift = 16;
        const int k_FieldMask = 0xFF;

        /// <summary>
        /// Client and team are stored plus one so that -1 fits as 0. For example, client 3, team 1
        /// and message value 2 pack to 2 | 4&lt;&lt;8 | 2&lt;&lt;16 = 132098, and Unpack returns 3,
        /// 1 and 2.
        /// </summary>
        public static int Pack(int clientNum, int team, CtfMessage message) =>
            (int)message
            | (clientNum + 1) << k_ClientShift
            | (team + 1) << k_TeamShift;

        public static void Unpack(int parameter, out int clientNum, out int team, out CtfMessage message)
        {
            message = (CtfMessage)(parameter & k_FieldMask);
            clientNum = ((parameter >> k_ClientShift) & k_FieldMask) - 1;
            team = ((parameter >> k_TeamShift) & k_FieldMask) - 1;
        }
    }
}
