/*
 * Drives a registration form laid out in the attached UIDocument. Awake fetches the document, and
 * each OnEnable looks up the form's elements by name. Only when UIQueryExtensions.AllFound accepts
 * them does it wire click handlers, an Enter-key handler on the root and a spinner, then focus the
 * username field. Submitting by button or Enter broadcasts a PlayerRegisterEvent, and the back
 * button broadcasts ChangeToLoginEvent. Other code can lock the form, show status text and
 * validate the fields.
 */
using System;
using System.Text.RegularExpressions;
using Synotia.JediArena.Runtime.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    [RequireComponent(typeof(UIDocument))]
    class RegisterView : View<MetagameApplication>
    {
        const string k_BackButtonName = "back-button";
        const string k_RegisterButtonName = "register-button";
        const string k_UsernameTextFieldName = "username-text-field";
        const string k_EmailTextFieldName = "email-text-field";
        const string k_PasswordTextFieldName = "password-text-field";
        const string k_RepeatPasswordTextFieldName = "repeat-password-text-field";
        const string k_StatusLabelName = "status-label";
        const string k_RegisterModalName = "register-modal";
        const string k_SpinnerName = "spinner";
        const string k_HiddenClass = "ja-hidden";
        const string k_StatusOkClass = "ja-status--ok";
        const string k_StatusErrorClass = "ja-status--error";
        const int k_MinUsernameLength = 3;
        static readonly Regex s_EmailPattern = new(@"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$");

        UIDocument m_UIDocument;

        Button m_BackButton;
        Button m_RegisterButton;
        TextField m_UsernameTextField;
        TextField m_EmailTextField;
        TextField m_PasswordTextField;
        TextField m_RepeatPasswordTextField;
        Label m_StatusLabel;
        VisualElement m_Modal;
        UISpinner m_Spinner;
        /// <summary>
        /// Set by CacheElements and cleared by OnDisable; both OnEnable and OnDisable skip all
        /// wiring while it is false.
        /// </summary>
        bool m_IsBound;

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            var root = m_UIDocument.rootVisualElement;

            CacheElements(root);

            // If any element is missing, no callbacks or spinner are set up, and OnDisable later
            // returns early as well.
            if (!m_IsBound)
            {
                return;
            }

            // The spinner is searched for under the modal, not the root, so it has to sit inside
            // the modal's subtree.
            m_Spinner = new UISpinner(m_Modal.Require<VisualElement>(k_SpinnerName, nameof(RegisterView)));

            m_BackButton.RegisterCallback<ClickEvent>(OnClickBack);
            m_RegisterButton.RegisterCallback<ClickEvent>(OnClickRegister);
            // Trickle-down lets the root see Enter before the focused text field handles it.
            root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);

            m_UsernameTextField.schedule.Execute(FocusUsername);
        }

        void OnDisable()
        {
            if (!m_IsBound)
            {
                return;
            }

            // Cleared so the next OnEnable looks up the elements again and registers fresh
            // handlers.
            m_IsBound = false;

            m_Spinner?.Stop();

            m_BackButton.UnregisterCallback<ClickEvent>(OnClickBack);
            m_RegisterButton.UnregisterCallback<ClickEvent>(OnClickRegister);
            // The null-conditional skips unregistering if the document has no root element at this
            // point.
            m_UIDocument.rootVisualElement?.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        }

        void CacheElements(VisualElement root)
        {
            m_BackButton            = root.Require<Button>(            k_BackButtonName            , nameof(RegisterView));
            m_RegisterButton        = root.Require<Button>(            k_RegisterButtonName        , nameof(RegisterView));
            m_UsernameTextField     = root.Require<TextField>(         k_UsernameTextFieldName     , nameof(RegisterView));
            m_EmailTextField        = root.Require<TextField>(         k_EmailTextFieldName        , nameof(RegisterView));
            m_PasswordTextField      = root.Require<TextField>(        k_PasswordTextFieldName     , nameof(RegisterView));
            m_RepeatPasswordTextField = root.Require<TextField>(       k_RepeatPasswordTextFieldName, nameof(RegisterView));
            m_StatusLabel           = root.Require<Label>(             k_StatusLabelName           , nameof(RegisterView));
            m_Modal                 = root.Require<VisualElement>(     k_RegisterModalName         , nameof(RegisterView));

            m_IsBound = UIQueryExtensions.AllFound(m_BackButton, m_RegisterButton, m_UsernameTextField, m_EmailTextField,
                                 m_PasswordTextField, m_RepeatPasswordTextField, m_StatusLabel, m_Modal);
        }

        /// <summary>
        /// Passing true disables every button and field, removes the hidden class so the modal
        /// shows, and starts the spinner. Passing false undoes this and clears the status text
        /// unless clearStatusMessage is false. The cached elements and spinner are used without
        /// null checks, so call this only while bound.
        /// </summary>
        public void SetRegisterInProgress(bool isInProgress, bool clearStatusMessage = true)
        {
            m_BackButton.SetEnabled(!isInProgress);
            m_RegisterButton.SetEnabled(!isInProgress);
            m_UsernameTextField.SetEnabled(!isInProgress);
            m_EmailTextField.SetEnabled(!isInProgress);
            m_PasswordTextField.SetEnabled(!isInProgress);
            m_RepeatPasswordTextField.SetEnabled(!isInProgress);

            m_Modal.EnableInClassList(k_HiddenClass, !isInProgress);

            if (isInProgress)
            {
                m_Spinner.Start();
            }
            else
            {
                m_Spinner.Stop();

                if (clearStatusMessage)
                {
                    ClearStatusMessage();
                }
            }

        }

        public void SetStatusMessage(string message, bool isError = false)
        {
            m_StatusLabel.text = message;
            // Both classes are set on every call, so exactly one of the ok and error styles is
            // active.
            m_StatusLabel.EnableInClassList(k_StatusErrorClass, isError);
            m_StatusLabel.EnableInClassList(k_StatusOkClass, !isError);
        }

        public void ClearStatusMessage()
        {
            // Only the text is emptied; the style class from the last message stays on the label.
            m_StatusLabel.text = string.Empty;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, which writes its error to the
        /// status label. For example, "  ab " trims to "ab" (length 2) and fails before the email
        /// is checked. The passwords are compared untrimmed.
        /// </summary>
        public bool ValidateRegistrationData()
        {
            var username              = m_UsernameTextField.text.Trim();
            var email                 = m_EmailTextField.text.Trim();
            var password              = m_PasswordTextField.text;

            if (username.Length < k_MinUsernameLength)
            {
                SetStatusMessage($"Username must be at least {k_MinUsernameLength} characters long.", true);
                return false;
            }

            if (!s_EmailPattern.IsMatch(email))
            {
                SetStatusMessage("Please enter a valid email address.", true);
                return false;
            }

            if (string.IsNullOrEmpty(password))
            {
                SetStatusMessage("Password cannot be empty.", true);
                return false;
            }

            if (password != m_RepeatPasswordTextField.text)
            {
                SetStatusMessage("Passwords do not match.", true);
                return false;
            }

            return true;
        }

        void FocusUsername()
        {
            m_UsernameTextField.Focus();
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            // Return and keypad Enter both submit; StopPropagation keeps the key from travelling
            // on to other handlers.
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                evt.StopPropagation();
                SubmitRegistration();
            }
        }

        void OnClickBack(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);

            Broadcast(new ChangeToLoginEvent());
        }

        void OnClickRegister(ClickEvent evt)
        {
            SubmitRegistration();
        }

        void SubmitRegistration()
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.ApplyChanges);

            // Username and email are trimmed the same way validation trims them, and both password
            // fields are sent as typed.
            Broadcast(new PlayerRegisterEvent
            {
                username        = m_UsernameTextField.text.Trim(),
                email           = m_EmailTextField.text.Trim(),
                password        = m_PasswordTextField.text,
                confirmPassword = m_RepeatPasswordTextField.text
            });
        }

    }
}
