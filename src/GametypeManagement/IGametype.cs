/*
 * Gametype contract that exposes an id, a definition, a server configuration and a team-game flag,
 * plus an Initialize method taking the same definition and configuration types.
 */
using Synotia.JediArena.Runtime.DataManagement;

namespace Synotia.JediArena.Runtime.GametypeManagement
{
    public interface IGametype
    {
        string GametypeId { get; }
        GametypeDefinition Definition { get; }
        ServerConfiguration ServerConfig { get; }
        bool IsTeamGame { get; }
        void Initialize(GametypeDefinition definition, ServerConfiguration serverConfig);
    }
}
