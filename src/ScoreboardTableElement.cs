/*
 * Lays out the scoreboard once in the constructor: column heads, a teams container with a red and
 * a blue section, an untitled section for players outside teams, and a titled spectators section.
 * Each refresh runs Begin, then any number of SetTeamHeading and AddRow calls, then End. Rows come
 * from a pool that only grows. AddRow rebinds the next pooled row and moves it into its section,
 * and End detaches the pooled rows not used in this refresh. Sections count their rows, so End can
 * hide the free and spectator sections when they are empty.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Spielertabelle der Anzeigetafel: die Kopfzeile, die beiden Teamabschnitte, der
    /// Abschnitt ohne Team (Free-for-all) und die Zuschauer. Die Zeilen werden ueber
    /// Aktualisierungen hinweg wiederverwendet.
    /// </summary>
    internal sealed class ScoreboardTableElement : VisualElement
    {
        private const string k_ColumnsClass = "scoreboard-table__columns";
        private const string k_ThemeColumnsClass = "ja-hud-score-columns";
        private const string k_TeamsClass = "scoreboard-table__teams";
        private const string k_TeamsReversedClass = "scoreboard-table__teams--reversed";
        private const string k_SectionClass = "scoreboard-table__section";
        // Die Themenklassen setzen zusaetzlich zu den neutralen Klassen.
        private const string k_SectionTitleClass = "scoreboard-table__section-title";
        private const string k_ThemeSectionTitleClass = "ja-hud-score-team__title";
        private const string k_ThemeRedClass = "ja-hud-score-team--red";
        private const string k_ThemeBlueClass = "ja-hud-score-team--blue";
        private const string k_HiddenClass = "ja-hidden";

        private readonly VisualElement m_Teams;
        private readonly Section m_Red;
        private readonly Section m_Blue;
        private readonly Section m_Free;
        private readonly Section m_Spectators;
        /// <summary>
        /// Holds every row ever created. m_UsedRows counts how many were bound in the current
        /// refresh and is the index of the next row to hand out.
        /// </summary>
        private readonly List<ScoreboardRowElement> m_Rows = new List<ScoreboardRowElement>();

        private int m_UsedRows;
        /// <summary>
        /// Captured by Begin and applied to each row in AddRow, so one refresh uses a single
        /// compact setting.
        /// </summary>
        private bool m_IsCompact;

        internal ScoreboardTableElement()
        {
            pickingMode = PickingMode.Ignore;

            VisualElement columns = new VisualElement { pickingMode = PickingMode.Ignore };
            columns.AddToClassList(k_ColumnsClass);
            columns.AddToClassList(k_ThemeColumnsClass);
            ScoreboardRowElement.CreateColumnHeads(columns);
            // Children are added in display order: column heads, teams, free section, spectators.
            Add(columns);

            // Zwei Teamspalten nebeneinander.
            m_Teams = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Teams.AddToClassList(k_TeamsClass);
            Add(m_Teams);

            m_Red = new Section(m_Teams, k_ThemeRedClass, hasTitle: true);
            m_Blue = new Section(m_Teams, k_ThemeBlueClass, hasTitle: true);
            // The free section has no title, so SetTeamHeading on it has no effect.
            m_Free = new Section(this, null, hasTitle: false);
            m_Spectators = new Section(this, null, hasTitle: true);

            // The spectators title is fixed and set only once. Its score cell stays empty.
            m_Spectators.SetTitle("Spectators", string.Empty);
        }

        /// <summary>Eine Aktualisierung beginnen; Zeilen kommen danach ueber <see cref="AddRow"/> hinzu.</summary>
        internal void Begin(bool isTeamGame, bool isBlueLeading, bool isCompact)
        {
            // Rows are not detached here. They stay where they were until AddRow moves them or End
            // removes them.
            m_UsedRows = 0;
            m_IsCompact = isCompact;

            // Fuehrt Blau, wird die Reihenfolge der Teamspalten umgedreht.
            m_Teams.EnableInClassList(k_HiddenClass, !isTeamGame);
            m_Teams.EnableInClassList(k_TeamsReversedClass, isBlueLeading);

            // Clearing only resets each section's row count and unhides it. Team sections stay
            // visible even when empty, because End hides only the free and spectator sections.
            m_Red.Clear();
            m_Blue.Clear();
            m_Free.Clear();
            m_Spectators.Clear();
        }

        /// <summary>Teamname und Ergebnis im Kopf eines Abschnitts setzen.</summary>
        internal void SetTeamHeading(ScoreboardSection section, string title, int score)
        {
            GetSection(section).SetTitle(title, score.ToString());
        }

        /// <summary>Eine Spielerzeile an den angegebenen Abschnitt haengen.</summary>
        internal void AddRow(ScoreboardSection section, in ScoreboardEntry entry)
        {
            // Example: with a pool of 10 rows and 12 entries, rows 0 to 9 are reused and rows 10
            // and 11 are created. A later refresh with 8 entries reuses rows 0 to 7.
            if (m_UsedRows == m_Rows.Count)
                m_Rows.Add(new ScoreboardRowElement());

            ScoreboardRowElement row = m_Rows[m_UsedRows];
            m_UsedRows++;

            row.Bind(in entry, m_IsCompact);
            // Adding a row that already has a parent detaches it first, so the row goes to the end
            // of its section. Every used row is re-added and every unused row is removed in End,
            // so rows appear in the order of the AddRow calls.
            GetSection(section).AddRow(row);
        }

        /// <summary>Uebrige Zeilen entfernen - Spieler, die seit dem letzten Aufruf gegangen sind.</summary>
        internal void End()
        {
            // In the 8-entry example, rows 8 to 11 leave the tree but stay in the pool for later
            // refreshes.
            for (int i = m_UsedRows; i < m_Rows.Count; i++)
                m_Rows[i].RemoveFromHierarchy();

            m_Free.HideIfEmpty();
            m_Spectators.HideIfEmpty();
        }

        private Section GetSection(ScoreboardSection section)
        {
            // Any value other than Red, Blue and Spectators falls through to the free section.
            switch (section)
            {
                case ScoreboardSection.Red:
                    return m_Red;

                case ScoreboardSection.Blue:
                    return m_Blue;

                case ScoreboardSection.Spectators:
                    return m_Spectators;
            }

            return m_Free;
        }

        /// <summary>
        /// Ein Tabellenabschnitt: optional ein Kopf mit Teamname und Ergebnis, darunter die
        /// Zeilen.
        /// </summary>
        private sealed class Section
        {
            private readonly VisualElement m_Root;
            private readonly VisualElement m_RowContainer;
            private readonly Label m_TitleLabel;
            private readonly Label m_ScoreLabel;

            /// <summary>
            /// Counts rows added since the last Clear. Only this number, not the rows themselves,
            /// decides HideIfEmpty.
            /// </summary>
            private int m_RowCount;

            internal Section(VisualElement parent, string themeClass, bool hasTitle)
            {
                m_Root = new VisualElement { pickingMode = PickingMode.Ignore };
                m_Root.AddToClassList(k_SectionClass);

                if (themeClass != null)
                    m_Root.AddToClassList(themeClass);

                if (hasTitle)
                {
                    VisualElement head = new VisualElement { pickingMode = PickingMode.Ignore };
                    head.AddToClassList(k_SectionTitleClass);
                    head.AddToClassList(k_ThemeSectionTitleClass);

                    m_TitleLabel = new Label { pickingMode = PickingMode.Ignore };
                    m_ScoreLabel = new Label { pickingMode = PickingMode.Ignore };
                    head.Add(m_TitleLabel);
                    head.Add(m_ScoreLabel);

                    m_Root.Add(head);
                }

                m_RowContainer = new VisualElement { pickingMode = PickingMode.Ignore };
                m_Root.Add(m_RowContainer);

                parent.Add(m_Root);
            }

            internal void SetTitle(string title, string score)
            {
                // Sections built without a title have no labels, so the call is ignored.
                if (m_TitleLabel == null)
                    return;

                m_TitleLabel.text = title;
                m_ScoreLabel.text = score;
            }

            internal void Clear()
            {
                m_RowCount = 0;
                m_Root.EnableInClassList(k_HiddenClass, false);
            }

            internal void AddRow(ScoreboardRowElement row)
            {
                m_RowContainer.Add(row);
                m_RowCount++;
            }

            internal void HideIfEmpty()
            {
                m_Root.EnableInClassList(k_HiddenClass, m_RowCount == 0);
            }
        }
    }
}
