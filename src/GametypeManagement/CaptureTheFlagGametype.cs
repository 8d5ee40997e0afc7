namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Capture the Flag: Holt die feindliche Flagge und bringt sie zur eigenen nach Hause.
    /// </summary>
    public class CaptureTheFlagGametype : BaseGametype
    {
        /// <summary>
        /// Registry key in GametypeFactory; changing it changes which id selects this mode.
        /// </summary>
        public const string k_GametypeId = "ctf";

        public override string GametypeId => k_GametypeId;
    }
}
