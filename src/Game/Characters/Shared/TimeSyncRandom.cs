namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// TimeSync_Random / Q_rand / Q_random / irand_timesync. The seed is
    /// pm.cmd.serverTime, which is advanced in place.
    /// </summary>
    public static class TimeSyncRandom
    {
        private const int k_Multiplier = 69069;
        private const int k_RandomMask = 0xFFFF;
        private const float k_RandomRange = 65536f;

        /// <summary>
        /// Q_rand(int* seed): *seed = 69069 * *seed + 1; returns *seed
        /// (the NEW seed). int32 wraparound, in place.
        /// </summary>
        public static int Q_rand(ref int seed)
        {
            // Wraps only in an unchecked context; under checked arithmetic this line would throw
            // OverflowException.
            seed = (k_Multiplier * seed) + 1; // implicit int32 wraparound, like C
            return seed;
        }

        /// <summary>
        /// Q_random: ((Q_rand(seed) &amp; 0xffff) /
        /// (float)0x10000). Advances <paramref name="seed"/> in place.
        /// </summary>
        public static float Q_random(ref int seed)
        {
            // The low 16 bits divided by 65536 give a value in [0, 1); the largest possible result
            // is 65535/65536.
            return (Q_rand(ref seed) & k_RandomMask) / k_RandomRange;
        }

        /// <summary>
        /// irand_timesync: seeded from and advancing pm.cmd.serverTime;
        /// result clamped to [val1, val2].
        /// </summary>
        public static int irand_timesync(PmoveContext pm, int val1, int val2)
        {
            // Each call advances pm.cmd.serverTime itself. Both later random values and the
            // command's time therefore depend on how many calls ran and in what order.
            float random = Q_random(ref pm.cmd.serverTime);
            // The -1 and +1 cancel. With val1 = 2, val2 = 5 and random = 0.5, the expression is
            // (int)3.5 = 3; for non-negative results the cast truncates toward zero.
            int result = (int)(val1 - 1 + random * (val2 - val1) + 1);

            // The clamps keep the result inside [val1, val2] whatever the float rounding produced.
            if (result < val1)
            {
                result = val1;
            }

            if (result > val2)
            {
                result = val2;
            }

            return result;
        }
    }
}
