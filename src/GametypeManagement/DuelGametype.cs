namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Duel: 1-gegen-1. Nutzt das Standardverhalten von <see cref="BaseGametype"/>.
    /// </summary>
    public class DuelGametype : BaseGametype
    {
        /// <summary>
        /// Registry key in GametypeFactory; changing it changes which id selects this mode.
        /// </summary>
        public const string k_GametypeId = "duel";

        public override string GametypeId => k_GametypeId;
    }
}
