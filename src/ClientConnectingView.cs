/*
 * Binds a UI Toolkit screen to the client-connecting model. On enable it looks up the cancel
 * button and four labels by name, and only when all five are found does it register the click
 * handler and fill in the server name, description and address. Name and description pass through
 * QuakeColorText.StripColors, while the address is shown as stored. Update redraws the timer as
 * minutes and seconds whenever the whole-second count changes. The cancel button plays a click
 * sound and broadcasts CancelConnectionEvent.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Synotia.JediArena.Runtime.Core;

namespace Synotia.JediArena.Runtime
{
    [RequireComponent(typeof(UIDocument))]
    public class ClientConnectingView : View<MetagameApplication>
    {
        const string k_QuitButtonName = "quit-button";
        const string k_TimerLabelName = "timer-label";
        const string k_ServerAddressLabelName = "server-address-label";
        const string k_ServerNameLabelName = "server-name-label";
        const string k_ServerDescriptionLabelName = "server-description-label";
        const string k_TimerFormat = "{0:D2}:{1:D2}";

        UIDocument m_UIDocument;
        Button m_CancelButton;
        Label m_TimerLabel;
        Label m_ServerAddressLabel;
        Label m_ServerNameLabel;
        Label m_ServerDescriptionLabel;
        /// <summary>
        /// True only while all five elements were found and the click callback is registered, so
        /// OnDisable unregisters exactly once.
        /// </summary>
        bool m_IsBound;

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;
            m_CancelButton = root.Require<Button>(k_QuitButtonName, nameof(ClientConnectingView));
            m_TimerLabel = root.Require<Label>(k_TimerLabelName, nameof(ClientConnectingView));
            m_ServerAddressLabel = root.Require<Label>(k_ServerAddressLabelName, nameof(ClientConnectingView));
            m_ServerNameLabel = root.Require<Label>(k_ServerNameLabelName, nameof(ClientConnectingView));
            m_ServerDescriptionLabel = root.Require<Label>(k_ServerDescriptionLabelName, nameof(ClientConnectingView));
            m_IsBound = UIQueryExtensions.AllFound(m_CancelButton, m_TimerLabel, m_ServerAddressLabel, m_ServerNameLabel, m_ServerDescriptionLabel);
            // If any element is missing, the view stays unbound: no callback is registered and the
            // labels are left as they are.
            if (!m_IsBound)
            {
                return;
            }

            m_CancelButton.RegisterCallback<ClickEvent>(OnClickCancel);

            ClientConnectingModel clientConnecting = App.Model.ClientConnecting;
            m_ServerNameLabel.text = QuakeColorText.StripColors(clientConnecting.ServerName ?? string.Empty);
            m_ServerDescriptionLabel.text = QuakeColorText.StripColors(clientConnecting.ServerDescription ?? string.Empty);
            m_ServerAddressLabel.text = clientConnecting.ServerAddress ?? string.Empty;
            // Resetting to -1 makes the next Update redraw the timer, since elapsed seconds start
            // at zero and only grow.
            m_ShownSeconds = -1;
        }

        void OnDisable()
        {
            if (!m_IsBound)
            {
                return;
            }
            m_IsBound = false;

            m_CancelButton.UnregisterCallback<ClickEvent>(OnClickCancel);
        }

        /// <summary>
        /// The last whole second written to the timer label, where -1 means nothing has been shown
        /// yet.
        /// </summary>
        int m_ShownSeconds = -1;

        void Update()
        {
            // The cast truncates, so 1.9 seconds counts as 1 and the label changes once per full
            // second.
            int elapsedSeconds = (int)App.Model.ClientConnecting.ElapsedTime;
            if (elapsedSeconds == m_ShownSeconds)
            {
                return;
            }
            m_ShownSeconds = elapsedSeconds;
            TimeSpan t = TimeSpan.FromSeconds(elapsedSeconds);
            // For example, 75 seconds gives a TimeSpan of 00:01:15 and shows 01:15, because only
            // the minutes and seconds parts are formatted.
            m_TimerLabel.text = string.Format(k_TimerFormat, t.Minutes, t.Seconds);

            // The address is read again on each new second, so a value set on the model after
            // OnEnable still appears. Name and description are read only in OnEnable.
            m_ServerAddressLabel.text = App.Model.ClientConnecting.ServerAddress ?? string.Empty;
        }

        void OnClickCancel(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new CancelConnectionEvent());
        }
    }
}
