namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The in-match application, built from its own model, view and controller.
    /// </summary>
    public class GameApplication : BaseApplication<GameModel, GameView, GameController>
    {
        /// <summary>
        /// Set after base.Awake, so Instance stays null until this object has awakened.
        /// </summary>
        internal static GameApplication Instance { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
        }
    }
}
