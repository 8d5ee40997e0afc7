/*
 * Base class for the skin manager's states. Each subclass must implement Enter and Exit.
 */
using Synotia.JediArena.Runtime.Core;

namespace Synotia.JediArena.Runtime.PlayerSkinManagement
{
    /// <summary>
    /// Basis-Zustand für alle PlayerSkin-States
    /// </summary>
    public abstract class PlayerSkinState : State<PlayerSkinManager>
    {
        public abstract override void Enter();
        public abstract override void Exit();

        /// <summary>
        /// By default, load success and failure callbacks do nothing, so a state that ignores them
        /// need not override them.
        /// </summary>
        public virtual void OnSkinLoadSuccess() { }
        public virtual void OnSkinLoadFailure(string error, PlayerSkinStatus status) { }
    }
}
