namespace Synotia.JediArena.Runtime.ChatManagement
{
    /// <summary>
    /// Has no state of its own and only binds ChatManager to the Model base.
    /// </summary>
    public class ChatModel : Model<ChatManager>
    {
    }
}
