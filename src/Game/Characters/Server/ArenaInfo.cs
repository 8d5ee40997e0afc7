/*
 * Turns a map's type string into a bit mask of the gametypes it supports, and tests one gametype
 * against that mask. GetMapTypeBits scans the string for each keyword with an ordinal,
 * case-sensitive substring search and ORs in that keyword's bit. DoesTypeSupportGametype then
 * checks the bit at position gametype.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    using System;
    using Synotia.JediArena.Runtime.Game.Characters.Shared;

    internal static class ArenaInfo
    {
        private const string k_Ffa = "ffa";
        private const string k_Holocron = "holocron";
        private const string k_JediMaster = "jedimaster";
        private const string k_Duel = "duel";
        private const string k_Saga = "saga";
        private const string k_Ctf = "ctf";
        private const string k_Cty = "cty";

        private const int k_FfaBit = 1;
        private const int k_HolocronBit = 2;
        private const int k_JediMasterBit = 4;
        private const int k_DuelBit = 8;
        private const int k_TeamBit = 32;
        private const int k_SagaBit = 64;
        private const int k_CtfBit = 128;
        private const int k_CtyBit = 256;

        internal static int GetMapTypeBits(string type)
        {
            // A missing or empty type counts as free-for-all only, giving mask 1.
            if (string.IsNullOrEmpty(type))
            {
                return k_FfaBit;
            }

            var bits = 0;
            if (Contains(type, k_Ffa))
            {
                // The ffa keyword sets two bits, so such a map also passes for the gametype whose
                // value is 5.
                bits |= k_FfaBit;
                bits |= k_TeamBit;
            }

            if (Contains(type, k_Holocron))
            {
                bits |= k_HolocronBit;
            }

            if (Contains(type, k_JediMaster))
            {
                bits |= k_JediMasterBit;
            }

            if (Contains(type, k_Duel))
            {
                bits |= k_DuelBit;
            }

            if (Contains(type, k_Saga))
            {
                bits |= k_SagaBit;
            }

            if (Contains(type, k_Ctf))
            {
                bits |= k_CtfBit;
            }

            if (Contains(type, k_Cty))
            {
                bits |= k_CtyBit;
            }

            return bits;
        }

        internal static bool DoesTypeSupportGametype(string type, Jk2Gametype gametype)
        {
            // Example: type "ffa duel" gives 1|32|8 = 41. A gametype with value 3 tests 1 << 3 = 8
            // and passes, while value 1 tests 2 and fails.
            return (GetMapTypeBits(type) & (1 << (int)gametype)) != 0;
        }

        private static bool Contains(string type, string word)
        {
            // This is a substring match, so "ctfx" also counts as containing "ctf".
            return type.IndexOf(word, StringComparison.Ordinal) >= 0;
        }
    }
}
