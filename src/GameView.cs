namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Parent of the in-match screens: the game menu, the HUD and the scoreboard, with the options
    /// and force screens the menu opens. They are looked up below it, inactive ones included.
    /// </summary>
    public class GameView : View<GameApplication>
    {
        GameMenuView m_Menu;
        MatchView m_Match;
        ScoreboardView m_Scoreboard;

        internal GameMenuView Menu => m_Menu = Find(m_Menu);
        internal MatchView Match => m_Match = Find(m_Match);
        internal ScoreboardView Scoreboard => m_Scoreboard = Find(m_Scoreboard);
    }
}
