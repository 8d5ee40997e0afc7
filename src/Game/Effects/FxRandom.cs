namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// The random source of one effect system. Every call draws, so the order of calls decides
    /// the values each caller gets.
    /// </summary>
    public sealed class FxRandom
    {
        private readonly System.Random m_Random = new System.Random();

        /// <summary>0 up to, not including, 1.</summary>
        public float random()
        {
            return (float)m_Random.NextDouble();
        }

        /// <summary>-1 up to, not including, 1.</summary>
        public float crandom()
        {
            return 2f * (random() - 0.5f);
        }

        /// <summary>min to max, both included: irand(1, 6) is a die. max below min gives min.</summary>
        public int irand(int min, int max)
        {
            if (max <= min)
            {
                return min;
            }

            return min + m_Random.Next(max - min + 1);
        }

        /// <summary>
        /// -1 to 1 from a caller-held seed, which advances by one step per call, so the same seed
        /// gives the same sequence: a bolt keeps its shape from frame to frame.
        /// </summary>
        public static float Q_crandom(ref int seed)
        {
            seed = unchecked(69069 * seed + 1);
            return (seed & 0x7fff) / (float)0x7fff * 2f - 1f;
        }
    }
}
