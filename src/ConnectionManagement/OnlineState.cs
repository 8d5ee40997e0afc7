namespace Synotia.JediArena.Runtime.ConnectionManagement
{
    /// <summary>
    /// A state with a running session: a shutdown asked for by the user ends it and goes offline.
    /// </summary>
    internal abstract class OnlineState : ConnectionState
    {
        public override void OnUserRequestedShutdown()
        {
            Manager.EventManager.Broadcast(new ConnectionEvent { status = ConnectStatus.UserRequestedDisconnect });
            Manager.ChangeState(Manager.m_Offline);
        }
    }
}
