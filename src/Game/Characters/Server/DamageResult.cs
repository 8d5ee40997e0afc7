/*
 * Outcome of a damage call: blocked flag, knockback, armor absorbed, health taken and kill
 * details.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public struct DamageResult
    {
        public bool wasBlocked;
        public int knockback;
        public int armorAbsorbed;
        public int healthTaken;
        public bool wasKilled;
        public KillInfo kill;
    }
}
