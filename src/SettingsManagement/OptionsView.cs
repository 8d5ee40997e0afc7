/*
 * Binds the Options screen. On enable it finds a back button, six tab buttons and six pages in the
 * UIDocument, builds one controller object per page (the audio and mouse pages share one) and
 * hooks up clicks. On disable it unhooks everything and drops the controllers. Clicks never switch
 * pages themselves: they broadcast a close or tab-select event, and the visible page changes only
 * when SelectTab is called. Tab buttons and pages are matched by array position, which is cast to
 * and from OptionsTab.
 */
using System;
using Synotia.JediArena.Runtime.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
  /// <summary>
  ///   The Options home: a left menu and six tab pages in one document.
  ///
  ///   Not a StackView: the tabs never push or pop, and exactly one page is shown
  ///   at a time.
  /// </summary>
  [RequireComponent(typeof(UIDocument))]
  [DisallowMultipleComponent]
  internal class OptionsView : View<BaseApplication>
  {
    private const string k_BackButtonName = "back-button";
    private const string k_VideoTabName = "video-tab";
    private const string k_GraphicsTabName = "graphics-tab";
    private const string k_AudioTabName = "audio-tab";
    private const string k_GameTabName = "game-tab";
    private const string k_MouseTabName = "mouse-tab";
    private const string k_ControlsTabName = "controls-tab";
    private const string k_VideoPageName = "video-page";
    private const string k_GraphicsPageName = "graphics-page";
    private const string k_AudioPageName = "audio-page";
    private const string k_GamePageName = "game-page";
    private const string k_MousePageName = "mouse-page";
    private const string k_ControlsPageName = "controls-page";
    /// <summary>
    /// Position i in both name arrays must match the OptionsTab value that casts to i, because
    /// SelectTab, GetPage and OnClickTab convert between them by cast.
    /// </summary>
    private static readonly string[] s_TabButtonNames =
    {
      k_VideoTabName, k_GraphicsTabName, k_AudioTabName, k_GameTabName, k_MouseTabName, k_ControlsTabName
    };
    private static readonly string[] s_PageNames =
    {
      k_VideoPageName, k_GraphicsPageName, k_AudioPageName, k_GamePageName, k_MousePageName, k_ControlsPageName
    };

    private const string k_HiddenClass = "ja-hidden";
    private const string k_TabSelectedClass = "ja-tab--selected";

    private UIDocument m_UIDocument;

    /// <summary>
    /// Both arrays are sized from the name arrays, so index i of the buttons and the pages always
    /// refers to the same tab.
    /// </summary>
    private readonly Button[] m_TabButtons = new Button[s_TabButtonNames.Length];
    private readonly VisualElement[] m_Pages = new VisualElement[s_PageNames.Length];

    // The tabs: created in OnEnable, detached and dropped in OnDisable.
    public OptionsVideoTab Video { get; private set; }
    public OptionsGraphicsTab Graphics { get; private set; }
    public OptionsAudioMouseTab AudioMouse { get; private set; }
    public OptionsGameTab Game { get; private set; }
    public OptionsControlsTab Controls { get; private set; }
    public OptionsTab CurrentTab => m_CurrentTab;

    private OptionsTab m_CurrentTab;

    private Button m_BackButton;
    private bool m_IsBound;

    private void Awake()
    {
      m_UIDocument = GetComponent<UIDocument>();
    }

    private void OnEnable()
    {
      VisualElement root = m_UIDocument.rootVisualElement;
      UIEmbeddedScreen.Apply(m_UIDocument);

      m_BackButton = root.Require<Button>(k_BackButtonName, nameof(OptionsView));
      for (int i = 0; i < m_TabButtons.Length; i++)
      {
        m_TabButtons[i] = root.Require<Button>(s_TabButtonNames[i], nameof(OptionsView));
        m_Pages[i] = root.Require<VisualElement>(s_PageNames[i], nameof(OptionsView));
      }

      // If any element is missing, no tab controllers are built and no callbacks are registered.
      // After that, OnDisable does nothing, and SelectTab only stores the tab.
      m_IsBound = m_BackButton != null && UIQueryExtensions.AllFound(m_TabButtons) && UIQueryExtensions.AllFound(m_Pages);
      if (!m_IsBound) return;

      // Each controller receives its own page root and the view's Broadcast method, which it uses
      // to raise events.
      Video = new OptionsVideoTab(GetPage(OptionsTab.Video), Broadcast);
      Graphics = new OptionsGraphicsTab(GetPage(OptionsTab.Graphics), Broadcast);
      AudioMouse = new OptionsAudioMouseTab(
          GetPage(OptionsTab.Audio), GetPage(OptionsTab.Mouse), Broadcast);
      Game = new OptionsGameTab(GetPage(OptionsTab.Game), Broadcast);
      Controls = new OptionsControlsTab(GetPage(OptionsTab.Controls), Broadcast);

      m_BackButton.RegisterCallback<ClickEvent>(OnClickBack);
      foreach (Button button in m_TabButtons) button.RegisterCallback<ClickEvent>(OnClickTab);

      // Reapplies the tab stored before the view was last disabled, or the enum's default value on
      // the first enable.
      SelectTab(m_CurrentTab);
    }

    private void OnDisable()
    {
      if (!m_IsBound) return;
      // Cleared first, so a repeated disable does not unregister callbacks or detach the tabs
      // twice.
      m_IsBound = false;

      m_BackButton.UnregisterCallback<ClickEvent>(OnClickBack);
      foreach (Button button in m_TabButtons) button.UnregisterCallback<ClickEvent>(OnClickTab);

      Video.Detach();
      Graphics.Detach();
      AudioMouse.Detach();
      Game.Detach();
      Controls.Detach();

      Video = null;
      Graphics = null;
      AudioMouse = null;
      Game = null;
      Controls = null;
    }

    /// <summary>
    ///   Shows one page and hides the rest. Exactly one at a time.
    /// </summary>
    public void SelectTab(OptionsTab tab)
    {
      // Stored even when unbound, so OnEnable can apply it once the elements are found.
      m_CurrentTab = tab;
      if (!m_IsBound) return;

      for (int i = 0; i < m_Pages.Length; i++)
      {
        bool selected = i == (int) tab;
        m_Pages[i].EnableInClassList(k_HiddenClass, !selected);
        m_TabButtons[i].EnableInClassList(k_TabSelectedClass, selected);
      }
    }

    private VisualElement GetPage(OptionsTab tab) => m_Pages[(int) tab];

    private void OnClickBack(ClickEvent evt)
    {
      UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
      Broadcast(new CloseOptionsEvent());
    }

    private void OnClickTab(ClickEvent evt)
    {
      // currentTarget is the button the handler was registered on, so its position picks the tab.
      // Any target not in the array is ignored.
      int index = Array.IndexOf(m_TabButtons, evt.currentTarget as Button);
      if (index < 0) return;
      UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
      Broadcast(new SelectOptionsTabEvent { tab = (OptionsTab) index });
    }
  }
}
