/*
 * Binds the named elements of its UIDocument when enabled and builds one row per entry of
 * ForcePowerCatalog.Powers into four section containers. Every user action becomes a broadcast
 * event; the view never changes ranks, side or templates itself. Display state comes back in
 * through SetSummary, SetSideLocked, SetPower, SetTemplates and SetStatus, and each of these does
 * nothing unless binding succeeded. SetStrings must be called before OnEnable for row names and
 * descriptions to be localized, because ResolveText runs only while rows are built. Rows and
 * descriptions are stored by the integer value of ForcePower, not by catalog order.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Core;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Embedded force-powers screen with a template stepper, light/dark side
    /// button, 18 power rows and an explicit apply button.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(UIDocument))]
    internal class ForceConfigView : View<BaseApplication>
    {
        /// <summary>
        /// Holds the built elements for one power so SetPower and OnDisable can reach them by index
        /// without querying the visual tree again.
        /// </summary>
        private readonly struct PowerRow
        {
            public readonly VisualElement root;
            public readonly Button lower;
            public readonly Button raise;
            /// <summary>
            /// Exactly k_PipCount elements, in left-to-right order; pip i shows as filled when the
            /// rank is greater than i.
            /// </summary>
            public readonly VisualElement[] pips;

            public PowerRow(VisualElement root, Button lower, Button raise,
                VisualElement[] pips)
            {
                this.root = root;
                this.lower = lower;
                this.raise = raise;
                this.pips = pips;
            }
        }

        private const string k_BackButtonName = "back-button";
        private const string k_SideButtonName = "side-button";
        private const string k_ResetButtonName = "reset-button";
        private const string k_DefaultsButtonName = "defaults-button";
        private const string k_ApplyButtonName = "apply-button";
        private const string k_RankLabelName = "rank-label";
        private const string k_PointsLabelName = "points-label";
        private const string k_DescriptionLabelName = "description-label";
        private const string k_StatusLabelName = "status-label";
        private const string k_TemplateStepperName = "template-stepper";
        private const string k_NeutralPowersName = "neutral-powers";
        private const string k_LightPowersName = "light-powers";
        private const string k_DarkPowersName = "dark-powers";
        private const string k_SaberPowersName = "saber-powers";

        private const string k_RowClass = "ja-force-row";
        private const string k_RowLockedClass = "ja-force-row--locked";
        private const string k_IconClass = "ja-force-row__icon";
        private const string k_NameClass = "ja-force-row__name";
        private const string k_PipsClass = "ja-force-row__pips";
        private const string k_PipClass = "ja-force-pip";
        private const string k_PipFilledClass = "ja-force-pip--filled";
        private const string k_RankButtonClass = "ja-stepper__button";
        private const string k_RankButtonLayoutClass = "force__rank-button";
        private const string k_SideLightClass = "ja-side--light";
        private const string k_SideDarkClass = "ja-side--dark";
        private const string k_StatusOkClass = "ja-status--ok";
        private const string k_StatusErrorClass = "ja-status--error";

        private const string k_LightSideText = "LIGHT";
        private const string k_DarkSideText = "DARK";
        private const string k_LowerText = "-";
        private const string k_RaiseText = "+";

        /// <summary>
        /// Sizes both per-power arrays; the integer value of each ForcePower is used directly as an
        /// index into them, so power values are expected to lie in 0 to 17.
        /// </summary>
        private const int k_PowerCount = 18;
        /// <summary>
        /// With three pips, ranks 0 to 3 can be told apart; any rank of 3 or more fills all three.
        /// </summary>
        private const int k_PipCount = 3;

        private UIDocument m_UIDocument;
        private readonly PowerRow[] m_Rows = new PowerRow[k_PowerCount];
        private readonly string[] m_Descriptions = new string[k_PowerCount];
        private StripEdStrings m_Strings;
        private Button m_BackButton;
        private Button m_SideButton;
        private Button m_ResetButton;
        private Button m_DefaultsButton;
        private Button m_ApplyButton;
        private Label m_RankLabel;
        private Label m_PointsLabel;
        private Label m_DescriptionLabel;
        private Label m_StatusLabel;
        private ChoiceStepper m_TemplateStepper;
        /// <summary>
        /// True only after every required element was found in OnEnable; it gates every public
        /// setter and the teardown in OnDisable.
        /// </summary>
        private bool m_IsBound;

        private void Awake() => m_UIDocument = GetComponent<UIDocument>();

        private void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;
            UIEmbeddedScreen.Apply(m_UIDocument);
            m_BackButton = root.Require<Button>(k_BackButtonName, nameof(ForceConfigView));
            m_SideButton = root.Require<Button>(k_SideButtonName, nameof(ForceConfigView));
            m_ResetButton = root.Require<Button>(k_ResetButtonName, nameof(ForceConfigView));
            m_DefaultsButton = root.Require<Button>(k_DefaultsButtonName, nameof(ForceConfigView));
            m_ApplyButton = root.Require<Button>(k_ApplyButtonName, nameof(ForceConfigView));
            m_RankLabel = root.Require<Label>(k_RankLabelName, nameof(ForceConfigView));
            m_PointsLabel = root.Require<Label>(k_PointsLabelName, nameof(ForceConfigView));
            m_DescriptionLabel = root.Require<Label>(k_DescriptionLabelName, nameof(ForceConfigView));
            m_StatusLabel = root.Require<Label>(k_StatusLabelName, nameof(ForceConfigView));
            m_TemplateStepper = root.Require<ChoiceStepper>(k_TemplateStepperName,
                nameof(ForceConfigView));
            VisualElement neutral = root.Require<VisualElement>(k_NeutralPowersName,
                nameof(ForceConfigView));
            VisualElement light = root.Require<VisualElement>(k_LightPowersName,
                nameof(ForceConfigView));
            VisualElement dark = root.Require<VisualElement>(k_DarkPowersName,
                nameof(ForceConfigView));
            VisualElement saber = root.Require<VisualElement>(k_SaberPowersName,
                nameof(ForceConfigView));
            // All Require results are checked together, so one missing element leaves the whole
            // view unbound instead of failing partway through wiring callbacks.
            m_IsBound = UIQueryExtensions.AllFound(m_BackButton, m_SideButton, m_ResetButton,
                m_DefaultsButton, m_ApplyButton, m_RankLabel, m_PointsLabel,
                m_DescriptionLabel, m_StatusLabel, m_TemplateStepper, neutral, light, dark,
                saber);
            // Returning here skips row building and all callback registration, so the public
            // setters stay no-ops for this enable.
            if (!m_IsBound)
                return;
            // The order here must match the numeric values of the section enum, because each
            // display's section is cast to int to pick its container.
            VisualElement[] sections = { neutral, light, dark, saber };
            foreach (ForcePowerDisplay display in ForcePowerCatalog.Powers)
                BuildRow(sections[(int)display.Section], display);
            m_BackButton.RegisterCallback<ClickEvent>(OnClickBack);
            m_SideButton.RegisterCallback<ClickEvent>(OnClickSide);
            m_ResetButton.RegisterCallback<ClickEvent>(OnClickReset);
            m_DefaultsButton.RegisterCallback<ClickEvent>(OnClickDefaults);
            m_ApplyButton.RegisterCallback<ClickEvent>(OnClickApply);
            m_TemplateStepper.OnIndexChanged += OnTemplateChanged;
        }

        private void OnDisable()
        {
            if (!m_IsBound)
                return;
            // Cleared before unregistering so the setters stop touching elements once the screen
            // is disabled.
            m_IsBound = false;
            m_BackButton.UnregisterCallback<ClickEvent>(OnClickBack);
            m_SideButton.UnregisterCallback<ClickEvent>(OnClickSide);
            m_ResetButton.UnregisterCallback<ClickEvent>(OnClickReset);
            m_DefaultsButton.UnregisterCallback<ClickEvent>(OnClickDefaults);
            m_ApplyButton.UnregisterCallback<ClickEvent>(OnClickApply);
            m_TemplateStepper.OnIndexChanged -= OnTemplateChanged;
            // Removes the same handler delegates that BuildRow registered on each row and its two
            // buttons.
            foreach (PowerRow row in m_Rows)
            {
                row.root.UnregisterCallback<PointerEnterEvent>(OnRowPointerEnter);
                row.lower.UnregisterCallback<ClickEvent>(OnClickLower);
                row.raise.UnregisterCallback<ClickEvent>(OnClickRaise);
            }
        }

        public void SetStrings(StripEdStrings strings) => m_Strings = strings;

        public void SetSummary(int forceSide, string rankName, int forceAvailable)
        {
            if (!m_IsBound)
                return;
            // Only a side value of 2 selects dark; any other value shows light. Both side classes
            // are toggled so exactly one of them is active at a time.
            bool dark = forceSide == 2;
            m_SideButton.text = dark ? k_DarkSideText : k_LightSideText;
            m_SideButton.EnableInClassList(k_SideDarkClass, dark);
            m_SideButton.EnableInClassList(k_SideLightClass, !dark);
            m_RankLabel.text = rankName;
            // Shown as a plain integer with no formatting.
            m_PointsLabel.text = forceAvailable.ToString();
        }

        public void SetSideLocked(bool isLocked)
        {
            if (m_IsBound)
                m_SideButton.SetEnabled(!isLocked);
        }

        /// <summary>
        /// Locking adds the locked class and disables both buttons, but the pips still reflect the
        /// rank. For example, rank 2 fills pips 0 and 1 and clears pip 2; rank 0 or any negative
        /// rank clears all three.
        /// </summary>
        public void SetPower(ForcePower power, int rank, bool isSelectable)
        {
            if (!m_IsBound)
                return;
            PowerRow row = m_Rows[(int)power];
            row.root.EnableInClassList(k_RowLockedClass, !isSelectable);
            row.lower.SetEnabled(isSelectable);
            row.raise.SetEnabled(isSelectable);
            for (int index = 0; index < k_PipCount; index++)
                row.pips[index].EnableInClassList(k_PipFilledClass, index < rank);
        }

        public void SetTemplates(IReadOnlyList<string> names, int index)
        {
            if (m_IsBound)
                m_TemplateStepper.SetChoices(names, index);
        }

        /// <summary>
        /// The error and ok classes are set as a complementary pair, so a later success message
        /// clears an earlier error style.
        /// </summary>
        public void SetStatus(string message, bool isError = false)
        {
            if (!m_IsBound)
                return;
            m_StatusLabel.text = message;
            m_StatusLabel.EnableInClassList(k_StatusErrorClass, isError);
            m_StatusLabel.EnableInClassList(k_StatusOkClass, !isError);
        }

        private void BuildRow(VisualElement section, ForcePowerDisplay display)
        {
            // The power is stored in userData so the shared pointer and click handlers can tell
            // which row raised the event.
            var root = new VisualElement { userData = display.Power };
            root.AddToClassList(k_RowClass);
            var icon = new VisualElement();
            icon.AddToClassList(k_IconClass);
            HudTextures.Apply(icon, display.IconTextureKey);
            root.Add(icon);
            var name = new Label(ResolveText(display.NameReference, display.FallbackName));
            name.AddToClassList(k_NameClass);
            root.Add(name);
            var pips = new VisualElement();
            pips.AddToClassList(k_PipsClass);
            var pipElements = new VisualElement[k_PipCount];
            for (int index = 0; index < k_PipCount; index++)
            {
                pipElements[index] = new VisualElement();
                pipElements[index].AddToClassList(k_PipClass);
                pips.Add(pipElements[index]);
            }
            root.Add(pips);
            Button lower = CreateRankButton(k_LowerText, display.Power);
            Button raise = CreateRankButton(k_RaiseText, display.Power);
            // Button names come from the fallback name with spaces removed plus the button text,
            // so a fallback of "A B" gives "AB-" and "AB+"; they don't depend on localized text.
            lower.name = display.FallbackName.Replace(" ", string.Empty) + k_LowerText;
            raise.name = display.FallbackName.Replace(" ", string.Empty) + k_RaiseText;
            root.Add(lower);
            root.Add(raise);
            root.RegisterCallback<PointerEnterEvent>(OnRowPointerEnter);
            lower.RegisterCallback<ClickEvent>(OnClickLower);
            raise.RegisterCallback<ClickEvent>(OnClickRaise);
            // Stored by power value, which is what SetPower and OnRowPointerEnter index with.
            m_Rows[(int)display.Power] = new PowerRow(root, lower, raise, pipElements);
            // Descriptions are resolved once here with an empty fallback; a power without a
            // description shows an empty label on hover.
            m_Descriptions[(int)display.Power] = ResolveText(display.DescriptionReference,
                string.Empty);
            section.Add(root);
        }

        /// <summary>
        /// Both the shared stepper button class and the force-specific layout class are applied;
        /// userData carries the power for RequestRankChange.
        /// </summary>
        private static Button CreateRankButton(string text, ForcePower power)
        {
            var button = new Button { text = text, userData = power };
            button.AddToClassList(k_RankButtonClass);
            button.AddToClassList(k_RankButtonLayoutClass);
            return button;
        }

        /// <summary>
        /// Without strings the fallback is used as is. Any mix of trailing colons and spaces is
        /// removed, so "Jump: " becomes "Jump".
        /// </summary>
        private string ResolveText(string menuReference, string fallback)
        {
            string text = m_Strings != null
                ? m_Strings.GetMenuText(menuReference, fallback) : fallback;
            return text.TrimEnd(':', ' ');
        }

        private void OnRowPointerEnter(PointerEnterEvent evt)
        {
            // currentTarget is the row root the handler was registered on, not whichever child is
            // under the pointer, so its userData is always the row's power.
            ForcePower power = (ForcePower)((VisualElement)evt.currentTarget).userData;
            m_DescriptionLabel.text = m_Descriptions[(int)power];
        }

        /// <summary>
        /// The minus button sends lower as true and the plus button sends false; both share
        /// RequestRankChange.
        /// </summary>
        private void OnClickLower(ClickEvent evt) => RequestRankChange(evt, true);
        private void OnClickRaise(ClickEvent evt) => RequestRankChange(evt, false);

        /// <summary>
        /// No rank is changed here; the view only broadcasts the request, and pips change when
        /// SetPower is called.
        /// </summary>
        private void RequestRankChange(ClickEvent evt, bool isLower)
        {
            ForcePower power = (ForcePower)((VisualElement)evt.currentTarget).userData;
            Broadcast(new ChangeForcePowerRankEvent { power = power, lower = isLower });
        }

        /// <summary>
        /// Fired by the stepper with the newly selected index, which is forwarded unchanged.
        /// </summary>
        private void OnTemplateChanged(int index)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new SelectForceTemplateEvent { index = index });
        }

        /// <summary>
        /// The label and colour of the side button change only when SetSummary is called, not on
        /// this click.
        /// </summary>
        private void OnClickSide(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new ToggleForceSideEvent());
        }

        private void OnClickReset(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new ResetForcePowersEvent());
        }

        /// <summary>
        /// Sends a request for defaults; the view changes none of its own display in response.
        /// </summary>
        private void OnClickDefaults(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new UseServerForceDefaultsEvent());
        }

        /// <summary>
        /// Uses the apply sound rather than the click sound played by every other button.
        /// </summary>
        private void OnClickApply(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.ApplyChanges);
            Broadcast(new ApplyForcePowersEvent());
        }

        /// <summary>
        /// Broadcasts a close request; it does not disable or hide the view itself.
        /// </summary>
        private void OnClickBack(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new CloseForceConfigEvent());
        }
    }
}
