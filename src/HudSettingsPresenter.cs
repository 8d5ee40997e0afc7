/*
 * Applies the registered ClientSettings to the match HUD: crosshair style, size, colour and names,
 * timer and FPS visibility, kill feed visibility and notify time, and HUD scale. The constructor
 * records the view panel's current scale as a baseline and subscribes Apply to OnGameChanged, but
 * it does not call Apply itself. Apply does nothing until the view is bound. Dispose unsubscribes
 * and puts the baseline scale back.
 */
using System;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    // Applies the persisted ClientSettings to the match HUD. With no instance registered the
    // HUD keeps its authored defaults.
    internal sealed class HudSettingsPresenter : IDisposable
    {
        /// <summary>
        /// Converts crosshairSize into pixels; a size of 32 becomes 72.
        /// </summary>
        private const float k_HudPixelsPerVirtualUnit = 2.25f;
        /// <summary>
        /// Converts notifyTime from seconds to milliseconds; 3 becomes 3000.
        /// </summary>
        private const int k_MillisecondsPerSecond = 1000;

        private readonly MatchView m_View;
        private readonly ClientSettings m_Settings;
        private readonly PanelSettings m_PanelSettings;
        /// <summary>
        /// Captured once, so repeated Apply calls scale from this baseline instead of compounding:
        /// baseline 1 with hudScale 1.5 gives 1.5 on every call.
        /// </summary>
        private readonly float m_PanelScale;

        internal HudSettingsPresenter(MatchView view)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));

            m_View = view;
            m_Settings = ServiceLocator.Get<ClientSettings>();
            // With no settings the presenter neither reads the panel nor subscribes, and both
            // Apply and Dispose then do nothing.
            if (m_Settings == null) return;

            UIDocument document = view.GetComponent<UIDocument>();
            m_PanelSettings = document != null ? document.panelSettings : null;
            if (m_PanelSettings != null)
            {
                m_PanelScale = m_PanelSettings.scale;
            }

            m_Settings.OnGameChanged += Apply;
        }

        internal void Apply()
        {
            if (m_Settings == null || m_View == null || !m_View.IsBound) return;

            GameSettings s = m_Settings.Game;

            var crosshair = m_View.Crosshair;
            crosshair.SetStyle(CrosshairCatalog.GetTextureKey(s.drawCrosshair));
            crosshair.SetSize(s.crosshairSize * k_HudPixelsPerVirtualUnit);
            crosshair.SetBaseColor(SettingsColor.FromRgb(CrosshairCatalog.GetColorRgb(s.crosshairColor)));
            crosshair.SetNamesEnabled(s.drawCrosshairNames);

            m_View.MatchInfo.SetTimerVisible(s.drawTimer);
            m_View.MatchInfo.SetPerformanceVisible(s.drawFps);

            m_View.KillFeed.SetVisible(s.drawKillFeed);
            m_View.KillFeed.SetNotifyTime(s.notifyTime * k_MillisecondsPerSecond);

            if (m_PanelSettings != null)
            {
                m_PanelSettings.scale = m_PanelScale * s.hudScale;
            }
        }

        public void Dispose()
        {
            if (m_Settings != null)
            {
                m_Settings.OnGameChanged -= Apply;
            }

            if (m_PanelSettings != null)
            {
                // Restores the scale captured at construction, undoing any hudScale multiplier.
                m_PanelSettings.scale = m_PanelScale;
            }
        }
    }
}
