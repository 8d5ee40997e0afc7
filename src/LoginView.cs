/*
 * Binds a UI Toolkit login form from the UIDocument on the same GameObject and turns its input
 * into events broadcast to MetagameApplication. Awake caches the document. OnEnable looks up every
 * named element and registers handlers only if all of them were found, and OnDisable removes those
 * same handlers, with m_IsBound recording whether there is anything to remove. Clicking Login or
 * pressing Enter in either text field sends the same PlayerLoginEvent through SubmitLogin, while
 * outside code drives feedback through ValidateLoginData, SetLoginInProgress and SetStatusMessage.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Synotia.JediArena.Runtime.Core;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Login form: username, password and a Login / Register / Play Offline / Quit action bar.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    internal class LoginView : View<MetagameApplication>
    {
        /// <summary>
        /// These element names and USS classes must match the form's UXML and style sheet, since
        /// every lookup in OnEnable goes by name.
        /// </summary>
        const string k_LoginButtonName = "login-button";
        const string k_RegisterButtonName = "register-button";
        const string k_OfflineButtonName = "offline-button";
        const string k_QuitButtonName = "quit-button";
        const string k_UsernameTextFieldName = "username-text-field";
        const string k_PasswordTextFieldName = "password-text-field";
        const string k_StatusLabelName = "status-label";
        const string k_LoginModalName = "login-modal";
        const string k_SpinnerName = "spinner";
        const string k_HiddenClass = "ja-hidden";
        const string k_StatusOkClass = "ja-status--ok";
        const string k_StatusErrorClass = "ja-status--error";

        /// <summary>
        /// Compared against the trimmed username, so leading and trailing spaces don't count toward
        /// it.
        /// </summary>
        const int k_MinUsernameLength = 3;

        UIDocument m_UIDocument;
        Button m_LoginButton;
        Button m_RegisterButton;
        Button m_OfflineButton;
        Button m_QuitButton;
        TextField m_UsernameTextField;
        TextField m_PasswordTextField;
        Label m_StatusLabel;
        VisualElement m_Modal;
        UISpinner m_Spinner;
        /// <summary>
        /// True only between an OnEnable that found every element and the next OnDisable, so
        /// OnDisable never unregisters from elements that were never bound.
        /// </summary>
        bool m_IsBound;

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;

            m_LoginButton = root.Require<Button>(k_LoginButtonName, nameof(LoginView));
            m_RegisterButton = root.Require<Button>(k_RegisterButtonName, nameof(LoginView));
            m_OfflineButton = root.Require<Button>(k_OfflineButtonName, nameof(LoginView));
            m_QuitButton = root.Require<Button>(k_QuitButtonName, nameof(LoginView));
            m_UsernameTextField = root.Require<TextField>(k_UsernameTextFieldName, nameof(LoginView));
            m_PasswordTextField = root.Require<TextField>(k_PasswordTextFieldName, nameof(LoginView));
            m_StatusLabel = root.Require<Label>(k_StatusLabelName, nameof(LoginView));
            m_Modal = root.Require<VisualElement>(k_LoginModalName, nameof(LoginView));

            // If any element is missing, no handler is registered and no spinner is created, so
            // the view does nothing.
            m_IsBound = UIQueryExtensions.AllFound(m_LoginButton, m_RegisterButton, m_OfflineButton,
                m_QuitButton, m_UsernameTextField, m_PasswordTextField, m_StatusLabel, m_Modal);
            if (!m_IsBound)
                return;

            // The spinner is looked up under the modal rather than the root, so it must sit inside
            // login-modal.
            m_Spinner = new UISpinner(m_Modal.Require<VisualElement>(k_SpinnerName, nameof(LoginView)));

            m_LoginButton.RegisterCallback<ClickEvent>(OnClickLogin);
            m_RegisterButton.RegisterCallback<ClickEvent>(OnClickRegister);
            m_OfflineButton.RegisterCallback<ClickEvent>(OnClickOffline);
            m_QuitButton.RegisterCallback<ClickEvent>(OnClickQuit);
            // Using the trickle-down phase lets OnKeyDown see Enter before the text field handles
            // the key itself.
            m_UsernameTextField.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            m_PasswordTextField.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);

            // Focus is deferred to the field's scheduler instead of being set during OnEnable.
            m_UsernameTextField.schedule.Execute(FocusUsername);
        }

        void OnDisable()
        {
            if (!m_IsBound)
                return;

            // Cleared first so a repeated OnDisable returns early; the spinner is stopped in case
            // a login was left in progress.
            m_IsBound = false;
            m_Spinner?.Stop();

            m_LoginButton.UnregisterCallback<ClickEvent>(OnClickLogin);
            m_RegisterButton.UnregisterCallback<ClickEvent>(OnClickRegister);
            m_OfflineButton.UnregisterCallback<ClickEvent>(OnClickOffline);
            m_QuitButton.UnregisterCallback<ClickEvent>(OnClickQuit);
            // These calls must pass TrickleDown.TrickleDown as registration did, or the
            // trickle-down handlers would stay attached.
            m_UsernameTextField.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            m_PasswordTextField.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        }

        public bool ValidateLoginData()
        {
            // Example: "  ab " trims to "ab", length 2, which is below 3, so this fails. The
            // password is not trimmed, so "   " passes the next check.
            if (m_UsernameTextField.text.Trim().Length < k_MinUsernameLength)
            {
                SetStatusMessage($"Username must be at least {k_MinUsernameLength} characters long.", true);
                return false;
            }

            if (string.IsNullOrEmpty(m_PasswordTextField.text))
            {
                SetStatusMessage("Password cannot be empty.", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Locks every input while a request runs and shows the modal with its spinner turning;
        /// false reverses each step. It relies on OnEnable having bound the elements and created
        /// m_Spinner.
        /// </summary>
        public void SetLoginInProgress(bool isInProgress)
        {
            m_LoginButton.SetEnabled(!isInProgress);
            m_RegisterButton.SetEnabled(!isInProgress);
            m_OfflineButton.SetEnabled(!isInProgress);
            m_QuitButton.SetEnabled(!isInProgress);
            m_UsernameTextField.SetEnabled(!isInProgress);
            m_PasswordTextField.SetEnabled(!isInProgress);

            // The hidden class is on when not in progress, so true shows the modal and false hides
            // it.
            m_Modal.EnableInClassList(k_HiddenClass, !isInProgress);

            if (isInProgress)
                m_Spinner.Start();
            else
                m_Spinner.Stop();
        }

        public void SetStatusMessage(string message, bool isError = false)
        {
            m_StatusLabel.text = message;
            // After each call exactly one of the two status classes is on, so the label's style
            // follows the latest message.
            m_StatusLabel.EnableInClassList(k_StatusErrorClass, isError);
            m_StatusLabel.EnableInClassList(k_StatusOkClass, !isError);
        }

        void FocusUsername()
        {
            m_UsernameTextField.Focus();
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            // Return and keypad Enter both submit, and StopPropagation keeps the key from going
            // further along the dispatch path.
            if (evt.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
            {
                evt.StopPropagation();
                SubmitLogin();
            }
        }

        void OnClickLogin(ClickEvent evt) => SubmitLogin();

        /// <summary>
        /// Sends the trimmed username and the raw password, the same forms ValidateLoginData
        /// checks, but runs no validation itself.
        /// </summary>
        void SubmitLogin()
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.ApplyChanges);
            Broadcast(new PlayerLoginEvent
            {
                username = m_UsernameTextField.text.Trim(),
                password = m_PasswordTextField.text
            });
        }

        void OnClickRegister(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new ChangeToRegisterEvent());
        }

        void OnClickOffline(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new PlayOfflineEvent());
        }

        void OnClickQuit(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            // Application.Quit has no effect inside the Unity Editor.
            Application.Quit();
        }
    }
}
