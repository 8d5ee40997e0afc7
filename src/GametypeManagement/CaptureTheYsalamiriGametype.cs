namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Capture the Ysalamiri: Wie CTF, aber mit Ysalamiri statt Flaggen.
    /// </summary>
    public class CaptureTheYsalamiriGametype : BaseGametype
    {
        /// <summary>
        /// Registry key in GametypeFactory; changing it changes which id selects this mode.
        /// </summary>
        public const string k_GametypeId = "cty";

        public override string GametypeId => k_GametypeId;
    }
}
