/*
 * Combat-side events the server raises: temporary entity events, sounds and effects, saber entity
 * updates, kill and text broadcasts, and debug lines and boxes.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IServerCombatEvents
    {
        void TempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int parameter);
        void PlaySoundAtPosition(Vector3 origin, string? soundPath);
        void PlayEffect(string? effectName, Vector3 origin, Vector3 direction);
        /// <summary>
        /// Unlike ISaberCombatHost, this identifies a saber by entity and owner numbers plus
        /// position and angles, not by a SaberEntity object.
        /// </summary>
        void UpdateSaberEntity(int entityNumber, int ownerNumber, Vector3 origin, Vector3 angles);
        void RemoveSaberEntity(int entityNumber);
        void BroadcastObituary(string? killerName, string? victimName, MeansOfDeath meansOfDeath);
        void BroadcastPrint(string? message, bool isCenterPrint);
        void TestLine(Vector3 start, Vector3 end, int color, int time);
        void TestBox(Vector3 mins, Vector3 maxs, int color, int time);
    }
}
