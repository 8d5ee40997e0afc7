namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Fordert einen Vote an: Vote-Befehl und optionales Argument.
    /// </summary>
    internal class CallVoteRequestedEvent : AppEvent
    {
        /// <summary>
        /// The argument may stay null for commands that take none.
        /// </summary>
        public string command;
        public string argument;
    }
}
