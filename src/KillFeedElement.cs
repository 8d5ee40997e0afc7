using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Killmeldungen im HUD: vier Zeilen, jede bleibt eine einstellbare Zeit sichtbar
    /// (Standard drei Sekunden). Die Dauer setzt <see cref="SetNotifyTime"/>.
    /// </summary>
    internal sealed class KillFeedElement
    {
        // Nach dieser Zeit verschwindet eine Killmeldung wieder, in Millisekunden.
        private const int k_NotifyTimeMs = 3000;
        // Die juengsten vier Meldungen stehen gleichzeitig.
        private const int k_MaxLines = 4;

        private const string k_ContainerName = "kill-feed";
        private const string k_HiddenClass = "ja-hidden";

        // Klassen je Zeile: die Themenklasse, die neutrale hud-*-Klasse und anfangs versteckt.
        private static readonly string[] s_LineClasses = { "ja-hud-kill-feed__line", "hud-kill-feed__line", k_HiddenClass };

        private readonly VisualElement m_Container;

        // Ringpuffer: m_NextLine zeigt immer auf die aelteste Zeile.
        private readonly Line[] m_Lines = new Line[k_MaxLines];
        private int m_NextLine;
        private int m_NotifyTimeMs = k_NotifyTimeMs;

        internal KillFeedElement(VisualElement root)
        {
            m_Container = HudQuery.Require<VisualElement>(root, k_ContainerName, nameof(MatchView));

            for (int i = 0; i < m_Lines.Length; i++)
                m_Lines[i] = new Line(m_Container);
        }

        internal void SetVisible(bool isVisible)
        {
            // Hiding the container leaves the line timers running, so lines still expire while the
            // feed is hidden.
            m_Container.EnableInClassList(k_HiddenClass, !isVisible);
        }

        /// <summary>Setzt, wie lange eine Killmeldung stehenbleibt; ungueltige Werte fallen auf den Standard zurueck.</summary>
        internal void SetNotifyTime(int milliseconds)
        {
            // Zero or negative input restores the 3000 ms default rather than disabling expiry.
            m_NotifyTimeMs = milliseconds > 0 ? milliseconds : k_NotifyTimeMs;
        }

        /// <summary>Zeigt eine neue Killmeldung in der aeltesten Zeile an.</summary>
        internal void Add(string message)
        {
            // A null or empty message uses no line and leaves the ring index where it is.
            if (string.IsNullOrEmpty(message))
                return;

            m_Lines[m_NextLine].Show(HudRichText.ToRichText(message), m_NotifyTimeMs);
            // Wraps after the last line, so with four lines index 3 is followed by 0.
            m_NextLine = (m_NextLine + 1) % m_Lines.Length;
        }

        private sealed class Line
        {
            private readonly Label m_Label;
            private readonly IVisualElementScheduledItem m_Expire;

            internal Line(VisualElement container)
            {
                m_Label = new Label
                {
                    // Die Zeile traegt pickingMode Ignore, damit sie keine Klicks verschluckt.
                    pickingMode = PickingMode.Ignore
                };

                for (int i = 0; i < s_LineClasses.Length; i++)
                    m_Label.AddToClassList(s_LineClasses[i]);

                container.Add(m_Label);

                // Die Lebensdauer - keine Coroutine: der Planer laeuft einmalig und wird bei
                // jeder neuen Meldung neu gestartet.
                m_Expire = m_Label.schedule.Execute(Hide);
                // Paused at once so Hide does not fire right after construction. Show starts the
                // timer for real via ExecuteLater.
                m_Expire.Pause();
            }

            internal void Show(string richText, int notifyTimeMs)
            {
                m_Label.text = richText;
                m_Label.EnableInClassList(k_HiddenClass, false);
                // Moves the reused label to the end of the container, so the newest message always
                // sits last.
                m_Label.BringToFront();

                // Dieselbe Instanz uebernimmt die aktuelle Anzeigedauer, die sich zwischen
                // zwei Aufrufen aendern kann.
                m_Expire.ExecuteLater(notifyTimeMs);
            }

            private void Hide()
            {
                m_Label.EnableInClassList(k_HiddenClass, true);
            }
        }
    }
}
