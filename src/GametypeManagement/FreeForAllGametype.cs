namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Free For All: Jeder gegen jeden. Nutzt das reine <see cref="BaseGametype"/>-Verhalten.
    /// </summary>
    public class FreeForAllGametype : BaseGametype
    {
        /// <summary>
        /// Registry key in GametypeFactory, and the mode Create uses for any unknown id.
        /// </summary>
        public const string k_GametypeId = "ffa";

        public override string GametypeId => k_GametypeId;
    }
}
