/*
 * Host services that saber combat calls: visibility checks between two points, temporary events
 * and sounds, keeping a saber's world entity updated or removed, damaging world entities by
 * number, and debug lines.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface ISaberCombatHost
    {
        bool InPVS(Vector3 point1, Vector3 point2);
        void TempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int eventParm);
        void PlaySoundAtPosition(Vector3 origin, string? soundPath);
        void UpdateSaberEntity(SaberEntity saber);
        void RemoveSaberEntity(SaberEntity saber);
        bool DamageWorldEntity(int entityNumber, ICombatEntity attacker, Vector3 direction, Vector3 point, int damage, MeansOfDeath mod);
        void TestLine(Vector3 start, Vector3 end, int color, int time);
    }
}
