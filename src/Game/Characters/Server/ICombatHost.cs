/*
 * Two interfaces that combat code uses to reach the game. ICombatHost reports whether intermission
 * is queued or active and returns clients by rank. It also receives obituaries, shield hits and
 * kills. ICombatWorld supplies the clock, gametype, friendly-fire rule and entity list. It offers
 * entity lookup, traces, damage dispatch, and entity event, sound and effect output.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface ICombatHost
    {
        bool IsIntermissionQueued { get; }
        bool IsIntermission { get; }

        int GetSortedClient(int rank);
        void BroadcastObituary(ICombatEntity victim, int killerEntityNumber, Shared.MeansOfDeath meansOfDeath, bool wasJediMaster);
        void ShieldHit(ICombatEntity target, UnityEngine.Vector3 direction, int absorbed);
        /// <summary>
        /// KillInfo and DamageRequest are passed as in parameters, so a callee gets read-only
        /// references.
        /// </summary>
        void OnPlayerKilled(in KillInfo killInfo);
    }
}

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface ICombatWorld
    {
        int Time { get; }
        Shared.Jk2Gametype Gametype { get; }
        bool FriendlyFire { get; }
        System.Collections.Generic.IReadOnlyList<ICombatEntity> Entities { get; }

        ICombatEntity GetEntity(int entityNumber);
        Shared.PmoveTrace Trace(UnityEngine.Vector3 start, UnityEngine.Vector3 mins, UnityEngine.Vector3 maxs, UnityEngine.Vector3 end, int passEntityNum, int contentMask);
        void Damage(in DamageRequest request);
        void AddEvent(ICombatEntity entity, Shared.EntityEvent entityEvent, int parameter);
        void PlaySound(ICombatEntity entity, string soundPath);
        void PlayEffect(string effectName, UnityEngine.Vector3 origin, UnityEngine.Vector3 direction);
    }
}
