/*
 * Services the game rules need from the hosting server: the clock and current gametype, text to
 * clients, per-client spawn, death, body copy and intermission steps, and map restart, rotation
 * and voting.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IGameRulesHost
    {
        int Time { get; }

        Jk2Gametype Gametype { get; }

        /// <summary>
        /// Leaving out isCenterPrint sends an ordinary print, because it defaults to false.
        /// </summary>
        void SendServerCommand(int clientNum, string? message, bool isCenterPrint = false);

        bool ClientSpawn(GameRulesClient client);

        void ClientUserinfoChanged(GameRulesClient client);

        void Respawn(GameRulesClient client);

        void PlayerDie(GameRulesClient client, int health);

        void CopyToBodyQue(GameRulesClient client);

        void MoveClientToIntermission(GameRulesClient client);

        void MapRestart();

        void NextMap();

        bool HasNextMap { get; }

        bool DoesMapSupportGametype(string? mapName, Jk2Gametype gametype);

        void ExecuteVote(string? command, string? argument);
    }
}
