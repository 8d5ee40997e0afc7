/*
 * Drives the Graphics settings tab by looking up its controls on the given page, filling the
 * steppers with labels and keeping two settings objects: the stored values and the pending edits.
 * Each control handler writes one field of the pending set and calls ShowPending. ShowPending
 * redraws every control from that set without firing their handlers, then sets the status by
 * comparing it with the stored set. Show loads new stored values and Revert restores them, while
 * Apply and Defaults only broadcast events, so new stored values arrive through a later Show.
 * Detach removes the subscriptions made in the constructor.
 */
using System;
using Synotia.JediArena.Runtime.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    ///     The Graphics tab of the settings page. Picking a quality preset replaces the pending values;
    ///     changing a single control turns the values into a custom set.
    /// </summary>
    internal sealed class OptionsGraphicsTab
    {
        /// <summary>
        /// Passed with the element name to every Require lookup in the constructor.
        /// </summary>
        const string k_Owner = "OptionsGraphicsTab";

        const string k_PresetStepperName = "preset-stepper";
        const string k_RenderScaleSliderName = "render-scale-slider";
        const string k_RenderScaleValueName = "render-scale-value";
        const string k_AntiAliasingStepperName = "anti-aliasing-stepper";
        const string k_ShadowQualityStepperName = "shadow-quality-stepper";
        const string k_ShadowDistanceRowName = "shadow-distance-row";
        const string k_ShadowDistanceSliderName = "shadow-distance-slider";
        const string k_ShadowDistanceValueName = "shadow-distance-value";
        const string k_AnisotropicStepperName = "anisotropic-stepper";
        const string k_DynamicLightsStepperName = "dynamic-lights-stepper";
        const string k_AmbientOcclusionStepperName = "ambient-occlusion-stepper";
        const string k_BloomStepperName = "bloom-stepper";
        const string k_StatusName = "graphics-status";
        const string k_DefaultsButtonName = "graphics-defaults-button";
        const string k_RevertButtonName = "graphics-revert-button";
        const string k_ApplyButtonName = "graphics-apply-button";

        const string k_PendingText = "Changes are not applied yet.";
        const string k_MetersFormat = "{0} m";
        /// <summary>
        /// Both sliders snap to multiples of this value through SnapToStep.
        /// </summary>
        const int k_SliderStep = 5;

        /// <summary>
        /// Index order matters here, because OnPresetChanged casts the chosen index to
        /// GraphicsPreset and ShowValues casts the detected preset back to an index.
        /// </summary>
        static readonly string[] s_PresetLabels =
            { "Custom", "Low", "Medium", "High" };
        /// <summary>
        /// The chosen index is written as is into antiAliasing, so these positions are the values
        /// that get stored.
        /// </summary>
        static readonly string[] s_AntiAliasingLabels =
            { "Off", "FXAA", "SMAA", "TAA", "MSAA 2x", "MSAA 4x", "MSAA 8x" };
        static readonly string[] s_ShadowQualityLabels =
            { "Off", "Low", "Medium", "High", "Very high" };
        static readonly string[] s_AnisotropicLabels =
            { "Off", "2x", "4x", "8x", "16x" };

        /// <summary>
        /// Receives the apply and reset events; this class does not update its own stored values
        /// after sending them.
        /// </summary>
        readonly Action<AppEvent> m_Broadcast;

        readonly ChoiceStepper m_Preset;
        readonly SliderInt m_RenderScale;
        readonly Label m_RenderScaleValue;
        readonly ChoiceStepper m_AntiAliasing;
        readonly ChoiceStepper m_ShadowQuality;
        readonly VisualElement m_ShadowDistanceRow;
        readonly SliderInt m_ShadowDistance;
        readonly Label m_ShadowDistanceValue;
        readonly ChoiceStepper m_Anisotropic;
        readonly ChoiceStepper m_DynamicLights;
        readonly ChoiceStepper m_AmbientOcclusion;
        readonly ChoiceStepper m_Bloom;
        readonly Label m_Status;
        readonly Button m_Defaults;
        readonly Button m_Revert;
        readonly Button m_Apply;

        /// <summary>
        /// Stored is the last set passed to Show, and pending holds the edits the controls display.
        /// Both start as fresh instances so the handlers have an object to write to before Show
        /// runs.
        /// </summary>
        GraphicsQualitySettings m_Stored = new GraphicsQualitySettings();
        GraphicsQualitySettings m_Pending = new GraphicsQualitySettings();

        /// <summary>
        /// False when AllFound reports a missing element; then no handler is registered and Show
        /// and Detach return at once.
        /// </summary>
        public bool IsValid { get; }

        public OptionsGraphicsTab(VisualElement page, Action<AppEvent> broadcast)
        {
            m_Broadcast = broadcast;

            m_Preset = page.Require<ChoiceStepper>(k_PresetStepperName, k_Owner);
            m_RenderScale = page.Require<SliderInt>(k_RenderScaleSliderName, k_Owner);
            m_RenderScaleValue = page.Require<Label>(k_RenderScaleValueName, k_Owner);
            m_AntiAliasing = page.Require<ChoiceStepper>(k_AntiAliasingStepperName, k_Owner);
            m_ShadowQuality = page.Require<ChoiceStepper>(k_ShadowQualityStepperName, k_Owner);
            m_ShadowDistanceRow = page.Require<VisualElement>(k_ShadowDistanceRowName, k_Owner);
            m_ShadowDistance = page.Require<SliderInt>(k_ShadowDistanceSliderName, k_Owner);
            m_ShadowDistanceValue = page.Require<Label>(k_ShadowDistanceValueName, k_Owner);
            m_Anisotropic = page.Require<ChoiceStepper>(k_AnisotropicStepperName, k_Owner);
            m_DynamicLights = page.Require<ChoiceStepper>(k_DynamicLightsStepperName, k_Owner);
            m_AmbientOcclusion = page.Require<ChoiceStepper>(k_AmbientOcclusionStepperName, k_Owner);
            m_Bloom = page.Require<ChoiceStepper>(k_BloomStepperName, k_Owner);
            m_Status = page.Require<Label>(k_StatusName, k_Owner);
            m_Defaults = page.Require<Button>(k_DefaultsButtonName, k_Owner);
            m_Revert = page.Require<Button>(k_RevertButtonName, k_Owner);
            m_Apply = page.Require<Button>(k_ApplyButtonName, k_Owner);

            IsValid = UIQueryExtensions.AllFound(m_Preset, m_RenderScale, m_RenderScaleValue, m_AntiAliasing,
                m_ShadowQuality, m_ShadowDistanceRow, m_ShadowDistance, m_ShadowDistanceValue,
                m_Anisotropic, m_DynamicLights, m_AmbientOcclusion, m_Bloom,
                m_Status, m_Defaults, m_Revert, m_Apply);

            // With a missing element no choices are set and nothing is subscribed, which is why
            // Detach skips unregistering under the same check.
            if (!IsValid)
                return;

            m_Preset.SetChoices(s_PresetLabels);
            m_AntiAliasing.SetChoices(s_AntiAliasingLabels);
            m_ShadowQuality.SetChoices(s_ShadowQualityLabels);
            m_Anisotropic.SetChoices(s_AnisotropicLabels);
            m_DynamicLights.SetChoices(OptionsLabels.OnOff);
            m_AmbientOcclusion.SetChoices(OptionsLabels.OnOff);
            m_Bloom.SetChoices(OptionsLabels.OnOff);

            // Each handler below edits m_Pending and then redraws through ShowPending.
            m_Preset.OnIndexChanged += OnPresetChanged;
            m_RenderScale.RegisterValueChangedCallback(OnRenderScaleChanged);
            m_AntiAliasing.OnIndexChanged += OnAntiAliasingChanged;
            m_ShadowQuality.OnIndexChanged += OnShadowQualityChanged;
            m_ShadowDistance.RegisterValueChangedCallback(OnShadowDistanceChanged);
            m_Anisotropic.OnIndexChanged += OnAnisotropicChanged;
            m_DynamicLights.OnIndexChanged += OnDynamicLightsChanged;
            m_AmbientOcclusion.OnIndexChanged += OnAmbientOcclusionChanged;
            m_Bloom.OnIndexChanged += OnBloomChanged;
            m_Defaults.RegisterCallback<ClickEvent>(OnClickDefaults);
            m_Revert.RegisterCallback<ClickEvent>(OnClickRevert);
            m_Apply.RegisterCallback<ClickEvent>(OnClickApply);
        }

        /// <summary>Shows the stored settings and clears any unsaved changes.</summary>
        public void Show(GraphicsQualitySettings stored, string status)
        {
            if (!IsValid)
                return;

            // Stored and pending come from two separate Clone calls. The caller's status text is
            // shown here, not the pending notice.
            m_Stored = stored.Clone();
            m_Pending = stored.Clone();
            ShowValues();
            m_Status.text = status;
        }

        public void Detach()
        {
            if (!IsValid)
                return;

            m_Preset.OnIndexChanged -= OnPresetChanged;
            m_RenderScale.UnregisterValueChangedCallback(OnRenderScaleChanged);
            m_AntiAliasing.OnIndexChanged -= OnAntiAliasingChanged;
            m_ShadowQuality.OnIndexChanged -= OnShadowQualityChanged;
            m_ShadowDistance.UnregisterValueChangedCallback(OnShadowDistanceChanged);
            m_Anisotropic.OnIndexChanged -= OnAnisotropicChanged;
            m_DynamicLights.OnIndexChanged -= OnDynamicLightsChanged;
            m_AmbientOcclusion.OnIndexChanged -= OnAmbientOcclusionChanged;
            m_Bloom.OnIndexChanged -= OnBloomChanged;
            m_Defaults.UnregisterCallback<ClickEvent>(OnClickDefaults);
            m_Revert.UnregisterCallback<ClickEvent>(OnClickRevert);
            m_Apply.UnregisterCallback<ClickEvent>(OnClickApply);
        }

        /// <summary>
        /// Writes every pending value to its control through the WithoutNotify setters, so
        /// redrawing does not raise change callbacks and re-enter the handlers that call it. The
        /// slider holds render scale as a whole percent, converted through SettingsMath.
        /// </summary>
        void ShowValues()
        {
            int renderScalePercent = SettingsMath.ToPercent(m_Pending.renderScale);
            m_RenderScale.SetValueWithoutNotify(renderScalePercent);
            m_RenderScaleValue.text = OptionsLabels.FormatPercent(renderScalePercent);
            m_AntiAliasing.SetIndexWithoutNotify(m_Pending.antiAliasing);
            m_ShadowQuality.SetIndexWithoutNotify(m_Pending.shadowQuality);
            m_ShadowDistance.SetValueWithoutNotify(m_Pending.shadowDistance);
            m_ShadowDistanceValue.text = string.Format(k_MetersFormat, m_Pending.shadowDistance);
            // Shadow distance is greyed out while shadow quality is at index 0, the Off label.
            m_ShadowDistanceRow.SetEnabled(m_Pending.shadowQuality != 0);
            m_Anisotropic.SetIndexWithoutNotify(m_Pending.anisotropicFiltering);
            m_DynamicLights.SetIndexWithoutNotify(OptionsLabels.ToIndex(m_Pending.dynamicLights));
            m_AmbientOcclusion.SetIndexWithoutNotify(OptionsLabels.ToIndex(m_Pending.ambientOcclusion));
            m_Bloom.SetIndexWithoutNotify(OptionsLabels.ToIndex(m_Pending.bloom));
            // Set last and from the pending values, so after a single-control edit the stepper
            // shows whatever Detect reports, such as Custom when no preset matches.
            m_Preset.SetIndexWithoutNotify((int)GraphicsPresets.Detect(m_Pending));
        }

        /// <summary>
        /// Custom keeps the current pending values, and any other preset replaces them with a new
        /// set from Create. ShowValues then sets the stepper from Detect, so picking Custom on
        /// values that match a preset can show that preset again.
        /// </summary>
        void OnPresetChanged(int index)
        {
            var preset = (GraphicsPreset)index;
            if (preset != GraphicsPreset.Custom)
                m_Pending = GraphicsPresets.Create(preset);

            ShowPending();
        }

        void OnRenderScaleChanged(ChangeEvent<int> evt)
        {
            // The value is snapped first, then converted to the stored scale and clamped. A slider
            // value of 73 becomes 75 percent (73 / 5 = 14.6, rounded to 15, times 5) before
            // FromPercent and ClampRenderScale run.
            m_Pending.renderScale = SettingsMath.ClampRenderScale(SettingsMath.FromPercent(SnapToStep(evt.newValue)));
            ShowPending();
        }

        void OnAntiAliasingChanged(int index)
        {
            m_Pending.antiAliasing = index;
            ShowPending();
        }

        void OnShadowQualityChanged(int index)
        {
            m_Pending.shadowQuality = index;
            ShowPending();
        }

        void OnShadowDistanceChanged(ChangeEvent<int> evt)
        {
            // For example, 47 snaps to 45 (47 / 5 = 9.4, rounded to 9) and 48 snaps to 50; the
            // result then goes through ClampShadowDistance.
            m_Pending.shadowDistance = SettingsMath.ClampShadowDistance(SnapToStep(evt.newValue));
            ShowPending();
        }

        void OnAnisotropicChanged(int index)
        {
            m_Pending.anisotropicFiltering = index;
            ShowPending();
        }

        void OnDynamicLightsChanged(int index)
        {
            // Any index other than the On index counts as off.
            m_Pending.dynamicLights = index == OptionsLabels.k_OnIndex;
            ShowPending();
        }

        void OnAmbientOcclusionChanged(int index)
        {
            m_Pending.ambientOcclusion = index == OptionsLabels.k_OnIndex;
            ShowPending();
        }

        void OnBloomChanged(int index)
        {
            m_Pending.bloom = index == OptionsLabels.k_OnIndex;
            ShowPending();
        }

        void OnClickDefaults(ClickEvent evt)
        {
            // Only broadcasts the request; pending and stored values here stay as they are until
            // something calls Show.
            m_Broadcast(new ResetOptionsTabEvent { tab = OptionsTab.Graphics });
        }

        void OnClickRevert(ClickEvent evt)
        {
            // Drops all edits and clears the status directly rather than through ShowPending,
            // since pending now matches stored.
            m_Pending = m_Stored.Clone();
            ShowValues();
            m_Status.text = string.Empty;
        }

        void OnClickApply(ClickEvent evt)
        {
            // Sends a Clone of the pending set. m_Stored is not updated here, so the pending
            // notice remains until Show passes in new stored values.
            m_Broadcast(new ApplyGraphicsSettingsEvent { graphics = m_Pending.Clone() });
        }

        void ShowPending()
        {
            ShowValues();
            // HasSameDetails decides the notice: matching sets give an empty status, and any
            // difference shows k_PendingText.
            m_Status.text = m_Pending.HasSameDetails(m_Stored) ? string.Empty : k_PendingText;
        }

        /// <summary>
        /// Rounds to the nearest multiple of k_SliderStep. Dividing an integer by 5 leaves a
        /// fraction of .0, .2, .4, .6 or .8, so Mathf.RoundToInt never meets a halfway tie here.
        /// </summary>
        static int SnapToStep(int value)
            => Mathf.RoundToInt(value / (float)k_SliderStep) * k_SliderStep;
    }
}
