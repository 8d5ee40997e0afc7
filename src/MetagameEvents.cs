/*
 * Declares the AppEvent messages passed between metagame views and controllers. They cover
 * matchmaking queues, direct-IP connection, login and registration, console and chat, main-menu
 * sections, player customisation and server browsing. Many carry no data and act only as signals,
 * while the others carry public fields that the sender fills in before broadcasting.
 */
namespace Synotia.JediArena.Runtime
{
    internal class EnterMatchmakerQueueEvent : AppEvent
    {
        /// <summary>
        /// Stored as given, and the constructor does not reject null or empty names.
        /// </summary>
        public string QueueName { get; private set; }
        public EnterMatchmakerQueueEvent(string queueName)
        {
            QueueName = queueName;
        }
    }

    internal class ExitMatchmakerQueueEvent : AppEvent
    {}

    internal class EnterIPConnectionEvent : AppEvent
    {}

    internal class ExitIPConnectionEvent : AppEvent
    {}

    internal class ChangeToRegisterEvent : AppEvent
    {}

    internal class ChangeToLoginEvent : AppEvent
    {}

    /// <summary>
    /// Carries the address and port for a direct join, and the ushort port limits the value to
    /// 0–65535.
    /// </summary>
    internal class JoinThroughDirectIPEvent : AppEvent
    {
        public string ipAddress;
        public ushort port;
    }

    /// <summary>
    /// Broadcast by ClientConnectingView when its cancel button is clicked.
    /// </summary>
    internal class CancelConnectionEvent : AppEvent
    {}

    /// <summary>
    /// MetagameController handles this by deactivating all children of the metagame view.
    /// </summary>
    internal class MatchEnteredEvent : AppEvent
    {}

    internal class PlayerLoginEvent : AppEvent
    {
        public string username;
        public string password;
    }

    internal class ToggleConsoleEvent : AppEvent
    {
    }

    internal class SubmitConsoleCommandEvent : AppEvent
    {
        public string command;
    }

    internal class ToggleChatEvent : AppEvent
    {
    }

    internal class SubmitChatMessageEvent : AppEvent
    {
        public string message;
    }

    internal class ChatMessageReceivedEvent : AppEvent
    {
        public string senderName;
        public string message;
    }

    internal class MotdReceivedEvent : AppEvent
    {
        public string message;
    }

    internal class PlayerRegisterEvent : AppEvent
    {
        public string username;
        public string password;
        public string confirmPassword;
        public string email;
    }

    internal class PlayOfflineEvent : AppEvent
    {}

    internal class LogoutEvent : AppEvent
    {}

    internal class SelectMainMenuSectionEvent : AppEvent
    {
        public MainMenuSection section;
    }

    internal class ChangePlayerNameEvent : AppEvent
    {
        public string playerName;
    }

    internal class ChangeSaberColorEvent : AppEvent
    {
        public int saberColor;
    }

    internal class ChangeSaberHiltEvent : AppEvent
    {
        public int saberHilt;
    }

    internal class LoadNextSkinEvent : AppEvent
    {}

    internal class LoadPreviousSkinEvent : AppEvent
    {}

    internal class ChangeSkinByNameEvent : AppEvent
    {
        public string skinName;
    }

    internal class CreateServerClickEvent : AppEvent
    {}

    internal class JoinServerClickEvent : AppEvent
    {}

    internal class RefreshServerListEvent : AppEvent
    {}

    internal class LoadMoreServersEvent : AppEvent
    {}

    /// <summary>
    /// Carries the server name and description along with the endpoint, which matches the fields
    /// ClientConnectingModel stores for display.
    /// </summary>
    internal class ConnectToServerEvent : AppEvent
    {
        public string ipAddress;
        public ushort port;
        public string serverName;
        public string serverDescription;
        public bool isDirectConnect;
    }
}
