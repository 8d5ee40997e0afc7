namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// Per-move <c>pmove_fixed / pmove_msec / numtouch / touchents /
    /// useEvent</c> state. <c>pmove_fixed</c> defaults to off and
    /// <c>pmove_msec</c> to <see cref="k_DefaultPmoveMsec"/>.
    /// </summary>
    public sealed class PmoveExtras
    {
        /// <summary>
        /// Capacity of touchents; the array is allocated once at this size and never grows.
        /// </summary>
        public const int k_MaxTouch = 32; // MAXTOUCH
        public const int k_DefaultPmoveMsec = 8;

        public bool pmove_fixed;
        public int pmove_msec = k_DefaultPmoveMsec;
        public int numtouch;
        /// <summary>
        /// Fixed at k_MaxTouch slots, so whoever fills it must keep numtouch at 32 or below;
        /// writing past slot 31 throws.
        /// </summary>
        public readonly int[] touchents = new int[k_MaxTouch];
        public int useEvent;

        internal bool doSlowFall;
    }
}
