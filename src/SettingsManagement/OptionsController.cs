/*
 * Connects the options view with the client settings while the options are open. Opening resolves
 * the services, shows the view, creates the binding editor and fills every tab. After that, change
 * events from the view write into ClientSettings, and most of them are ignored while m_IsOpen is
 * false. Closing, switching tabs and resetting a tab save the pending changes. The binding editor
 * exists only while the options are open. The frame in which a rebind ends is kept so that the
 * Escape press that ended it does not also close the options.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.TextureManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Client-Controller der Optionen-Seiten (Video, Grafik, Audio, Maus, Spiel, Steuerung):
    /// verdrahtet OptionsView mit ClientSettings. Lebt unter der Application, weil die
    /// ClientSettings dort registriert werden. "Reset" setzt die Werte der aktuellen Seite
    /// auf die Defaults zurueck. Esc schliesst die Optionen ueber das MenuToggleEvent,
    /// "Exit" schliesst direkt. Schliessen, Reiterwechsel und Reset speichern die
    /// Aenderungen via ClientSettings.SavePending.
    /// </summary>
    [DisallowMultipleComponent]
    internal class OptionsController : Controller<BaseApplication>
    {
        #region Members

        /// <summary>
        /// Looked up once in TryResolveDependencies when left unassigned, including inactive
        /// children, so a hidden view is still found.
        /// </summary>
        [Tooltip("Optional. Ohne Zuweisung wird die OptionsView unter der Application gesucht.")]
        [SerializeField]
        private OptionsView m_View;

        /// <summary>
        /// Null until the first successful open resolves it from the ServiceLocator. This is why
        /// the audio and mouse handlers use ?. and OnDestroy checks it before saving.
        /// </summary>
        private ClientSettings m_Settings;
        /// <summary>
        /// Optional service. When it is null, Video and Graphics reset only log a warning, the
        /// display list stays empty with index -1, and network stats are reported as unavailable.
        /// </summary>
        private ClientSettingsApplier m_Applier;
        private TextureManager m_TextureManager;
        /// <summary>
        /// Filled from QualitySettings.names on the first ShowVideo call and reused for every later
        /// call.
        /// </summary>
        private string[] m_QualityNames;
        /// <summary>
        /// Gate for almost every handler. It is set in OnOpenOptions only after the dependencies
        /// resolved, and cleared first thing in CloseOptions.
        /// </summary>
        private bool m_IsOpen;
        /// <summary>
        /// Set only while OnMenuToggle broadcasts its own MenuToggleEvent, so that event does not
        /// trigger the handler a second time if it comes back to it.
        /// </summary>
        private bool m_IsRestoringMenu;
        /// <summary>
        /// Created or reloaded on open, then disposed and nulled on close or destroy, so while
        /// closed it is always null.
        /// </summary>
        private InputBindingEditor m_BindingEditor;

        /// <summary>
        /// Row snapshot taken in ShowBindings; a list position is the rowIndex that the Controls
        /// tab and the binding events use, and OnStartRebind reads labels by that index.
        /// </summary>
        private readonly List<BindingRowInfo> m_BindingRows = new List<BindingRowInfo>();
        /// <summary>
        /// Distinct width/height pairs in the order Screen.resolutions lists them. Sizes repeated
        /// at other refresh rates collapse to one entry, so 1920x1080 at 60 Hz and at 144 Hz give a
        /// single entry.
        /// </summary>
        private readonly List<Vector2Int> m_Resolutions = new List<Vector2Int>();
        /// <summary>
        /// Filled by the applier in ShowVideo; stays empty without an applier.
        /// </summary>
        private readonly List<string> m_DisplayNames = new List<string>();

        /// <summary>
        /// Frame, in dem ein Rebind abgeschlossen wurde: die Escape-Taste, die einen
        /// laufenden Rebind abbricht, schliesst die Optionen in demselben Frame nicht.
        /// </summary>
        private int m_RebindFinishedFrame = -1;

        /// <summary>
        /// Steuerung-Reiter: Begleittext des Rebind-Dialogs.
        /// </summary>
        private const string k_RebindPromptFormat = "Press a key or mouse button for '{0}'. Escape cancels.";

        /// <summary>
        /// Steuerung-Reiter: Statuszeile nach einem abgeschlossenen Rebind.
        /// </summary>
        private const string k_RebindSavedText = "Binding saved.";

        /// <summary>
        /// Steuerung-Reiter: Statuszeile bei einem abgebrochenen Rebind.
        /// </summary>
        private const string k_RebindCancelledText = "Cancelled.";

        /// <summary>
        /// Statuszeile nach einem Rebind, der die Taste anderen Aktionen weggenommen hat;
        /// {0} Liste der betroffenen Aktionen.
        /// </summary>
        private const string k_RebindTakenFormat = "Key was taken from: {0}";

        /// <summary>
        /// Steuerung-Reiter: Statuszeile nach Clear.
        /// </summary>
        private const string k_BindingClearedText = "Binding cleared.";

        /// <summary>
        /// Steuerung-Reiter: Statuszeile nach Reset auf die Defaults.
        /// </summary>
        private const string k_BindingsResetText = "Default bindings restored.";

        /// <summary>
        /// Trennzeichen zwischen den Bezeichnungen einer Rebind-Statuszeile.
        /// </summary>
        private const string k_LabelSeparator = ", ";

        /// <summary>
        /// Video/Grafik-Reiter: Statuszeile nach dem Uebernehmen.
        /// </summary>
        private const string k_AppliedText = "Settings applied.";

        /// <summary>
        /// Video/Grafik-Reiter: Statuszeile nach dem Zuruecksetzen auf die Defaults.
        /// </summary>
        private const string k_DefaultsRestoredText = "Defaults restored.";

        /// <summary>
        /// Kein bekanntes Frame.
        /// </summary>
        private const int k_NoFrame = -1;

        #endregion

        #region Binding editor

        /// <summary>
        /// Registered in Awake next to the other listeners and removed in RemoveListeners, so every
        /// binding event stays subscribed for the component's lifetime.
        /// </summary>
        private void AddBindingListeners()
        {
            AddListener<StartRebindEvent>(OnStartRebind);
            AddListener<ClearBindingEvent>(OnClearBinding);
            AddListener<ResetBindingsEvent>(OnResetBindings);
        }

        private void RemoveBindingListeners()
        {
            RemoveListener<StartRebindEvent>(OnStartRebind);
            RemoveListener<ClearBindingEvent>(OnClearBinding);
            RemoveListener<ResetBindingsEvent>(OnResetBindings);
        }

        // Bindingeditor beim Oeffnen der Optionen anlegen bzw. neu laden; Schliessen entsorgt ihn.
        private void OpenBindingEditor()
        {
            // CloseOptions nulls the editor, so each open normally creates a new one; Reload runs
            // whether the editor is new or reused.
            if (m_BindingEditor == null)
            {
                m_BindingEditor = new InputBindingEditor(m_Settings);
            }
            m_BindingEditor.Reload();
        }

        private void DisposeBindingEditor()
        {
            m_BindingEditor?.Dispose();
            m_BindingEditor = null;
        }

        private void CancelRebind()
        {
            m_BindingEditor?.CancelRebind();
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Only one rebind may run at a time. Any running one is cancelled first, even when the
        /// Controls tab is missing and nothing new starts.
        /// </summary>
        private void OnStartRebind(StartRebindEvent evt)
        {
            if (!m_IsOpen || m_BindingEditor == null)
            {
                return;
            }
            m_BindingEditor.CancelRebind();

            OptionsControlsTab controlsTab = m_View.Controls;
            if (controlsTab == null)
            {
                return;
            }
            // The slot is marked as waiting and the prompt is shown with the row label before
            // capture starts; OnRebindFinished later replaces both.
            controlsTab.ShowWaiting(evt.rowIndex, evt.slot);
            controlsTab.ShowStatus(string.Format(k_RebindPromptFormat,
                m_BindingRows[evt.rowIndex].Label), false);
            m_BindingEditor.StartRebind(evt.rowIndex, evt.slot, OnRebindFinished);
        }

        // Die Taste gehoert zu einem laufenden oder in diesem Frame beendeten Rebind.
        private bool IsRebindKeyPress()
        {
            // Time.frameCount is never negative, so the initial -1 never matches. For example, if
            // Escape cancels a rebind in frame 120, the stored frame is 120, and a MenuToggleEvent
            // from the same key in frame 120 leaves the options open.
            return (m_BindingEditor != null && m_BindingEditor.IsRebinding)
                || m_RebindFinishedFrame == Time.frameCount;
        }

        private void OnRebindFinished(RebindResult result)
        {
            // Stored before the open check so the same-frame suppression in OnMenuToggle holds
            // whatever happens below.
            m_RebindFinishedFrame = Time.frameCount;
            if (!m_IsOpen || m_View.Controls == null)
            {
                return;
            }
            // Texts are refreshed in every outcome, because a completed rebind can take the key
            // away from other rows and change their slot texts too.
            ShowBindingTexts();

            if (!result.IsCompleted)
            {
                m_View.Controls.ShowStatus(k_RebindCancelledText, false);
                return;
            }
            // Displaced actions are shown with the second argument set to true, unlike the plain
            // saved or cancelled messages.
            if (result.UnboundLabels.Count > 0)
            {
                string list = string.Join(k_LabelSeparator, result.UnboundLabels);
                m_View.Controls.ShowStatus(string.Format(k_RebindTakenFormat, list), true);
                return;
            }
            m_View.Controls.ShowStatus(k_RebindSavedText, false);
        }

        private void OnClearBinding(ClearBindingEvent evt)
        {
            if (!m_IsOpen || m_BindingEditor == null || m_View.Controls == null)
            {
                return;
            }
            // A running rebind is dropped before the slot is cleared, then every slot text is
            // redrawn from the edited state.
            m_BindingEditor.CancelRebind();
            m_BindingEditor.Clear(evt.rowIndex, evt.slot);
            ShowBindingTexts();
            m_View.Controls.ShowStatus(k_BindingClearedText, false);
        }

        private void OnResetBindings(ResetBindingsEvent evt)
        {
            // Only the event path checks m_IsOpen here; OnResetTab calls ResetBindings directly
            // after its own open check.
            if (!m_IsOpen)
            {
                return;
            }
            ResetBindings();
        }

        private void ResetBindings()
        {
            if (m_BindingEditor == null || m_View.Controls == null)
            {
                return;
            }
            m_BindingEditor.ResetToDefaults();
            ShowBindingTexts();
            m_View.Controls.ShowStatus(k_BindingsResetText, false);
        }

        // Steuerung-Reiter: die Zeilen aus dem Bindingeditor aufbauen, dann die Belegungen
        // aus dem editierten Stand setzen.
        private void ShowBindings()
        {
            // Expects m_BindingEditor to be set; it is called only from OnOpenOptions after
            // OpenBindingEditor.
            if (m_View.Controls == null)
            {
                return;
            }
            // The list is rebuilt on every open, so its indices always match the rows just passed
            // to Build.
            m_BindingRows.Clear();
            for (int rowIndex = 0; rowIndex < m_BindingEditor.RowCount; rowIndex++)
            {
                m_BindingRows.Add(m_BindingEditor.GetRow(rowIndex));
            }
            m_View.Controls.Build(m_BindingRows);
            m_View.Controls.ShowStatus(string.Empty, false);
            ShowBindingTexts();
        }

        // Belegungsinhalte der Buttons neu aus dem editierten Stand (nach Aendern,
        // verdraengenden Rebinds, Clear, Reset).
        private void ShowBindingTexts()
        {
            for (int rowIndex = 0; rowIndex < m_BindingRows.Count; rowIndex++)
            {
                // Fixed rows get exactly one slot text whatever their SlotCount.
                int slotCount = m_BindingRows[rowIndex].IsFixed
                    ? 1
                    : m_BindingRows[rowIndex].SlotCount;
                for (int slot = 0; slot < slotCount; slot++)
                {
                    m_View.Controls.SetSlotText(rowIndex, slot, m_BindingEditor.GetSlotText(rowIndex, slot));
                }
            }
        }

        #endregion

        #region Unity lifecycle

        private void Awake()
        {
            // All listeners live from Awake to OnDestroy rather than only while the options are
            // open; the handlers themselves check m_IsOpen or m_Settings.
            AddListener<OpenOptionsEvent>(OnOpenOptions);
            AddListener<CloseOptionsEvent>(OnCloseOptions);
            AddListener<SelectOptionsTabEvent>(OnSelectTab);
            AddListener<ResetOptionsTabEvent>(OnResetTab);
            AddListener<ApplyVideoSettingsEvent>(OnApplyVideo);
            AddListener<ApplyGraphicsSettingsEvent>(OnApplyGraphics);
            AddListener<ChangeVolumeEvent>(OnChangeVolume);
            AddListener<ChangeMusicEnabledEvent>(OnChangeMusicEnabled);
            AddListener<ChangeMutedWhenUnfocusedEvent>(OnChangeMutedWhenUnfocused);
            AddListener<ChangeGameSettingsEvent>(OnChangeGame);
            AddListener<ChangeMouseSensitivityEvent>(OnChangeMouseSensitivity);
            AddListener<ChangeInvertPitchEvent>(OnChangeInvertPitch);
            AddListener<MenuToggleEvent>(OnMenuToggle);
            AddBindingListeners();
        }

        private void OnDestroy()
        {
            // Pending changes are saved even when the component goes away while the options are
            // still open; this is skipped if the settings were never resolved.
            RemoveListeners();
            if (m_Settings != null)
            {
                m_Settings.SavePending();
            }
            DisposeBindingEditor();
        }

        /// <summary>
        /// Must list the same events as Awake; a listener added there without a matching removal
        /// here stays subscribed after destruction.
        /// </summary>
        internal override void RemoveListeners()
        {
            RemoveListener<OpenOptionsEvent>(OnOpenOptions);
            RemoveListener<CloseOptionsEvent>(OnCloseOptions);
            RemoveListener<SelectOptionsTabEvent>(OnSelectTab);
            RemoveListener<ResetOptionsTabEvent>(OnResetTab);
            RemoveListener<ApplyVideoSettingsEvent>(OnApplyVideo);
            RemoveListener<ApplyGraphicsSettingsEvent>(OnApplyGraphics);
            RemoveListener<ChangeVolumeEvent>(OnChangeVolume);
            RemoveListener<ChangeMusicEnabledEvent>(OnChangeMusicEnabled);
            RemoveListener<ChangeMutedWhenUnfocusedEvent>(OnChangeMutedWhenUnfocused);
            RemoveListener<ChangeGameSettingsEvent>(OnChangeGame);
            RemoveListener<ChangeMouseSensitivityEvent>(OnChangeMouseSensitivity);
            RemoveListener<ChangeInvertPitchEvent>(OnChangeInvertPitch);
            RemoveListener<MenuToggleEvent>(OnMenuToggle);
            RemoveBindingListeners();
        }

        #endregion

        #region Options

        private void OnOpenOptions(OpenOptionsEvent evt)
        {
            // On failure the view is not shown and m_IsOpen stays false, so the gated handlers
            // keep ignoring events. There is no m_IsOpen check, so a second open event simply
            // refills all tabs.
            if (!TryResolveDependencies())
            {
                return;
            }
            m_View.Show();
            m_IsOpen = true;
            // Must come before ShowBindings, which reads rows and slot texts from the editor.
            OpenBindingEditor();
            ShowVideo(string.Empty);
            ShowGraphics(string.Empty);
            ShowAudio();
            ShowGame();
            ShowMouse();
            ShowBindings();
        }

        private void OnCloseOptions(CloseOptionsEvent evt)
        {
            CloseOptions();
        }

        // Menue-Taste bei offenen Optionen: das Toggle wird erneut gesendet, um den
        // Menuewechsel rueckgaengig zu machen; danach schliessen die Optionen, ausser die
        // Taste gehoerte zu einem Rebind.
        private void OnMenuToggle(MenuToggleEvent evt)
        {
            if (!m_IsOpen || m_IsRestoringMenu)
            {
                return;
            }
            // The re-sent toggle reverses the menu switch made by the key press. Only after that
            // does the handler decide whether to close, and it stays open when the key press
            // belonged to a rebind.
            m_IsRestoringMenu = true;
            Broadcast(new MenuToggleEvent());
            m_IsRestoringMenu = false;
            if (!IsRebindKeyPress())
            {
                CloseOptions();
            }
        }

        private void CloseOptions()
        {
            if (!m_IsOpen)
            {
                return;
            }
            // Cleared first so repeated close requests, from Esc, Exit or the event, return at the
            // guard above.
            m_IsOpen = false;
            // Rebind-Lauf verwerfen.
            DisposeBindingEditor();
            m_Settings.SavePending();
            m_View.Hide();
            // Sent after the view is hidden and the settings are saved.
            Broadcast(new OptionsClosedEvent());
        }

        private void OnSelectTab(SelectOptionsTabEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }
            // A running capture is dropped before the tab changes, so it cannot continue while the
            // Controls tab is out of view.
            CancelRebind();
            m_Settings.SavePending();
            m_View.SelectTab(evt.tab);
        }

        private void OnResetTab(ResetOptionsTabEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }
            // Each case resets one group and redraws only its own tab. Video and Graphics take the
            // build defaults from the applier, the others reset inside ClientSettings.
            switch (evt.tab)
            {
                case OptionsTab.Video:
                    ResetVideo();
                    break;
                case OptionsTab.Graphics:
                    ResetGraphics();
                    break;
                case OptionsTab.Audio:
                    m_Settings.ResetAudio();
                    ShowAudio();
                    break;
                case OptionsTab.Game:
                    m_Settings.ResetGame();
                    ShowGame();
                    break;
                case OptionsTab.Mouse:
                    m_Settings.ResetMouse();
                    ShowMouse();
                    break;
                case OptionsTab.Controls:
                    ResetBindings();
                    break;
                default:
                    Debug.LogWarning($"[OptionsController] Unbekannter Reiter {evt.tab}.", this);
                    break;
            }
            // Runs for every tab, including the unknown-tab branch that only logs.
            m_Settings.SavePending();
        }

        private void OnApplyVideo(ApplyVideoSettingsEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }
            // ShowVideo re-reads the screen resolutions and displays on each apply, then shows the
            // status line.
            m_Settings.SetVideo(evt.video);
            ShowVideo(k_AppliedText);
        }

        private void OnApplyGraphics(ApplyGraphicsSettingsEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }
            m_Settings.SetGraphics(evt.graphics);
            ShowGraphics(k_AppliedText);
        }

        private void OnChangeVolume(ChangeVolumeEvent evt)
        {
            // The audio and mouse handlers are not gated by m_IsOpen; they take effect whenever
            // the settings have been resolved, which happens on the first open.
            m_Settings?.SetVolume(evt.channel, evt.volume);
        }

        private void OnChangeMusicEnabled(ChangeMusicEnabledEvent evt)
        {
            m_Settings?.SetMusicEnabled(evt.isEnabled);
        }

        private void OnChangeMutedWhenUnfocused(ChangeMutedWhenUnfocusedEvent evt)
        {
            m_Settings?.SetMutedWhenUnfocused(evt.isMuted);
        }

        private void OnChangeGame(ChangeGameSettingsEvent evt)
        {
            if (!m_IsOpen)
            {
                return;
            }
            m_Settings.SetGame(evt.game);
            // Only the crosshair preview depends on the game values here, so the rest of the tab
            // is not redrawn.
            ShowCrosshairPreview();
        }

        private void OnChangeMouseSensitivity(ChangeMouseSensitivityEvent evt)
        {
            m_Settings?.SetMouseSensitivity(evt.sensitivity);
        }

        private void OnChangeInvertPitch(ChangeInvertPitchEvent evt)
        {
            m_Settings?.SetInvertPitch(evt.invertPitch);
        }

        #endregion

        #region Dependencies

        /// <summary>
        /// Each service is looked up only while its field is null, so a failed lookup is retried on
        /// the next open. ClientSettings and the view are required; the applier and texture manager
        /// may stay null.
        /// </summary>
        private bool TryResolveDependencies()
        {
            if (m_Settings == null)
            {
                m_Settings = ServiceLocator.Get<ClientSettings>();
            }
            if (m_Settings == null)
            {
                Debug.LogWarning("[OptionsController] ClientSettings sind nicht registriert (nur Client).", this);
                return false;
            }
            if (m_Applier == null)
            {
                m_Applier = ServiceLocator.Get<ClientSettingsApplier>();
            }
            if (m_TextureManager == null)
            {
                m_TextureManager = ServiceLocator.Get<TextureManager>();
            }
            if (m_View == null)
            {
                m_View = App.GetComponentInChildren<OptionsView>(true);
            }
            if (m_View == null)
            {
                Debug.LogError("[OptionsController] Keine OptionsView unter der Application gefunden - GameObject " +
                               "mit UIDocument (OptionsView.uxml) und OptionsView anlegen.", this);
                return false;
            }
            return true;
        }

        #endregion

        #region Video / Graphics

        // "Reset" der Optionsseiten: setzt die aktuelle Seite auf die Build-Defaults zurueck.
        private void ResetVideo()
        {
            if (m_Applier == null)
            {
                Debug.LogWarning("[OptionsController] Ohne ClientSettingsApplier sind die Werte des Builds unbekannt.", this);
                return;
            }
            // Changes and redraws only the Video group; OnResetTab saves afterwards.
            m_Settings.SetVideo(m_Applier.DefaultVideo);
            ShowVideo(k_DefaultsRestoredText);
        }

        private void ResetGraphics()
        {
            if (m_Applier == null)
            {
                Debug.LogWarning("[OptionsController] Ohne ClientSettingsApplier sind die Werte des Builds unbekannt.", this);
                return;
            }
            m_Settings.SetGraphics(m_Applier.DefaultGraphics);
            ShowGraphics(k_DefaultsRestoredText);
        }

        private void ShowVideo(string status)
        {
            if (m_View.Video == null)
            {
                return;
            }
            // Lazy cache; the quality level names are read once and kept for later calls.
            if (m_QualityNames == null)
            {
                m_QualityNames = QualitySettings.names;
            }
            m_Resolutions.Clear();
            foreach (Resolution resolution in Screen.resolutions)
            {
                Vector2Int entry = new Vector2Int(resolution.width, resolution.height);
                if (!m_Resolutions.Contains(entry))
                {
                    m_Resolutions.Add(entry);
                }
            }
            // -1 means no display is selected; it stays -1 when no applier is present.
            int currentDisplay = -1;
            m_DisplayNames.Clear();
            if (m_Applier != null)
            {
                currentDisplay = m_Applier.GetDisplays(m_DisplayNames);
            }
            VideoChoices choices = new VideoChoices(m_Resolutions, m_QualityNames, m_DisplayNames, currentDisplay);
            m_View.Video.Show(m_Settings.Video, choices, status);
        }

        private void ShowGraphics(string status)
        {
            if (m_View.Graphics == null)
            {
                return;
            }
            m_View.Graphics.Show(m_Settings.Graphics, status);
        }

        #endregion

        #region Audio / Game / Mouse

        private void ShowAudio()
        {
            if (m_View.AudioMouse == null)
            {
                return;
            }
            m_View.AudioMouse.ShowAudio(m_Settings.Audio);
        }

        private void ShowGame()
        {
            if (m_View.Game == null)
            {
                return;
            }
            // Network stats are offered only when an applier exists and reports them as available.
            m_View.Game.Show(m_Settings.Game, m_Applier != null && m_Applier.IsNetworkStatsAvailable);
            ShowCrosshairPreview();
        }

        private void ShowMouse()
        {
            if (m_View.AudioMouse == null)
            {
                return;
            }
            m_View.AudioMouse.ShowMouse(m_Settings.MouseSensitivity, m_Settings.InvertPitch);
        }

        /// <summary>
        /// Vorschau des gewaehlten Fadenkreuzes in der gewaehlten Farbe.
        /// </summary>
        private void ShowCrosshairPreview()
        {
            if (m_View.Game == null)
            {
                return;
            }
            GameSettings game = m_Settings.Game;
            // The catalog sanitizes first. Off (0) gives null, 10 gives the "a" texture, and an
            // unlisted value such as 9 becomes 1, which gives the key "gfx/2d/crosshairb".
            string textureKey = CrosshairCatalog.GetTextureKey(game.drawCrosshair);
            // The preview texture is null when the crosshair is off, when there is no texture
            // manager, or when it returns no texture data.
            Texture2D texture = textureKey == null
                ? null
                : m_TextureManager?.GetTextureData(textureKey)?.Texture;
            // An out-of-range color index falls back to index 0. For example, crosshairColor 7
            // gives 0xFFFFFF, the first entry.
            Color color = SettingsColor.FromRgb(CrosshairCatalog.GetColorRgb(game.crosshairColor));
            m_View.Game.SetCrosshairPreview(texture, color);
        }

        #endregion
    }
}
