/*
 * Binds the audio and mouse pages of the settings screen to the rest of the app in both
 * directions. ShowAudio and ShowMouse push stored values into the controls without raising change
 * events. User edits come back through callbacks that format a label and broadcast an AppEvent.
 * The tab keeps no setting values of its own: every change leaves through the broadcast delegate,
 * and the controls are redrawn only when a caller invokes a Show method again. The constructor
 * looks up all controls once and subscribes only if every one was found, and Detach is needed to
 * remove those subscriptions.
 */
using System;
using JetBrains.Annotations;
using Synotia.JediArena.Runtime.Core;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Выводит и обрабатывает вкладки «Звук» и «Мышь» экрана настроек.
    /// </summary>
    internal sealed class OptionsAudioMouseTab
    {
        private const string k_Owner = "OptionsAudioMouseTab";

        private const string k_MasterSliderName = "master-volume-slider";
        private const string k_MasterValueName = "master-volume-value";
        private const string k_SfxSliderName = "sfx-volume-slider";
        private const string k_SfxValueName = "sfx-volume-value";
        private const string k_MusicSliderName = "music-volume-slider";
        private const string k_MusicValueName = "music-volume-value";
        private const string k_UiSliderName = "ui-volume-slider";
        private const string k_UiValueName = "ui-volume-value";
        private const string k_MusicEnabledStepperName = "music-enabled-stepper";
        private const string k_MuteUnfocusedStepperName = "mute-unfocused-stepper";
        private const string k_AudioDefaultsButtonName = "audio-defaults-button";
        private const string k_SensitivitySliderName = "sensitivity-slider";
        private const string k_SensitivityValueName = "sensitivity-value";
        private const string k_InvertPitchStepperName = "invert-pitch-stepper";
        private const string k_MouseDefaultsButtonName = "mouse-defaults-button";

        private const string k_SensitivityFormat = "0.00";

        /// <summary>
        /// Sole outlet for user edits; handlers build an event and pass it here without checking or
        /// storing the value.
        /// </summary>
        [NotNull] private readonly Action<AppEvent> m_Broadcast;

        /// <summary>
        /// Element fields are annotated CanBeNull; all fifteen feed IsValid, and every public
        /// method returns early when it is false, so the handlers only ever run with all of them
        /// present.
        /// </summary>
        [CanBeNull] private readonly SliderInt m_Master;
        [CanBeNull] private readonly Label m_MasterValue;
        [CanBeNull] private readonly SliderInt m_Sfx;
        [CanBeNull] private readonly Label m_SfxValue;
        [CanBeNull] private readonly SliderInt m_Music;
        [CanBeNull] private readonly Label m_MusicValue;
        [CanBeNull] private readonly SliderInt m_Ui;
        [CanBeNull] private readonly Label m_UiValue;
        [CanBeNull] private readonly ChoiceStepper m_MusicEnabled;
        [CanBeNull] private readonly ChoiceStepper m_MuteUnfocused;
        [CanBeNull] private readonly Button m_AudioDefaults;

        [CanBeNull] private readonly Slider m_Sensitivity;
        [CanBeNull] private readonly Label m_SensitivityValue;
        [CanBeNull] private readonly ChoiceStepper m_InvertPitch;
        [CanBeNull] private readonly Button m_MouseDefaults;

        /// <summary>
        /// Находит элементы и подписывается на их изменения.
        /// </summary>
        public OptionsAudioMouseTab(
            [NotNull] VisualElement audioPage,
            [NotNull] VisualElement mousePage,
            [NotNull] Action<AppEvent> broadcast)
        {
            m_Broadcast = broadcast;

            m_Master = audioPage.Require<SliderInt>(k_MasterSliderName, k_Owner);
            m_MasterValue = audioPage.Require<Label>(k_MasterValueName, k_Owner);
            m_Sfx = audioPage.Require<SliderInt>(k_SfxSliderName, k_Owner);
            m_SfxValue = audioPage.Require<Label>(k_SfxValueName, k_Owner);
            m_Music = audioPage.Require<SliderInt>(k_MusicSliderName, k_Owner);
            m_MusicValue = audioPage.Require<Label>(k_MusicValueName, k_Owner);
            m_Ui = audioPage.Require<SliderInt>(k_UiSliderName, k_Owner);
            m_UiValue = audioPage.Require<Label>(k_UiValueName, k_Owner);
            m_MusicEnabled = audioPage.Require<ChoiceStepper>(k_MusicEnabledStepperName, k_Owner);
            m_MuteUnfocused = audioPage.Require<ChoiceStepper>(k_MuteUnfocusedStepperName, k_Owner);
            m_AudioDefaults = audioPage.Require<Button>(k_AudioDefaultsButtonName, k_Owner);

            m_Sensitivity = mousePage.Require<Slider>(k_SensitivitySliderName, k_Owner);
            m_SensitivityValue = mousePage.Require<Label>(k_SensitivityValueName, k_Owner);
            m_InvertPitch = mousePage.Require<ChoiceStepper>(k_InvertPitchStepperName, k_Owner);
            m_MouseDefaults = mousePage.Require<Button>(k_MouseDefaultsButtonName, k_Owner);

            // The array must list every element field: a control left out of it could be null
            // while IsValid is true, and the subscriptions below or the Show methods would then
            // dereference it.
            IsValid = UIQueryExtensions.AllFound(new VisualElement[]
            {
                m_Master, m_MasterValue, m_Sfx, m_SfxValue, m_Music, m_MusicValue,
                m_Ui, m_UiValue, m_MusicEnabled, m_MuteUnfocused, m_AudioDefaults, m_Sensitivity,
                m_SensitivityValue, m_InvertPitch, m_MouseDefaults
            });

            // Returning here leaves no control subscribed, which is why Detach can return early on
            // the same flag.
            if (!IsValid)
                return;

            m_Master.RegisterValueChangedCallback(OnMasterChanged);
            m_Sfx.RegisterValueChangedCallback(OnSfxChanged);
            m_Music.RegisterValueChangedCallback(OnMusicChanged);
            m_Ui.RegisterValueChangedCallback(OnUiChanged);

            m_MusicEnabled.OnIndexChanged += OnMusicEnabledChanged;
            m_MuteUnfocused.OnIndexChanged += OnMuteUnfocusedChanged;
            m_AudioDefaults.RegisterCallback<ClickEvent>(OnClickAudioDefaults);

            m_Sensitivity.RegisterValueChangedCallback(OnSensitivityChanged);
            m_InvertPitch.OnIndexChanged += OnInvertPitchChanged;
            m_MouseDefaults.RegisterCallback<ClickEvent>(OnClickMouseDefaults);
        }

        /// <summary>
        /// Элементы вкладок найдены; иначе вкладки не работают.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Показывает текущие громкости и выключатели звука.
        /// </summary>
        public void ShowAudio(AudioVolumeSettings audio)
        {
            if (!IsValid)
                return;

            // Each channel follows the same path: the stored volume becomes a whole percent for
            // the SliderInt, and ChangeVolume later turns the slider's percent back with
            // SettingsMath.FromPercent.
            ShowVolume(m_Master, m_MasterValue, audio.master);
            ShowVolume(m_Sfx, m_SfxValue, audio.sfx);
            ShowVolume(m_Music, m_MusicValue, audio.music);
            ShowVolume(m_Ui, m_UiValue, audio.ui);

            // The index from OptionsLabels.ToIndex must follow the order the change handlers read
            // back, where index 1 means on.
            m_MusicEnabled.SetChoices(OptionsLabels.OnOff, OptionsLabels.ToIndex(audio.isMusicEnabled));
            m_MuteUnfocused.SetChoices(OptionsLabels.OnOff, OptionsLabels.ToIndex(audio.isMutedWhenUnfocused));
        }

        /// <summary>
        /// Показывает текущую чувствительность и инверсию.
        /// </summary>
        public void ShowMouse(float sensitivity, bool invertPitch)
        {
            if (!IsValid)
                return;

            // SetValueWithoutNotify keeps the slider from raising ChangeEvent, so showing a value
            // does not broadcast ChangeMouseSensitivityEvent back; the label is set here because
            // OnSensitivityChanged will not run.
            m_Sensitivity.SetValueWithoutNotify(sensitivity);
            m_SensitivityValue.text = sensitivity.ToString(k_SensitivityFormat);
            m_InvertPitch.SetChoices(OptionsLabels.OnOff, OptionsLabels.ToIndex(invertPitch));
        }

        /// <summary>
        /// Снимает подписки с элементов.
        /// </summary>
        public void Detach()
        {
            if (!IsValid)
                return;

            // Each removal mirrors a registration in the constructor and uses the same method
            // group, which compares equal to the delegate added there; a handler added to the
            // constructor needs a matching line here.
            m_Master.UnregisterValueChangedCallback(OnMasterChanged);
            m_Sfx.UnregisterValueChangedCallback(OnSfxChanged);
            m_Music.UnregisterValueChangedCallback(OnMusicChanged);
            m_Ui.UnregisterValueChangedCallback(OnUiChanged);

            m_MusicEnabled.OnIndexChanged -= OnMusicEnabledChanged;
            m_MuteUnfocused.OnIndexChanged -= OnMuteUnfocusedChanged;
            m_AudioDefaults.UnregisterCallback<ClickEvent>(OnClickAudioDefaults);

            m_Sensitivity.UnregisterValueChangedCallback(OnSensitivityChanged);
            m_InvertPitch.OnIndexChanged -= OnInvertPitchChanged;
            m_MouseDefaults.UnregisterCallback<ClickEvent>(OnClickMouseDefaults);
        }

        /// <summary>
        /// Slider and label are set from one percent value so they always agree, and since no
        /// ChangeEvent fires, displaying stored volumes does not emit ChangeVolumeEvent.
        /// </summary>
        private static void ShowVolume(SliderInt slider, Label valueLabel, float volume)
        {
            int percent = SettingsMath.ToPercent(volume);

            slider.SetValueWithoutNotify(percent);
            valueLabel.text = OptionsLabels.FormatPercent(percent);
        }

        private void OnMasterChanged(ChangeEvent<int> evt)
        {
            ChangeVolume(AudioChannel.Master, m_MasterValue, evt.newValue);
        }

        private void OnSfxChanged(ChangeEvent<int> evt)
        {
            ChangeVolume(AudioChannel.Sfx, m_SfxValue, evt.newValue);
        }

        private void OnMusicChanged(ChangeEvent<int> evt)
        {
            ChangeVolume(AudioChannel.Music, m_MusicValue, evt.newValue);
        }

        private void OnUiChanged(ChangeEvent<int> evt)
        {
            ChangeVolume(AudioChannel.Ui, m_UiValue, evt.newValue);
        }

        /// <summary>
        /// Shared by the four volume handlers, which differ only in channel and label. The label is
        /// updated at once from the integer percent. The broadcast volume is that same percent
        /// converted by SettingsMath.FromPercent, so volumes sent from here always come from whole
        /// percent values.
        /// </summary>
        private void ChangeVolume(AudioChannel channel, [NotNull] Label valueLabel, int percent)
        {
            valueLabel.text = OptionsLabels.FormatPercent(percent);

            m_Broadcast(new ChangeVolumeEvent
            {
                channel = channel,
                volume = SettingsMath.FromPercent(percent)
            });
        }

        /// <summary>
        /// Index 1 is read as on and any other index as off, e.g. index 0 sends isEnabled false.
        /// </summary>
        private void OnMusicEnabledChanged(int index)
        {
            m_Broadcast(new ChangeMusicEnabledEvent
            {
                isEnabled = index == 1
            });
        }

        private void OnMuteUnfocusedChanged(int index)
        {
            m_Broadcast(new ChangeMutedWhenUnfocusedEvent
            {
                isMuted = index == 1
            });
        }

        /// <summary>
        /// Only requests the reset; the sliders and steppers keep their current values until
        /// ShowAudio is called with the new settings.
        /// </summary>
        private void OnClickAudioDefaults(ClickEvent evt)
        {
            m_Broadcast(new ResetOptionsTabEvent
            {
                tab = OptionsTab.Audio
            });
        }

        /// <summary>
        /// Unlike the volume path, the raw float is broadcast unchanged and only the label is
        /// rounded, e.g. 1.5 shows as 1.50 with the current culture's decimal separator.
        /// </summary>
        private void OnSensitivityChanged(ChangeEvent<float> evt)
        {
            m_SensitivityValue.text = evt.newValue.ToString(k_SensitivityFormat);

            m_Broadcast(new ChangeMouseSensitivityEvent
            {
                sensitivity = evt.newValue
            });
        }

        private void OnInvertPitchChanged(int index)
        {
            m_Broadcast(new ChangeInvertPitchEvent
            {
                invertPitch = index == 1
            });
        }

        /// <summary>
        /// Same reset request as the audio button but for OptionsTab.Mouse; the mouse controls stay
        /// as they are until ShowMouse runs again.
        /// </summary>
        private void OnClickMouseDefaults(ClickEvent evt)
        {
            m_Broadcast(new ResetOptionsTabEvent
            {
                tab = OptionsTab.Mouse
            });
        }
    }
}
