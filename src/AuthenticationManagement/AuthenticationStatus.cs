/*
 * Login states and outcomes: Undefined and Authenticating first, then success, user logout and
 * distinct failure reasons.
 */
namespace Synotia.JediArena.Runtime.AuthenticationManagement
{
    public enum AuthenticationStatus
    {
        Undefined,
        Authenticating,
        Success,
        InvalidCredentials,
        UserNotFound,
        AccountDisabled,
        SessionExpired,
        UserRequestedLogout,
        NetworkError,
        ServerError
    }
}
