/*
 * One player row of the scoreboard: a VisualElement holding four Label cells in the fixed order
 * name, score, ping, time. Rows are built once and refilled through Bind, which overwrites every
 * text and turns every modifier class explicitly on or off. CreateColumnHeads builds header cells
 * with the same column classes, so the heads and the rows line up.
 */
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Eine Zeile der Spielerliste: vier Spalten, die ueber alle Abschnitte hinweg fluchten.
    /// Die Klassen kommen aus HudTheme.uss.
    /// </summary>
    internal sealed class ScoreboardRowElement : VisualElement
    {
        /// <summary>
        /// The compact state has a neutral class and a ja-hud theme class, and both are toggled
        /// together. The local and dead states have only a theme class.
        /// </summary>
        private const string k_RowClass = "scoreboard-row";
        private const string k_RowCompactClass = "scoreboard-row--compact";
        private const string k_ThemeRowClass = "ja-hud-score-row";
        private const string k_ThemeRowCompactClass = "ja-hud-score-row--compact";
        // Markiert Spieler, die gerade nicht leben.
        private const string k_ThemeRowDeadClass = "ja-hud-score-row--dead";
        private const string k_ThemeRowLocalClass = "ja-row--selected";
        private const string k_CellClass = "scoreboard-cell";
        private const string k_NameCellClass = "scoreboard-cell--name";
        private const string k_ScoreCellClass = "scoreboard-cell--score";
        private const string k_PingCellClass = "scoreboard-cell--ping";
        private const string k_TimeCellClass = "scoreboard-cell--time";

        private readonly Label m_NameLabel;
        private readonly Label m_ScoreLabel;
        private readonly Label m_PingLabel;
        private readonly Label m_TimeLabel;

        internal ScoreboardRowElement()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList(k_RowClass);
            AddToClassList(k_ThemeRowClass);

            // The order of these four calls is the column order and must match the order in
            // CreateColumnHeads.
            m_NameLabel = CreateCell(this, k_NameCellClass);
            m_ScoreLabel = CreateCell(this, k_ScoreCellClass);
            m_PingLabel = CreateCell(this, k_PingCellClass);
            m_TimeLabel = CreateCell(this, k_TimeCellClass);
        }

        /// <summary>
        /// Fuellt die Zeile aus <paramref name="entry"/> und schaltet die Klassen fuer
        /// Kompaktansicht, lokalen Spieler und Gefallene.
        /// </summary>
        internal void Bind(in ScoreboardEntry entry, bool isCompact)
        {
            // Spielernamen koennen Farbcodes tragen.
            m_NameLabel.text = HudRichText.ToRichText(entry.name);
            m_ScoreLabel.text = entry.score.ToString();
            m_PingLabel.text = entry.ping.ToString();
            m_TimeLabel.text = entry.time.ToString();

            // Each class is set to true or false on every call, so a reused row keeps no state
            // from its previous player. For example, a row first bound to a dead local player and
            // then to a living remote one loses both the dead and the selected class.
            EnableInClassList(k_RowCompactClass, isCompact);
            EnableInClassList(k_ThemeRowCompactClass, isCompact);
            EnableInClassList(k_ThemeRowLocalClass, entry.isLocal);
            EnableInClassList(k_ThemeRowDeadClass, !entry.isAlive);
        }

        /// <summary>
        /// Static and takes any parent, so the same cell setup serves both the row cells and the
        /// header cells, which sit in a container that is not a row.
        /// </summary>
        private static Label CreateCell(VisualElement parent, string columnClass)
        {
            Label cell = new Label { pickingMode = PickingMode.Ignore };
            cell.AddToClassList(k_CellClass);
            cell.AddToClassList(columnClass);
            parent.Add(cell);
            return cell;
        }

        /// <summary>Kopfzeile jeder Spielertabelle - dieselben Spalten wie die Spielerzeile.</summary>
        internal static void CreateColumnHeads(VisualElement parent)
        {
            // Header cells get the cell and column classes but no row class, and their texts are
            // fixed.
            CreateCell(parent, k_NameCellClass).text = "Name";
            CreateCell(parent, k_ScoreCellClass).text = "Score";
            CreateCell(parent, k_PingCellClass).text = "Ping";
            CreateCell(parent, k_TimeCellClass).text = "Time";
        }
    }
}
