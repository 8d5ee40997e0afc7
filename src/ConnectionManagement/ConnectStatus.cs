/*
 * Connection states and outcomes: Undefined and Connecting, then success and the separate reasons
 * a connection can end or fail.
 */
namespace Synotia.JediArena.Runtime.ConnectionManagement
{
    public enum ConnectStatus
    {
        Undefined,
        Connecting,
        Success,
        ServerFull,
        IncompatibleVersions,
        UserRequestedDisconnect,
        GenericDisconnect,
        ServerEndedSession,
        StartClientFailed,
        StartServerFailed,
        UserCancelledConnectionAttempt
    }
}
