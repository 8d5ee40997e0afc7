using UnityEngine.InputSystem;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// One row of the match scoreboard:
    /// <list type="bullet">
    /// <item><description><c>name</c> is the player's display name.</description></item>
    /// <item><description><c>score</c> and <c>ping</c> are shown as received.</description></item>
    /// <item><description><c>time</c> is in seconds.</description></item>
    /// <item><description><c>team</c> is the player's <c>Jk2Team</c>.</description></item>
    /// <item><description><c>isLocal</c> marks the local player's row.</description></item>
    /// <item><description><c>isAlive</c> tells whether the player is currently alive.</description></item>
    /// </list>
    /// </summary>
    internal readonly struct ScoreboardEntry
    {
        /// <summary>
        /// Nothing here checks for null, so a row may carry a null name.
        /// </summary>
        public readonly string name;
        public readonly int score;
        public readonly int ping;
        public readonly int time;
        public readonly Jk2Team team;
        public readonly bool isLocal;
        public readonly bool isAlive;

        /// <summary>
        /// Every field is readonly and set only here, so a row never changes once built; to update
        /// a player, build a new entry.
        /// </summary>
        public ScoreboardEntry(string name, int score, int ping, int time, Jk2Team team, bool isLocal, bool isAlive)
        {
            this.name = name;
            this.score = score;
            this.ping = ping;
            this.time = time;
            this.team = team;
            this.isLocal = isLocal;
            this.isAlive = isAlive;
        }
    }
}
