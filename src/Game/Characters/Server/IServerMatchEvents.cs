/*
 * Match-level hooks for map restart and rotation, gametype support checks, vote execution, and
 * body queue slot copy and removal.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Its first five members have the same signatures as the map members of IGameRulesHost.
    /// </summary>
    public interface IServerMatchEvents
    {
        void MapRestart();
        void NextMap();
        bool HasNextMap { get; }
        bool DoesMapSupportGametype(string? mapName, Jk2Gametype gametype);
        void ExecuteVote(string? command, string? argument);
        void BodyQueueCopy(int index, in BodyQueueEntry body, string? model);
        void BodyQueueRemove(int index);
    }
}
