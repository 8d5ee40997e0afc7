namespace Synotia.JediArena.Runtime
{
    /// <summary>Ja- (true) bzw. Nein-Stimme im laufenden Vote.</summary>
    internal class CastVoteRequestedEvent : AppEvent
    {
        /// <summary>
        /// True is a yes vote and false a no vote. A default instance votes no.
        /// </summary>
        public bool isYes;
    }
}
