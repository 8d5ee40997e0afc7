namespace Synotia.JediArena.Runtime.ChatManagement
{
    /// <summary>
    /// The in-match chat: its own application with the chat view and the controller that carries
    /// messages through the <see cref="NetworkedChatBridge"/>.
    /// </summary>
    public class ChatManager : BaseApplication<ChatModel, ChatView, ChatController>
    {
        /// <summary>Points at whichever manager ran Awake last.</summary>
        internal static ChatManager Instance { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
        }
    }
}
