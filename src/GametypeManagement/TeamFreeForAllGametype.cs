namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Team FFA: Teams treten gegeneinander an. Der Scoring-Algorithmus ist identisch
    /// mit FreeForAll.
    /// </summary>
    public class TeamFreeForAllGametype : BaseGametype
    {
        /// <summary>
        /// Registry key in GametypeFactory; changing it changes which id selects this mode.
        /// </summary>
        public const string k_GametypeId = "tffa";

        public override string GametypeId => k_GametypeId;
    }
}
