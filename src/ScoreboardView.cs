using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Die Tabellenansicht des Client-HUD (JA-HUD STAGE-04).
    /// Zeigt die Spielerzeilen, Killer und die Match-Infos. Die Sichtbarkeit wird von aussen gesteuert.
    /// Liegt auf einem eigenen UIDocument auf der eigenen Sortierebene.
    /// Ein periodischer Tick-Event treibt die Aktualisierung.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    internal class ScoreboardView : View<GameApplication>
    {
        const string k_RootName = "scoreboard-root";
        const string k_KillerLabelName = "scoreboard-killer-label";
        const string k_StatusLabelName = "scoreboard-status-label";
        const string k_GametypeLabelName = "scoreboard-gametype-label";
        const string k_MapLabelName = "scoreboard-map-label";
        const string k_TimeLabelName = "scoreboard-time-label";
        const string k_TableHostName = "scoreboard-table";
        const string k_HiddenClass = "ja-hidden";

        const float k_SortingOrder = 10f;
        const int k_RefreshIntervalMs = 2000; // Darstellungstakt der Tabelle (2 s)

        UIDocument m_UIDocument;
        VisualElement m_Root;
        Label m_KillerLabel;
        Label m_StatusLabel;
        Label m_GametypeLabel;
        Label m_MapLabel;
        Label m_TimeLabel;
        IVisualElementScheduledItem m_RefreshTimer;

        /// <summary>Feuert bei jedem Repeat-Tick - der Controller aktualisiert dann aus der Datenquelle.</summary>
        internal event Action OnRefreshTick;

        /// <summary>Das wiederverwendbare Spieler-Element (Controller ueberfuehrt die Anzeigedaten).</summary>
        internal ScoreboardTableElement Table { get; private set; }

        /// <summary>Ob die Tabelle gerade angezeigt wird.</summary>
        internal bool IsVisible { get; private set; }

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
            // A UIDocument with a higher sorting order draws on top, so this scoreboard covers
            // documents ordered below 10.
            m_UIDocument.sortingOrder = k_SortingOrder;
        }

        void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;
            // Without a visual tree every label stays null, and the setters below then do nothing.
            if (root == null)
            {
                Debug.LogError("[ScoreboardView] UIDocument hat keinen Baum - ist ScoreboardView.uxml zugewiesen?", this);
                return;
            }

            // These names must match the element names in the UXML, or the lookups fail.
            m_Root = HudQuery.Require<VisualElement>(root, k_RootName, nameof(ScoreboardView));
            m_KillerLabel = HudQuery.Require<Label>(root, k_KillerLabelName, nameof(ScoreboardView));
            m_StatusLabel = HudQuery.Require<Label>(root, k_StatusLabelName, nameof(ScoreboardView));
            m_GametypeLabel = HudQuery.Require<Label>(root, k_GametypeLabelName, nameof(ScoreboardView));
            m_MapLabel = HudQuery.Require<Label>(root, k_MapLabelName, nameof(ScoreboardView));
            m_TimeLabel = HudQuery.Require<Label>(root, k_TimeLabelName, nameof(ScoreboardView));

            Table = new ScoreboardTableElement();
            HudQuery
                .Require<VisualElement>(root, k_TableHostName, nameof(ScoreboardView))
                .Add(Table);

            HudQuery.IgnorePicking(root);
            // This applies a Show or Hide call made while the view was disabled, since SetVisible
            // stores IsVisible even without a root.
            m_Root.EnableInClassList(k_HiddenClass, !IsVisible);

            // der Timer feuert OnRefreshTick, der Controller aktualisiert dann die Anzeige.
            m_RefreshTimer = m_Root.schedule.Execute(RaiseRefreshTick).Every(k_RefreshIntervalMs);
        }

        void OnDisable()
        {
            // Pausing stops ticks while the view is disabled. OnEnable schedules a fresh item, so
            // the old one is only dropped.
            m_RefreshTimer?.Pause();
            m_RefreshTimer = null;
        }

        /// <summary>Blendet die Tabelle ein.</summary>
        internal void ShowScoreboard() => SetVisible(true);

        /// <summary>Blendet die Tabelle aus.</summary>
        internal void HideScoreboard() => SetVisible(false);

        /// <summary>Setzt die Statuszeile.</summary>
        internal void SetStatus(string status)
        {
            // Calls made before OnEnable has bound the label, or when the tree is missing, are
            // dropped.
            if (m_StatusLabel != null) m_StatusLabel.text = status;
        }

        /// <summary>Setzt die Killer-Anzeige. Leer blendet sie aus.</summary>
        internal void SetKilledBy(string killedBy)
        {
            if (m_KillerLabel == null) return;

            // The text is set even when it is hidden. Null or empty hides the label, and any other
            // value shows it again.
            m_KillerLabel.text = HudRichText.ToRichText(killedBy);
            m_KillerLabel.EnableInClassList(k_HiddenClass, string.IsNullOrEmpty(killedBy));
        }

        /// <summary>Setzt die Match-Infozeilen (Gametype / Map / Rest-Zeit).</summary>
        internal void SetMatchInfo(string gametypeName, string mapName, string timeRemaining)
        {
            // Before OnEnable has bound the labels, this call changes nothing.
            if (m_GametypeLabel == null) return;

            m_GametypeLabel.text = gametypeName;
            m_MapLabel.text = mapName;
            m_TimeLabel.text = timeRemaining;
        }

        void SetVisible(bool isVisible)
        {
            // IsVisible is stored first, so a call with no root yet still takes effect on the next
            // OnEnable.
            IsVisible = isVisible;
            m_Root?.EnableInClassList(k_HiddenClass, !isVisible);
        }

        /// <summary>
        /// With no subscriber, a tick does nothing.
        /// </summary>
        void RaiseRefreshTick() => OnRefreshTick?.Invoke();
    }
}
