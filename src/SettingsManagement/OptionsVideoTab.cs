using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
  // The Video tab. Every field is a ChoiceStepper except the two sliders, and all of
  // them edit a pending copy: nothing is sent until Apply is clicked, and Revert
  // restores what was last applied.
  //
  // The owning view calls Detach itself when it is disabled.
  internal sealed class OptionsVideoTab
  {
    private const string k_Owner = "OptionsVideoTab";

    private const string k_DisplayRowName = "display-row";
    private const string k_DisplayStepperName = "display-stepper";
    private const string k_ResolutionStepperName = "resolution-stepper";
    private const string k_DisplayModeStepperName = "display-mode-stepper";
    private const string k_VSyncStepperName = "vsync-stepper";
    private const string k_FrameRateStepperName = "frame-rate-stepper";
    private const string k_QualityRowName = "quality-row";
    private const string k_QualityStepperName = "quality-stepper";
    private const string k_FovSliderName = "fov-slider";
    private const string k_FovValueName = "fov-value";
    private const string k_BrightnessSliderName = "brightness-slider";
    private const string k_BrightnessValueName = "brightness-value";
    private const string k_StatusName = "video-status";
    private const string k_DefaultsButtonName = "video-defaults-button";
    private const string k_RevertButtonName = "video-revert-button";
    private const string k_ApplyButtonName = "video-apply-button";

    private const string k_HiddenClass = "ja-hidden";

    private const string k_NativeResolutionText = "Desktop";
    private const string k_UnlimitedText = "Unlimited";
    private const string k_CameraDefaultText = "Default";
    private const string k_PendingText = "Changes are not applied yet.";
    private const int k_MinDisplaysForChoice = 2;
    private const int k_MinQualityLevelsForChoice = 2;

    // Slider values at or below this mean "leave the camera alone", stored as 0.
    private const int k_FovSliderDefault = 59;

    /// <summary>
    /// These are kept ascending, and 0 means no cap ("Unlimited"). The saved cap is merged in and
    /// the list is re-sorted.
    /// </summary>
    private static readonly int[] s_FrameRateCaps = { 0, 30, 60, 75, 90, 120, 144, 165, 240 };
    /// <summary>
    /// This list runs parallel to s_DisplayModeLabels. A control index maps to a mode by position,
    /// so both must keep the same length and order.
    /// </summary>
    private static readonly int[] s_DisplayModes =
    {
      (int) FullScreenMode.ExclusiveFullScreen,
      (int) FullScreenMode.FullScreenWindow,
      (int) FullScreenMode.Windowed
    };
    private static readonly string[] s_DisplayModeLabels = { "Fullscreen", "Borderless window", "Windowed" };

    public bool IsValid { get; }

    private readonly Action<AppEvent> m_Broadcast;
    private readonly VisualElement m_DisplayRow;
    private readonly ChoiceStepper m_Display;
    private readonly ChoiceStepper m_Resolution;
    private readonly ChoiceStepper m_DisplayMode;
    private readonly ChoiceStepper m_VSync;
    private readonly ChoiceStepper m_FrameRate;
    private readonly VisualElement m_QualityRow;
    private readonly ChoiceStepper m_Quality;
    private readonly SliderInt m_Fov;
    private readonly Label m_FovValue;
    private readonly SliderInt m_Brightness;
    private readonly Label m_BrightnessValue;
    private readonly Label m_Status;
    private readonly Button m_Defaults;
    private readonly Button m_Revert;
    private readonly Button m_Apply;

    // The applied settings and the copy the controls edit.
    private VideoSettings m_Stored = new VideoSettings();
    private VideoSettings m_Pending = new VideoSettings();
    private int m_CurrentDisplayIndex;

    // The values behind the resolution and frame rate choices, in the same order as
    // their labels, so an index from the control maps straight back to a value.
    // They are rebuilt on every Show.
    private readonly List<Vector2Int> m_Resolutions = new List<Vector2Int>();
    private readonly List<int> m_FrameRates = new List<int>();
    /// <summary>
    /// This is a scratch list shared by both fills and cleared before each one.
    /// </summary>
    private readonly List<string> m_Labels = new List<string>();

    public OptionsVideoTab(VisualElement page, Action<AppEvent> broadcast)
    {
      m_Broadcast = broadcast;

      m_DisplayRow = page.Require<VisualElement>(k_DisplayRowName, k_Owner);
      m_Display = page.Require<ChoiceStepper>(k_DisplayStepperName, k_Owner);
      m_Resolution = page.Require<ChoiceStepper>(k_ResolutionStepperName, k_Owner);
      m_DisplayMode = page.Require<ChoiceStepper>(k_DisplayModeStepperName, k_Owner);
      m_VSync = page.Require<ChoiceStepper>(k_VSyncStepperName, k_Owner);
      m_FrameRate = page.Require<ChoiceStepper>(k_FrameRateStepperName, k_Owner);
      m_QualityRow = page.Require<VisualElement>(k_QualityRowName, k_Owner);
      m_Quality = page.Require<ChoiceStepper>(k_QualityStepperName, k_Owner);
      m_Fov = page.Require<SliderInt>(k_FovSliderName, k_Owner);
      m_FovValue = page.Require<Label>(k_FovValueName, k_Owner);
      m_Brightness = page.Require<SliderInt>(k_BrightnessSliderName, k_Owner);
      m_BrightnessValue = page.Require<Label>(k_BrightnessValueName, k_Owner);
      m_Status = page.Require<Label>(k_StatusName, k_Owner);
      m_Defaults = page.Require<Button>(k_DefaultsButtonName, k_Owner);
      m_Revert = page.Require<Button>(k_RevertButtonName, k_Owner);
      m_Apply = page.Require<Button>(k_ApplyButtonName, k_Owner);

      // If any element is missing, no callback is registered, and Show and Detach do nothing.
      IsValid = UIQueryExtensions.AllFound(
          m_DisplayRow, m_Display, m_Resolution, m_DisplayMode, m_VSync, m_FrameRate,
          m_QualityRow, m_Quality, m_Fov, m_FovValue, m_Brightness, m_BrightnessValue,
          m_Status, m_Defaults, m_Revert, m_Apply);

      if (!IsValid) return;

      m_Display.OnIndexChanged += OnDisplayChanged;
      m_Resolution.OnIndexChanged += OnResolutionChanged;
      m_DisplayMode.OnIndexChanged += OnDisplayModeChanged;
      m_VSync.OnIndexChanged += OnVSyncChanged;
      m_FrameRate.OnIndexChanged += OnFrameRateChanged;
      m_Quality.OnIndexChanged += OnQualityChanged;
      m_Fov.RegisterValueChangedCallback(OnFovChanged);
      m_Brightness.RegisterValueChangedCallback(OnBrightnessChanged);
      m_Defaults.RegisterCallback<ClickEvent>(OnClickDefaults);
      m_Revert.RegisterCallback<ClickEvent>(OnClickRevert);
      m_Apply.RegisterCallback<ClickEvent>(OnClickApply);
    }

    // Fills the controls from the applied settings. A saved resolution or frame rate
    // cap that the lists do not offer is added to them rather than dropped.
    public void Show(VideoSettings stored, VideoChoices choices, string status)
    {
      if (!IsValid) return;

      // Kept as a clone so that Revert and the pending check compare against this snapshot, not
      // the caller's object.
      m_Stored = stored.Clone();
      // A negative current display index is clamped to the first display.
      m_CurrentDisplayIndex = Mathf.Max(choices.CurrentDisplayIndex, 0);

      // Both fills read m_Stored to append the saved size and cap, so m_Stored must be set before
      // them.
      FillResolutions(choices.Resolutions);
      FillFrameRates();

      m_Display.SetChoices(choices.DisplayNames);
      // With fewer than two displays there is nothing to choose, so the whole row is hidden.
      m_DisplayRow.EnableInClassList(k_HiddenClass, choices.DisplayNames.Count < k_MinDisplaysForChoice);
      m_DisplayMode.SetChoices(s_DisplayModeLabels);
      m_VSync.SetChoices(OptionsLabels.OnOff);
      m_Quality.SetChoices(choices.QualityNames);
      m_QualityRow.EnableInClassList(k_HiddenClass, choices.QualityNames.Count < k_MinQualityLevelsForChoice);

      // Must run after the fills and after the display choices are set. It looks up indices in the
      // rebuilt lists and reads the display ChoiceCount.
      ShowValues();
      m_Status.text = status;
    }

    // Unsubscribes from every control.
    public void Detach()
    {
      if (!IsValid) return;

      m_Display.OnIndexChanged -= OnDisplayChanged;
      m_Resolution.OnIndexChanged -= OnResolutionChanged;
      m_DisplayMode.OnIndexChanged -= OnDisplayModeChanged;
      m_VSync.OnIndexChanged -= OnVSyncChanged;
      m_FrameRate.OnIndexChanged -= OnFrameRateChanged;
      m_Quality.OnIndexChanged -= OnQualityChanged;
      m_Fov.UnregisterValueChangedCallback(OnFovChanged);
      m_Brightness.UnregisterValueChangedCallback(OnBrightnessChanged);
      m_Defaults.UnregisterCallback<ClickEvent>(OnClickDefaults);
      m_Revert.UnregisterCallback<ClickEvent>(OnClickRevert);
      m_Apply.UnregisterCallback<ClickEvent>(OnClickApply);
    }

    // Resets the pending copy to the applied one and shows it without firing the
    // controls' change callbacks. Used after Show and after Revert.
    private void ShowValues()
    {
      // The controls edit this separate clone, so m_Stored changes only when Show is called again.
      m_Pending = m_Stored.Clone();

      // A saved display that is negative or no longer in the list falls back to the
      // display the window is on now.
      bool storedDisplayExists = m_Stored.displayIndex >= 0 && m_Stored.displayIndex < m_Display.ChoiceCount;
      m_Display.SetIndexWithoutNotify(storedDisplayExists ? m_Stored.displayIndex : m_CurrentDisplayIndex);
      // This lookup always succeeds, because FillResolutions appended the saved size. A saved 0 x
      // 0 maps to index 0, "Desktop".
      m_Resolution.SetIndexWithoutNotify(m_Resolutions.IndexOf(new Vector2Int(m_Stored.width, m_Stored.height)));
      // A saved mode that is not in s_DisplayModes shows as the first entry, exclusive fullscreen.
      m_DisplayMode.SetIndexWithoutNotify(Mathf.Max(Array.IndexOf(s_DisplayModes, m_Stored.fullScreenMode), 0));
      m_VSync.SetIndexWithoutNotify(OptionsLabels.ToIndex(m_Stored.vSync));
      // This lookup always succeeds, because FillFrameRates added the saved cap.
      m_FrameRate.SetIndexWithoutNotify(m_FrameRates.IndexOf(m_Stored.frameRateCap));
      // The quality level is used directly as the choice index.
      m_Quality.SetIndexWithoutNotify(m_Stored.qualityLevel);

      // A stored 0 puts the slider at the default, which ShowFovValue labels "Default".
      int fieldOfView = m_Stored.fieldOfView == 0 ? k_FovSliderDefault : m_Stored.fieldOfView;
      m_Fov.SetValueWithoutNotify(fieldOfView);
      ShowFovValue(fieldOfView);

      int brightnessPercent = SettingsMath.ToPercent(m_Stored.brightness);
      m_Brightness.SetValueWithoutNotify(brightnessPercent);
      m_BrightnessValue.text = OptionsLabels.FormatPercent(brightnessPercent);
    }

    // Offers, in order, the reset choice, every size the display reports, and the size
    // already saved. The saved one is appended only when the display no longer offers
    // it; otherwise the list would carry it twice under two labels.
    private void FillResolutions(IReadOnlyList<Vector2Int> resolutions)
    {
      m_Resolutions.Clear();
      // Index 0 is always the zero size, shown as "Desktop" and stored as width and height 0.
      m_Resolutions.Add(Vector2Int.zero);
      foreach (Vector2Int resolution in resolutions)
        if (!m_Resolutions.Contains(resolution)) m_Resolutions.Add(resolution);

      var stored = new Vector2Int(m_Stored.width, m_Stored.height);
      if (!m_Resolutions.Contains(stored)) m_Resolutions.Add(stored);

      m_Labels.Clear();
      foreach (Vector2Int resolution in m_Resolutions)
        m_Labels.Add(resolution == Vector2Int.zero ? k_NativeResolutionText
            : $"{resolution.x} x {resolution.y}");
      m_Resolution.SetChoices(m_Labels);
    }

    private void FillFrameRates()
    {
      m_FrameRates.Clear();
      m_FrameRates.AddRange(s_FrameRateCaps);
      if (!m_FrameRates.Contains(m_Stored.frameRateCap))
      {
        m_FrameRates.Add(m_Stored.frameRateCap);
        // Sorting keeps the labels ascending. For example, a saved 100 lands between 90 and 120,
        // and 0 stays first unless a saved cap is negative.
        m_FrameRates.Sort();
      }

      m_Labels.Clear();
      foreach (int cap in m_FrameRates)
        m_Labels.Add(cap == 0 ? k_UnlimitedText : $"{cap} fps");
      m_FrameRate.SetChoices(m_Labels);
    }

    private void OnDisplayChanged(int index) { m_Pending.displayIndex = index; ShowPending(); }

    private void OnResolutionChanged(int index)
    {
      // The index comes from the same list the labels were built from, so it always maps to a
      // size.
      m_Pending.width = m_Resolutions[index].x;
      m_Pending.height = m_Resolutions[index].y;
      ShowPending();
    }

    private void OnDisplayModeChanged(int index) { m_Pending.fullScreenMode = s_DisplayModes[index]; ShowPending(); }

    /// <summary>
    /// Only index 1 counts as on; every other index stores false.
    /// </summary>
    private void OnVSyncChanged(int index) { m_Pending.vSync = index == 1; ShowPending(); }

    private void OnFrameRateChanged(int index) { m_Pending.frameRateCap = m_FrameRates[index]; ShowPending(); }

    private void OnQualityChanged(int index) { m_Pending.qualityLevel = index; ShowPending(); }

    // Maps the slider value back to the stored one: values up to the default mean 0
    // (leave the camera alone).
    private void OnFovChanged(ChangeEvent<int> evt)
    {
      // For example, a slider at 59 or below stores 0, and a slider at 75 stores 75.
      m_Pending.fieldOfView = evt.newValue <= k_FovSliderDefault ? 0 : evt.newValue;
      ShowFovValue(evt.newValue);
      ShowPending();
    }

    private void OnBrightnessChanged(ChangeEvent<int> evt)
    {
      // The percent is converted back and clamped before it is stored.
      m_Pending.brightness = SettingsMath.ClampBrightness(SettingsMath.FromPercent(evt.newValue));
      m_BrightnessValue.text = OptionsLabels.FormatPercent(evt.newValue);
      ShowPending();
    }

    /// <summary>
    /// The defaults are not set here; the request is broadcast for the Video tab.
    /// </summary>
    private void OnClickDefaults(ClickEvent evt) => m_Broadcast(new ResetOptionsTabEvent { tab = OptionsTab.Video });

    // Local, synchronous: the pending copy simply falls back to the applied one.
    private void OnClickRevert(ClickEvent evt) { ShowValues(); m_Status.text = string.Empty; }

    /// <summary>
    /// A clone is sent, so later edits to the controls do not change it. m_Stored is not updated,
    /// so the pending text stays until Show runs again.
    /// </summary>
    private void OnClickApply(ClickEvent evt) => m_Broadcast(new ApplyVideoSettingsEvent { video = m_Pending.Clone() });

    private void ShowFovValue(int sliderValue)
    {
      m_FovValue.text = sliderValue <= k_FovSliderDefault ? k_CameraDefaultText : sliderValue.ToString();
    }

    private void ShowPending()
    {
      // The status clears as soon as every pending value matches the applied one again.
      m_Status.text = m_Pending.IsSameAs(m_Stored) ? string.Empty : k_PendingText;
    }
  }
}
