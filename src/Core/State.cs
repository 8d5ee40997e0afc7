/*
 * Abstract state holding a settable manager reference, with Enter and Exit for subclasses to
 * implement.
 */
namespace Synotia.JediArena.Runtime.Core
{
    public abstract class State<TManager>
    {
        public TManager Manager { get; set; }

        public abstract void Enter();
        public abstract void Exit();
    }
}
