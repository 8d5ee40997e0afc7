using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.GametypeManagement
{
    /// <summary>
    /// Standardverhalten aller Spielmodi: haelt Definition und Serverkonfiguration aus
    /// <see cref="Initialize"/>.
    /// </summary>
    public abstract class BaseGametype : IGametype
    {
        public abstract string GametypeId { get; }
        public GametypeDefinition Definition { get; private set; }
        public ServerConfiguration ServerConfig { get; private set; }

        /// <summary>
        /// Team modes are those from GT_TEAM on, as the match view counts them; false before
        /// Initialize.
        /// </summary>
        public virtual bool IsTeamGame => Definition != null && Definition.jk2Gametype >= (int)Jk2Gametype.GT_TEAM;

        public virtual void Initialize(GametypeDefinition definition, ServerConfiguration serverConfig)
        {
            Definition = definition;
            ServerConfig = serverConfig;
        }
    }
}
