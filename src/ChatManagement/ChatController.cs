using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine.InputSystem;

namespace Synotia.JediArena.Runtime.ChatManagement
{
    /// <summary>
    /// Opens the chat on its key (the ToggleChat action, with the player's bindings), sends the
    /// typed messages to the server and shows the messages and the message of the day that arrive.
    /// </summary>
    public class ChatController : Controller<ChatManager>
    {
        const string k_ToggleChatActionName = "Player/ToggleChat";

        AvatarActions m_Actions;
        InputAction m_ToggleChat;

        void Awake()
        {
            AddListener<ToggleChatEvent>(OnToggleChat);
            AddListener<SubmitChatMessageEvent>(OnSubmitChatMessage);
            AddListener<ChatMessageReceivedEvent>(OnChatMessageReceived);
            AddListener<MotdReceivedEvent>(OnMotdReceived);

            m_Actions = new AvatarActions();
            ServiceLocator.Get<ClientSettings>()?.ApplyBindingOverrides(m_Actions.asset);
            m_ToggleChat = m_Actions.asset.FindAction(k_ToggleChatActionName, true);
            m_ToggleChat.performed += OnToggleChatPerformed;
            m_ToggleChat.Enable();
        }

        void OnDestroy()
        {
            RemoveListeners();
            m_ToggleChat.performed -= OnToggleChatPerformed;
            m_Actions.Dispose();
        }

        internal override void RemoveListeners()
        {
            RemoveListener<ToggleChatEvent>(OnToggleChat);
            RemoveListener<SubmitChatMessageEvent>(OnSubmitChatMessage);
            RemoveListener<ChatMessageReceivedEvent>(OnChatMessageReceived);
            RemoveListener<MotdReceivedEvent>(OnMotdReceived);
        }

        /// <summary>The key only opens the chat: while it is open the key is typed text.</summary>
        void OnToggleChatPerformed(InputAction.CallbackContext context)
        {
            if (!App.View.IsOpen)
                Broadcast(new ToggleChatEvent());
        }

        void OnToggleChat(ToggleChatEvent evt)
        {
            // The chat exists only while its view is shown, that is in a match.
            if (App.View.isActiveAndEnabled)
                App.View.SetOpen(!App.View.IsOpen);
        }

        void OnSubmitChatMessage(SubmitChatMessageEvent evt)
        {
            NetworkedChatBridge bridge = NetworkedChatBridge.Instance;
            if (bridge != null)
                bridge.SendChatMessage(evt.message);
        }

        void OnChatMessageReceived(ChatMessageReceivedEvent evt)
        {
            App.View.AddLine(evt.senderName + evt.message);
        }

        void OnMotdReceived(MotdReceivedEvent evt)
        {
            App.View.AddLine(evt.message);
        }
    }
}
