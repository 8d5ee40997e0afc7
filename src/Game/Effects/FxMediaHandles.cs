namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// The registered handles of one primitive's media or sub-effects. The default value holds
    /// none and gives 0.
    /// </summary>
    internal readonly struct FxMediaHandles
    {
        private readonly int[] m_Handles;

        public FxMediaHandles(int[] handles)
        {
            m_Handles = handles;
        }

        /// <summary>One of the handles, picked at random when there are several.</summary>
        public int GetHandle(FxRandom random)
        {
            if (m_Handles == null || m_Handles.Length == 0)
            {
                return 0;
            }

            // A single handle takes no random draw.
            return m_Handles.Length == 1 ? m_Handles[0] : m_Handles[random.irand(0, m_Handles.Length - 1)];
        }
    }
}
