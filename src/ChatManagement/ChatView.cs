using System.Collections.Generic;
using Synotia.JediArena.Runtime.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.ChatManagement
{
    /// <summary>
    /// The chat lines over the match and, while open, the input line: Enter sends what was typed,
    /// Escape closes it.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class ChatView : View<ChatManager>
    {
        const string k_LogName = "chat-log";
        const string k_InputName = "chat-input";
        const string k_HiddenClass = "ja-hidden";
        /// <summary>Older lines scroll out.</summary>
        const int k_MaxLines = 8;
        /// <summary>While open above the HUD and the scoreboard (10), so the input line takes the keys.</summary>
        const float k_OpenSortingOrder = 20f;

        /// <summary>Kept while unbound and shown on the next enable.</summary>
        readonly List<string> m_Lines = new List<string>();
        UIDocument m_UIDocument;
        VisualElement m_Log;
        TextField m_Input;

        public bool IsOpen { get; private set; }

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;
            if (root == null)
            {
                Debug.LogError("[ChatView] UIDocument hat keinen Baum - ist ChatView.uxml zugewiesen?", this);
                return;
            }

            m_Log = root.Require<VisualElement>(k_LogName, nameof(ChatView));
            m_Input = root.Require<TextField>(k_InputName, nameof(ChatView));
            if (!UIQueryExtensions.AllFound(m_Log, m_Input))
            {
                m_Log = null;
                m_Input = null;
                return;
            }

            m_Input.RegisterCallback<KeyDownEvent>(OnInputKeyDown);
            SetOpen(false);
            ApplyLines();
        }

        void OnDisable()
        {
            if (m_Input != null)
                m_Input.UnregisterCallback<KeyDownEvent>(OnInputKeyDown);
            m_Log = null;
            m_Input = null;
            IsOpen = false;
        }

        /// <summary>Shows or hides the input line, emptied; does nothing while unbound.</summary>
        internal void SetOpen(bool isOpen)
        {
            if (m_Input == null)
                return;
            IsOpen = isOpen;
            m_UIDocument.sortingOrder = isOpen ? k_OpenSortingOrder : 0f;
            m_Input.value = string.Empty;
            m_Input.EnableInClassList(k_HiddenClass, !isOpen);
            if (isOpen)
                m_Input.Focus();
        }

        /// <summary>Adds a line with Quake colour codes.</summary>
        internal void AddLine(string line)
        {
            m_Lines.Add(line ?? string.Empty);
            if (m_Lines.Count > k_MaxLines)
                m_Lines.RemoveAt(0);
            ApplyLines();
        }

        void ApplyLines()
        {
            if (m_Log == null)
                return;
            m_Log.Clear();
            foreach (string line in m_Lines)
                m_Log.Add(new Label(QuakeColorText.ToRichText(line)));
        }

        void OnInputKeyDown(KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                string message = m_Input.value;
                SetOpen(false);
                // An empty line only closes the input.
                if (!string.IsNullOrWhiteSpace(message))
                    Broadcast(new SubmitChatMessageEvent { message = message.Trim() });
            }
            else if (evt.keyCode == KeyCode.Escape)
            {
                SetOpen(false);
            }
        }
    }
}
