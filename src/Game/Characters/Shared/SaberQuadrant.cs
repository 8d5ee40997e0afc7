namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// Q_NUM_QUADS is 8, sized for one entry per quadrant.
    /// </summary>
    public enum SaberQuadrant
    {
        Q_BR,
        Q_R,
        Q_TR,
        Q_T,
        Q_TL,
        Q_L,
        Q_BL,
        Q_B,
        Q_NUM_QUADS,		// useful storing arrays of data about a single player's saber
    }
}
