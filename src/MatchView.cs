/*
 * Binds the match HUD to its UIDocument. Awake caches the document. Each OnEnable looks up the
 * hud-root and hud-status containers, builds one element object per HUD concern under hud-root,
 * then marks the view bound and raises OnViewEnabled. SetStatusVisible and SetTint only forward to
 * those elements, so they depend on a completed OnEnable; before it, the element properties and
 * the status block are still null.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Die montierte HUD-Ebene: liest die Wurzelcontainer des Dokuments und haelt je
    /// Anliegen ein eigenes Element. Die Knoten sind Pflicht.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    internal class MatchView : View<GameApplication>
    {
        private UIDocument m_UIDocument;

        private const string k_RootName = "hud-root";
        private const string k_StatusName = "hud-status";
        private const string k_HiddenClass = "ja-hidden";
        /// <summary>
        /// Hidden through the ja-hidden class rather than removed from the tree, so
        /// SetStatusVisible can show it again.
        /// </summary>
        private VisualElement m_StatusBlock;

        /// <summary>Wahr, sobald die Ebene montiert ist und alle Elemente bereitstehen.</summary>
        internal bool IsBound { get; private set; }

        /// <summary>Wird ausgeloest, nachdem die Ebene montiert wurde.</summary>
        internal event Action OnViewEnabled;

        internal HudVitalsElement Vitals { get; private set; }
        internal HudForceElement Force { get; private set; }
        internal ForceSelectElement ForceSelect { get; private set; }
        internal InventorySelectElement InventorySelect { get; private set; }
        internal ActiveForcePowersElement ActivePowers { get; private set; }
        internal CrosshairElement Crosshair { get; private set; }
        internal CenterPrintElement CenterPrint { get; private set; }
        internal KillFeedElement KillFeed { get; private set; }
        internal HudMatchInfoElement MatchInfo { get; private set; }
        internal HudStatusElement Status { get; private set; }
        internal HudVoteElement Vote { get; private set; }
        internal HudFollowElement Follow { get; private set; }
        internal HudFlagStatusElement FlagStatus { get; private set; }

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;

            // Without a tree nothing is built. The method returns before IsBound is set or
            // OnViewEnabled is raised, so listeners are not told the view is ready.
            if (root == null)
            {
                Debug.LogError($"[{nameof(MatchView)}] UIDocument hat keinen Baum - ist MatchView.uxml zugewiesen?", this);
                return;
            }

            VisualElement header = HudQuery.Require<VisualElement>(root, k_RootName, nameof(MatchView));
            m_StatusBlock = HudQuery.Require<VisualElement>(header, k_StatusName, nameof(MatchView));

            // Every element receives the hud-root container, not the document root, so each looks
            // up its own nodes inside that subtree. Every enable creates a new set of element
            // objects.
            Vitals = new HudVitalsElement(header);
            Force = new HudForceElement(header);
            ForceSelect = new ForceSelectElement(header);
            InventorySelect = new InventorySelectElement(header);
            ActivePowers = new ActiveForcePowersElement(header);
            Crosshair = new CrosshairElement(header);
            CenterPrint = new CenterPrintElement(header);
            KillFeed = new KillFeedElement(header);
            MatchInfo = new HudMatchInfoElement(header);
            Status = new HudStatusElement(header);
            Vote = new HudVoteElement(header);
            Follow = new HudFollowElement(header);
            FlagStatus = new HudFlagStatusElement(header);

            // Called only after all thirteen elements have been constructed.
            HudQuery.IgnorePicking(root);

            // Set last, so IsBound and the event both mean every property above is already
            // assigned.
            IsBound = true;
            OnViewEnabled?.Invoke();
        }

        /// <summary>
        /// Blendet den Statusblock samt Fadenkreuz und Zinken der Machtauswahl ein oder aus.
        /// </summary>
        internal void SetStatusVisible(bool isVisible)
        {
            // This method and SetTint need the view to be bound, otherwise the fields used here
            // are null. Passing true removes the hidden class and passing false adds it.
            m_StatusBlock.EnableInClassList(k_HiddenClass, !isVisible);

            Crosshair.SetVisible(isVisible);
            ForceSelect.SetProngsVisible(isVisible);

            // Beim Ausblenden wird auch eine gerade offene Machtauswahl geschlossen.
            if (!isVisible)
                ForceSelect.Hide();
        }

        /// <summary>Faerbt die Lebens- und Machtanzeige ein.</summary>
        internal void SetTint(Color tint)
        {
            Vitals.SetTint(tint);
            Force.SetTint(tint);
        }
    }
}
