/*
 * Binds the game-settings controls of an options page to a private working copy of GameSettings.
 * The constructor looks up every named control. Only when all of them are found does it fill the
 * steppers' choice lists and subscribe the change handlers, and IsValid then gates Show,
 * SetCrosshairPreview and Detach. Show replaces the working copy with a clone of the given
 * settings and loads each control and value label from it. Each handler then writes one field of
 * that copy, clamped or mapped, refreshes its label and broadcasts the whole settings object. The
 * defaults button only broadcasts a reset request for the Game tab, and Detach removes exactly the
 * handlers the constructor added.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    // Game tab: changes are broadcast as a full copy of the game settings.
    internal sealed class OptionsGameTab
    {
        /// <summary>
        /// Passed with every Require lookup so each one names this tab as the requester.
        /// </summary>
        private const string k_Owner = "OptionsGameTab";

        /// <summary>
        /// These names are looked up in the page, so renaming an element in the page layout without
        /// changing the matching constant makes IsValid false.
        /// </summary>
        private const string k_CrosshairStepperName = "crosshair-stepper";
        private const string k_CrosshairPreviewName = "crosshair-preview";
        private const string k_CrosshairSizeSliderName = "crosshair-size-slider";
        private const string k_CrosshairSizeValueName = "crosshair-size-value";
        private const string k_CrosshairColorStepperName = "crosshair-color-stepper";
        private const string k_CrosshairNamesStepperName = "crosshair-names-stepper";
        private const string k_RangeSliderName = "third-person-range-slider";
        private const string k_RangeValueName = "third-person-range-value";
        private const string k_HeightSliderName = "third-person-height-slider";
        private const string k_HeightValueName = "third-person-height-value";
        private const string k_AlwaysRunStepperName = "always-run-stepper";
        private const string k_HudScaleSliderName = "hud-scale-slider";
        private const string k_HudScaleValueName = "hud-scale-value";
        private const string k_KillFeedStepperName = "kill-feed-stepper";
        private const string k_NotifyTimeRowName = "notify-time-row";
        private const string k_NotifyTimeSliderName = "notify-time-slider";
        private const string k_NotifyTimeValueName = "notify-time-value";
        private const string k_DrawTimerStepperName = "draw-timer-stepper";
        private const string k_DrawFpsStepperName = "draw-fps-stepper";
        private const string k_NetworkStatsRowName = "network-stats-row";
        private const string k_NetworkStatsStepperName = "network-stats-stepper";
        private const string k_DefaultsButtonName = "game-defaults-button";

        /// <summary>
        /// Toggled on the network-stats row by Show to hide it when no network stats are available.
        /// </summary>
        private const string k_HiddenClass = "ja-hidden";
        /// <summary>
        /// Label format for the notify time, so a value of 3 is shown as "3 s".
        /// </summary>
        private const string k_SecondsFormat = "{0} s";
        /// <summary>
        /// Snapping step for the HUD scale slider, in percent.
        /// </summary>
        private const int k_HudScaleStep = 5;

        private readonly Action<AppEvent> m_Broadcast;
        /// <summary>
        /// Filled once in the constructor in the same order as CrosshairCatalog.Choices, so stepper
        /// index i stands for Choices[i], which OnCrosshairChanged relies on.
        /// </summary>
        private readonly List<string> m_CrosshairLabels = new List<string>();
        private readonly ChoiceStepper m_Crosshair;
        private readonly VisualElement m_CrosshairPreview;
        private readonly SliderInt m_CrosshairSize;
        private readonly Label m_CrosshairSizeValue;
        private readonly ChoiceStepper m_CrosshairColor;
        private readonly ChoiceStepper m_CrosshairNames;
        private readonly SliderInt m_Range;
        private readonly Label m_RangeValue;
        private readonly SliderInt m_Height;
        private readonly Label m_HeightValue;
        private readonly ChoiceStepper m_AlwaysRun;
        private readonly SliderInt m_HudScale;
        private readonly Label m_HudScaleValue;
        private readonly ChoiceStepper m_KillFeed;
        private readonly VisualElement m_NotifyTimeRow;
        private readonly SliderInt m_NotifyTime;
        private readonly Label m_NotifyTimeValue;
        private readonly ChoiceStepper m_DrawTimer;
        private readonly ChoiceStepper m_DrawFps;
        private readonly VisualElement m_NetworkStatsRow;
        private readonly ChoiceStepper m_NetworkStats;
        private readonly Button m_Defaults;

        /// <summary>
        /// The handlers edit this object in place; it holds default settings until the first Show
        /// replaces it.
        /// </summary>
        private GameSettings m_Current = new GameSettings();

        public OptionsGameTab(VisualElement page, Action<AppEvent> broadcast)
        {
            m_Broadcast = broadcast;

            m_Crosshair = page.Require<ChoiceStepper>(k_CrosshairStepperName, k_Owner);
            m_CrosshairPreview = page.Require<VisualElement>(k_CrosshairPreviewName, k_Owner);
            m_CrosshairSize = page.Require<SliderInt>(k_CrosshairSizeSliderName, k_Owner);
            m_CrosshairSizeValue = page.Require<Label>(k_CrosshairSizeValueName, k_Owner);
            m_CrosshairColor = page.Require<ChoiceStepper>(k_CrosshairColorStepperName, k_Owner);
            m_CrosshairNames = page.Require<ChoiceStepper>(k_CrosshairNamesStepperName, k_Owner);
            m_Range = page.Require<SliderInt>(k_RangeSliderName, k_Owner);
            m_RangeValue = page.Require<Label>(k_RangeValueName, k_Owner);
            m_Height = page.Require<SliderInt>(k_HeightSliderName, k_Owner);
            m_HeightValue = page.Require<Label>(k_HeightValueName, k_Owner);
            m_AlwaysRun = page.Require<ChoiceStepper>(k_AlwaysRunStepperName, k_Owner);
            m_HudScale = page.Require<SliderInt>(k_HudScaleSliderName, k_Owner);
            m_HudScaleValue = page.Require<Label>(k_HudScaleValueName, k_Owner);
            m_KillFeed = page.Require<ChoiceStepper>(k_KillFeedStepperName, k_Owner);
            m_NotifyTimeRow = page.Require<VisualElement>(k_NotifyTimeRowName, k_Owner);
            m_NotifyTime = page.Require<SliderInt>(k_NotifyTimeSliderName, k_Owner);
            m_NotifyTimeValue = page.Require<Label>(k_NotifyTimeValueName, k_Owner);
            m_DrawTimer = page.Require<ChoiceStepper>(k_DrawTimerStepperName, k_Owner);
            m_DrawFps = page.Require<ChoiceStepper>(k_DrawFpsStepperName, k_Owner);
            m_NetworkStatsRow = page.Require<VisualElement>(k_NetworkStatsRowName, k_Owner);
            m_NetworkStats = page.Require<ChoiceStepper>(k_NetworkStatsStepperName, k_Owner);
            m_Defaults = page.Require<Button>(k_DefaultsButtonName, k_Owner);

            // If any lookup failed, the constructor returns before any choices are set or handlers
            // are subscribed, and every public method below returns early.
            IsValid = UIQueryExtensions.AllFound(m_Crosshair, m_CrosshairPreview, m_CrosshairSize, m_CrosshairSizeValue,
                m_CrosshairColor, m_CrosshairNames, m_Range, m_RangeValue, m_Height, m_HeightValue, m_AlwaysRun,
                m_HudScale, m_HudScaleValue, m_KillFeed, m_NotifyTimeRow, m_NotifyTime, m_NotifyTimeValue, m_DrawTimer,
                m_DrawFps, m_NetworkStatsRow, m_NetworkStats, m_Defaults);
            if (!IsValid)
            {
                return;
            }

            // The loop variable is a crosshair choice value, and its catalog label becomes the
            // stepper entry at the same position.
            foreach (int _ in CrosshairCatalog.Choices)
            {
                m_CrosshairLabels.Add(CrosshairCatalog.GetLabel(_));
            }

            // Every stepper starts at index 0 here; Show sets the real positions later.
            m_Crosshair.SetChoices(m_CrosshairLabels, 0);
            m_CrosshairColor.SetChoices(CrosshairCatalog.ColorLabels, 0);
            // For the on/off steppers, the handlers treat index 1 as on and any other index as
            // off.
            m_CrosshairNames.SetChoices(OptionsLabels.OnOff, 0);
            m_AlwaysRun.SetChoices(OptionsLabels.OnOff, 0);
            m_KillFeed.SetChoices(OptionsLabels.OnOff, 0);
            m_DrawTimer.SetChoices(OptionsLabels.OnOff, 0);
            m_DrawFps.SetChoices(OptionsLabels.OnOff, 0);
            m_NetworkStats.SetChoices(OptionsLabels.OnOff, 0);

            // Each subscription here has a matching removal in Detach, so a control added here
            // must also be removed there.
            m_Crosshair.OnIndexChanged += OnCrosshairChanged;
            m_CrosshairSize.RegisterValueChangedCallback(OnCrosshairSizeChanged);
            m_CrosshairColor.OnIndexChanged += OnCrosshairColorChanged;
            m_CrosshairNames.OnIndexChanged += OnCrosshairNamesChanged;
            m_Range.RegisterValueChangedCallback(OnRangeChanged);
            m_Height.RegisterValueChangedCallback(OnHeightChanged);
            m_AlwaysRun.OnIndexChanged += OnAlwaysRunChanged;
            m_HudScale.RegisterValueChangedCallback(OnHudScaleChanged);
            m_KillFeed.OnIndexChanged += OnKillFeedChanged;
            m_NotifyTime.RegisterValueChangedCallback(OnNotifyTimeChanged);
            m_DrawTimer.OnIndexChanged += OnDrawTimerChanged;
            m_DrawFps.OnIndexChanged += OnDrawFpsChanged;
            m_NetworkStats.OnIndexChanged += OnNetworkStatsChanged;

            m_Defaults.RegisterCallback<ClickEvent>(OnClickDefaults);
        }

        public bool IsValid { get; }

        /// <summary>
        /// hasNetworkStats only decides whether the network-stats row is visible; the stepper's
        /// value is loaded either way.
        /// </summary>
        public void Show(GameSettings game, bool hasNetworkStats)
        {
            if (!IsValid)
            {
                return;
            }

            // The handlers mutate m_Current, so it is taken from game.Clone() rather than holding
            // the caller's object.
            m_Current = game.Clone();

            // Show loads values with the WithoutNotify setters so that loading is kept apart from
            // the change handlers and their broadcasts. IndexOf maps the stored crosshair value to
            // its position in the list built from Choices.
            m_Crosshair.SetIndexWithoutNotify(CrosshairCatalog.IndexOf(game.drawCrosshair));
            // Unlike the handlers, Show does not clamp, so this label shows the stored value as
            // given.
            m_CrosshairSize.SetValueWithoutNotify(game.crosshairSize);
            m_CrosshairSizeValue.text = game.crosshairSize.ToString();
            m_CrosshairColor.SetIndexWithoutNotify(game.crosshairColor);
            m_CrosshairNames.SetIndexWithoutNotify(OptionsLabels.ToIndex(game.drawCrosshairNames));

            m_Range.SetValueWithoutNotify(game.thirdPersonRange);
            m_RangeValue.text = game.thirdPersonRange.ToString();
            m_Height.SetValueWithoutNotify(game.thirdPersonVertOffset);
            m_HeightValue.text = game.thirdPersonVertOffset.ToString();
            m_AlwaysRun.SetIndexWithoutNotify(OptionsLabels.ToIndex(game.alwaysRun));

            // hudScale is stored in another unit and converted to a percent for both the slider
            // and its label.
            int percent = SettingsMath.ToPercent(game.hudScale);
            m_HudScale.SetValueWithoutNotify(percent);
            m_HudScaleValue.text = OptionsLabels.FormatPercent(percent);

            m_KillFeed.SetIndexWithoutNotify(OptionsLabels.ToIndex(game.drawKillFeed));
            m_NotifyTime.SetValueWithoutNotify(game.notifyTime);
            m_NotifyTimeValue.text = string.Format(k_SecondsFormat, game.notifyTime);
            // The notify-time row is enabled only while the kill feed is on, the same rule that
            // OnKillFeedChanged applies.
            m_NotifyTimeRow.SetEnabled(game.drawKillFeed);

            m_DrawTimer.SetIndexWithoutNotify(OptionsLabels.ToIndex(game.drawTimer));
            m_DrawFps.SetIndexWithoutNotify(OptionsLabels.ToIndex(game.drawFps));
            m_NetworkStats.SetIndexWithoutNotify(OptionsLabels.ToIndex(game.showNetworkStats));
            // The hidden class is added when hasNetworkStats is false and removed when it is true.
            m_NetworkStatsRow.EnableInClassList(k_HiddenClass, !hasNetworkStats);
        }

        /// <summary>
        /// A null texture clears the background image with StyleKeyword.None, while the tint is
        /// applied in both cases.
        /// </summary>
        public void SetCrosshairPreview(Texture2D texture, Color tint)
        {
            if (!IsValid)
            {
                return;
            }

            m_CrosshairPreview.style.backgroundImage = texture != null
                ? new StyleBackground(texture)
                : new StyleBackground(StyleKeyword.None);
            m_CrosshairPreview.style.unityBackgroundImageTintColor = tint;
        }

        /// <summary>
        /// If the tab is invalid, the constructor subscribed nothing, so there is nothing to
        /// remove.
        /// </summary>
        public void Detach()
        {
            if (!IsValid)
            {
                return;
            }

            m_Crosshair.OnIndexChanged -= OnCrosshairChanged;
            m_CrosshairSize.UnregisterValueChangedCallback(OnCrosshairSizeChanged);
            m_CrosshairColor.OnIndexChanged -= OnCrosshairColorChanged;
            m_CrosshairNames.OnIndexChanged -= OnCrosshairNamesChanged;
            m_Range.UnregisterValueChangedCallback(OnRangeChanged);
            m_Height.UnregisterValueChangedCallback(OnHeightChanged);
            m_AlwaysRun.OnIndexChanged -= OnAlwaysRunChanged;
            m_HudScale.UnregisterValueChangedCallback(OnHudScaleChanged);
            m_KillFeed.OnIndexChanged -= OnKillFeedChanged;
            m_NotifyTime.UnregisterValueChangedCallback(OnNotifyTimeChanged);
            m_DrawTimer.OnIndexChanged -= OnDrawTimerChanged;
            m_DrawFps.OnIndexChanged -= OnDrawFpsChanged;
            m_NetworkStats.OnIndexChanged -= OnNetworkStatsChanged;

            m_Defaults.UnregisterCallback<ClickEvent>(OnClickDefaults);
        }

        private void OnCrosshairChanged(int index)
        {
            // The stepper index is used directly as a position in Choices.
            m_Current.drawCrosshair = CrosshairCatalog.Choices[index];
            BroadcastChange();
        }

        private void OnCrosshairSizeChanged(ChangeEvent<int> evt)
        {
            // The label shows the clamped value, not evt.newValue, so it always matches what is
            // broadcast.
            m_Current.crosshairSize = SettingsMath.ClampCrosshairSize(evt.newValue);
            m_CrosshairSizeValue.text = m_Current.crosshairSize.ToString();
            BroadcastChange();
        }

        private void OnCrosshairColorChanged(int index)
        {
            // The stepper index is passed through SanitizeColor before it is stored as the color.
            m_Current.crosshairColor = CrosshairCatalog.SanitizeColor(index);
            BroadcastChange();
        }

        private void OnCrosshairNamesChanged(int index)
        {
            // Index 1 gives true and any other index gives false.
            m_Current.drawCrosshairNames = index == 1;
            BroadcastChange();
        }

        private void OnRangeChanged(ChangeEvent<int> evt)
        {
            m_Current.thirdPersonRange = SettingsMath.ClampThirdPersonRange(evt.newValue);
            m_RangeValue.text = m_Current.thirdPersonRange.ToString();
            BroadcastChange();
        }

        private void OnHeightChanged(ChangeEvent<int> evt)
        {
            m_Current.thirdPersonVertOffset = SettingsMath.ClampThirdPersonVertOffset(evt.newValue);
            m_HeightValue.text = m_Current.thirdPersonVertOffset.ToString();
            BroadcastChange();
        }

        private void OnAlwaysRunChanged(int index)
        {
            m_Current.alwaysRun = index == 1;
            BroadcastChange();
        }

        // The stored value and its label snap to 5 % steps.
        private void OnHudScaleChanged(ChangeEvent<int> evt)
        {
            // The value is rounded to the nearest multiple of the step. For example, 87 / 5 = 17.4
            // rounds to 17 and gives 85, while 88 / 5 = 17.6 rounds to 18 and gives 90. The slider
            // itself keeps the raw value.
            int snapped = Mathf.RoundToInt(evt.newValue / (float)k_HudScaleStep) * k_HudScaleStep;
            m_Current.hudScale = SettingsMath.ClampHudScale(SettingsMath.FromPercent(snapped));
            // The label is derived back from the clamped, stored hudScale, so it still matches if
            // clamping moved the snapped value.
            m_HudScaleValue.text = OptionsLabels.FormatPercent(SettingsMath.ToPercent(m_Current.hudScale));
            BroadcastChange();
        }

        private void OnKillFeedChanged(int index)
        {
            m_Current.drawKillFeed = index == 1;
            // Only the row's enabled state changes; notifyTime keeps its value while the kill feed
            // is off.
            m_NotifyTimeRow.SetEnabled(m_Current.drawKillFeed);
            BroadcastChange();
        }

        private void OnNotifyTimeChanged(ChangeEvent<int> evt)
        {
            // The value is clamped before it is stored and formatted, so the label shows the same
            // seconds that are broadcast.
            m_Current.notifyTime = SettingsMath.ClampNotifyTime(evt.newValue);
            m_NotifyTimeValue.text = string.Format(k_SecondsFormat, m_Current.notifyTime);
            BroadcastChange();
        }

        private void OnDrawTimerChanged(int index)
        {
            m_Current.drawTimer = index == 1;
            BroadcastChange();
        }

        private void OnDrawFpsChanged(int index)
        {
            m_Current.drawFps = index == 1;
            BroadcastChange();
        }

        private void OnNetworkStatsChanged(int index)
        {
            m_Current.showNetworkStats = index == 1;
            BroadcastChange();
        }

        private void OnClickDefaults(ClickEvent evt)
        {
            // No field of m_Current changes here and no ChangeGameSettingsEvent is sent; the event
            // only names the Game tab.
            m_Broadcast(new ResetOptionsTabEvent { tab = OptionsTab.Game });
        }

        private void BroadcastChange()
        {
            // Every handler ends here, sending the full settings object from Clone() rather than
            // m_Current itself, even when only one field changed.
            m_Broadcast(new ChangeGameSettingsEvent { game = m_Current.Clone() });
        }
    }
}
