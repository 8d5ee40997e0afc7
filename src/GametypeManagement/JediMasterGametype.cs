namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Jedi Master: Nutzt das Standardverhalten von <see cref="BaseGametype"/>.
    /// </summary>
    public class JediMasterGametype : BaseGametype
    {
        /// <summary>
        /// Registry key in GametypeFactory; changing it changes which id selects this mode.
        /// </summary>
        public const string k_GametypeId = "jedimaster";

        public override string GametypeId => k_GametypeId;
    }
}
