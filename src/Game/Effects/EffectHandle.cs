/*
 * Wraps a looping-effect id; the default id of 0 marks an invalid handle.
 */
namespace Synotia.JediArena.Runtime.Game.Effects
{
    public readonly struct EffectHandle
    {
        internal readonly int Id;

        internal EffectHandle(int id)
        {
            Id = id;
        }

        public bool IsValid => Id > 0;
    }
}
