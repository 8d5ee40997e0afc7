/*
 * Turns a key press into a ToggleConsoleEvent and reacts to the events the view raises. The toggle
 * flips the view's open state. A submitted command is echoed into the output and handed to
 * NetworkedCommandBridge for the server. Listeners are added in Awake and removed in OnDestroy,
 * together with disposing the input actions this controller creates for itself.
 */
using UnityEngine.InputSystem;

namespace Synotia.JediArena.Runtime.ConsoleManagement
{
    /// <summary>
    /// Opens and closes the console on its input action, echoes each submitted command and sends
    /// it to the server through the command bridge.
    /// </summary>
    public class ConsoleController : Controller<ConsoleManager>
    {
        const string k_ToggleActionName = "Player/ToggleConsole";
        const string k_NotConnectedText = "Not connected to a server.";

        AvatarActions m_Actions;
        InputAction m_Toggle;

        void Awake()
        {
            m_Actions = new AvatarActions();
            // Passing true makes a missing action throw here rather than fail later in Update.
            m_Toggle = m_Actions.asset.FindAction(k_ToggleActionName, true);
            m_Toggle.Enable();
            AddListener<ToggleConsoleEvent>(OnToggleConsole);
            AddListener<SubmitConsoleCommandEvent>(OnSubmitConsoleCommand);
        }

        void OnDestroy()
        {
            RemoveListeners();
            m_Actions.Dispose();
        }

        internal override void RemoveListeners()
        {
            RemoveListener<ToggleConsoleEvent>(OnToggleConsole);
            RemoveListener<SubmitConsoleCommandEvent>(OnSubmitConsoleCommand);
        }

        void Update()
        {
            // The press is broadcast rather than toggling directly, so it goes through the same
            // listener as any other sender of the event.
            if (m_Toggle.WasPressedThisFrame())
                Broadcast(new ToggleConsoleEvent());
        }

        void OnToggleConsole(ToggleConsoleEvent evt) => App.View.SetOpen(!App.View.IsOpen);

        void OnSubmitConsoleCommand(SubmitConsoleCommandEvent evt)
        {
            App.View.AddOutput("] " + evt.command);
            // Without a bridge instance there is nowhere to send, so the echo is followed by a
            // not-connected line.
            NetworkedCommandBridge bridge = NetworkedCommandBridge.Instance;
            if (bridge == null)
                App.View.AddOutput(k_NotConnectedText);
            else
                bridge.SendCommandToServer(evt.command);
        }
    }
}
