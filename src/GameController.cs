/*
 * Game-level controller bound to GameApplication; it reads the app's model and registers no event
 * listeners.
 */
using Synotia.JediArena.Runtime.Game.Networked;

namespace Synotia.JediArena.Runtime
{
    public class GameController : Controller<GameApplication>
    {
        private GameModel Model => App.Model;

        private void OnDestroy() => RemoveListeners();

        internal override void RemoveListeners()
        {
        }
    }
}
