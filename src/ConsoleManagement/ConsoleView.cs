/*
 * Binds the console panel, output list and input field of its UIDocument by name each time it is
 * enabled, and listens for Enter on the input. Closing adds a hidden class instead of removing
 * anything, so earlier output lines are still there on reopening. Enter broadcasts the trimmed
 * input as a SubmitConsoleCommandEvent, which the controller answers by calling AddOutput and
 * SetOpen.
 */
using Synotia.JediArena.Runtime.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime.ConsoleManagement
{
    /// <summary>
    /// The client's console: a panel with the output lines and an input line. The panel is
    /// hidden by class while closed, so the output stays; Enter submits the input.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class ConsoleView : View<ConsoleManager>
    {
        const string k_PanelName = "console-panel";
        const string k_OutputName = "console-output";
        const string k_InputName = "console-input";
        const string k_HiddenClass = "ja-hidden";

        UIDocument m_UIDocument;
        VisualElement m_Panel;
        VisualElement m_Output;
        TextField m_Input;
        bool m_IsBound;

        public bool IsOpen { get; private set; }

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;
            m_Panel = root.Require<VisualElement>(k_PanelName, nameof(ConsoleView));
            m_Output = root.Require<VisualElement>(k_OutputName, nameof(ConsoleView));
            m_Input = root.Require<TextField>(k_InputName, nameof(ConsoleView));
            // If AllFound reports an element missing, no callback is registered and OnDisable has
            // nothing to undo.
            m_IsBound = UIQueryExtensions.AllFound(m_Panel, m_Output, m_Input);
            if (!m_IsBound)
                return;
            // Trickle-down registration runs this handler before the text field handles the key
            // itself.
            m_Input.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            SetOpen(false);
        }

        void OnDisable()
        {
            if (!m_IsBound)
                return;
            // Cleared first so a second OnDisable returns early instead of unregistering again.
            m_IsBound = false;
            m_Input.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        }

        public void SetOpen(bool isOpen)
        {
            IsOpen = isOpen;
            m_Panel.EnableInClassList(k_HiddenClass, !isOpen);
            if (isOpen)
                m_Input.Focus();
            else
                m_Input.Blur();
        }

        public void AddOutput(string text)
        {
            m_Output.Add(new Label(QuakeColorText.StripColors(text)));
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            if (evt.keyCode is not (KeyCode.Return or KeyCode.KeypadEnter))
                return;
            evt.StopPropagation();
            // "  status " becomes "status"; input of only spaces clears the field without sending
            // anything.
            string command = m_Input.value.Trim();
            m_Input.value = string.Empty;
            if (command.Length > 0)
                Broadcast(new SubmitConsoleCommandEvent { command = command });
        }
    }
}
