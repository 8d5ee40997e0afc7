namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    /// <summary>
    /// Teilmenge eines <c>entityState_t</c> für die Gegenstands-Logik. Die
    /// <c>CanItemBeGrabbed</c>-Funktion aus <c>bg_misc.c</c> ist netzwerk- und
    /// konfigurationsfrei; der Server übergibt die Werte aus seinem echten
    /// <c>entityState_t</c>.
    /// </summary>
    public readonly struct ItemEntityState
    {
        /// <summary>
        /// This is an ItemTable index. CanItemBeGrabbed accepts only 1 … NumItems − 1.
        /// </summary>
        public readonly int modelindex;
        /// <summary>
        /// The flag check reads a nonzero value as a dropped flag.
        /// </summary>
        public readonly int modelindex2;
        public readonly int eFlags;
        public readonly int generic1;
        public readonly int powerups;

        /// <summary>
        /// Values are copied without checks. Validation happens in CanItemBeGrabbed.
        /// </summary>
        public ItemEntityState(int modelindex, int modelindex2, int eFlags, int generic1, int powerups)
        {
            this.modelindex = modelindex;
            this.modelindex2 = modelindex2;
            this.eFlags = eFlags;
            this.generic1 = generic1;
            this.powerups = powerups;
        }
    }
}
