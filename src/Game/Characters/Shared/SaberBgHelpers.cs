using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    // Saber-BG-Helpers: vorhersagbare Events und deterministischer Zufall.
    public static class SaberBgHelpers
    {
        private const uint k_RandMultiplier = 214013;
        private const uint k_RandIncrement = 2531011;
        private const uint k_RandInitialState = 1; // kein Clock-Seed, identisch auf allen Peers
        private const int k_RandMax = 0x7FFF;

        private static uint s_RandState = k_RandInitialState;

        // Merkt genau 1 Event im Ringpuffer der PlayerState vor.
        public static void AddPredictableEventToPlayerstate(EntityEvent newEvent, int eventParm, PlayerState ps)
        {
            // There are only two slots, chosen by the low bit, so a third event overwrites the one
            // written two calls earlier.
            int index = ps.eventSequence & 1;
            ps.events[index] = (int)newEvent;
            ps.eventParms[index] = eventParm;
            ps.eventSequence++;
        }

        public static int Q_irand(int value1, int value2)
        {
            // Each call advances the shared state, so peers stay in step only if they call it in
            // the same order.
            return NextRand() % (value2 - value1 + 1) + value1;
        }

        // Setzt den Zufallszustand beim Start zurueck, auch wenn Domain-Reload aus ist.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRandomState()
        {
            s_RandState = k_RandInitialState;
        }

        private static int NextRand()
        {
            // modulo-32-wrap, NICHT checked
            s_RandState = unchecked(s_RandState * k_RandMultiplier + k_RandIncrement);
            // The result takes bits 16..30 and ranges from 0 to 32767. From state 1 the next state
            // is 2745024, and 2745024 >> 16 gives 41.
            return (int)(s_RandState >> 16) & k_RandMax;
        }
    }
}
