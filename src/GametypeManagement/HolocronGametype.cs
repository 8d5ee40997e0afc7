namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Holocron: Spielmodus rund um Holocrons. Nutzt das Standardverhalten von
    /// <see cref="BaseGametype"/>.
    /// </summary>
    public class HolocronGametype : BaseGametype
    {
        /// <summary>
        /// Registry key in GametypeFactory; changing it changes which id selects this mode.
        /// </summary>
        public const string k_GametypeId = "holocron";

        public override string GametypeId => k_GametypeId;
    }
}
