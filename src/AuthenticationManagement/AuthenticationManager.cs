/*
 * Sends sign-in requests as JSON POSTs to an address read once from a settings file under the
 * streaming assets, and turns each answer into a status and a response. Login, Register and Logout
 * all go through Send, which reports through a callback when the request completes. ToStatus maps
 * the HTTP result, and ReadResponse makes sure the response passed on is never null and always has
 * a message. The only state besides the address is the session, which a successful login sets and
 * the start of a logout clears.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Synotia.JediArena.Runtime.AuthenticationManagement
{
    /// <summary>
    /// Talks to the sign-in service whose address Data/AuthenticationService.json holds: an
    /// AuthenticationPayload goes out as JSON, an AuthenticationResponse comes back, and the HTTP
    /// status gives the AuthenticationStatus. Keeps the signed-in session until logout.
    /// </summary>
    public class AuthenticationManager
    {
        const string k_SettingsPath = "Data/AuthenticationService.json";
        const string k_LoginPath = "/login";
        const string k_RegisterPath = "/register";
        const string k_LogoutPath = "/logout";
        const string k_ContentType = "application/json";

        [Serializable]
        class ServiceSettings
        {
            public string address;
        }

        readonly string m_Address;
        AuthenticationResponse m_Session;

        public AuthenticationManager()
        {
            string path = Path.Combine(Application.streamingAssetsPath, k_SettingsPath);
            // A missing file leaves the address null; the trailing slash is trimmed so that
            // joining the address with an endpoint such as /login gives one slash between them.
            if (File.Exists(path))
                m_Address = JsonUtility.FromJson<ServiceSettings>(File.ReadAllText(path)).address?.TrimEnd('/');
            // An empty address only gets a warning here; Send then fails every request with
            // NetworkError and never goes to the network.
            if (string.IsNullOrEmpty(m_Address))
                Debug.LogWarning($"[AuthenticationManager] {k_SettingsPath} nennt keinen Anmeldedienst.");
        }

        /// <summary>The answer of the last successful login; null while signed out.</summary>
        public AuthenticationResponse Session => m_Session;

        public void Login(AuthenticationPayload payload, Action<AuthenticationStatus, AuthenticationResponse> onDone)
        {
            Send(k_LoginPath, JsonUtility.ToJson(payload), (status, response) =>
            {
                // Only a successful login replaces the session; a failed login keeps any earlier
                // session.
                if (status == AuthenticationStatus.Success)
                    m_Session = response;
                onDone(status, response);
            });
        }

        public void Register(AuthenticationPayload payload, Action<AuthenticationStatus, AuthenticationResponse> onDone)
        {
            Send(k_RegisterPath, JsonUtility.ToJson(payload), onDone);
        }

        /// <summary>Ends the session at the service; the local session ends whatever it answers.</summary>
        public void Logout(Action<AuthenticationStatus, AuthenticationResponse> onDone)
        {
            AuthenticationResponse session = m_Session;
            // The session is cleared before the request is sent, so it is gone even when the
            // service cannot be reached; with no session, an empty response object is sent as the
            // body.
            m_Session = null;
            Send(k_LogoutPath, JsonUtility.ToJson(session ?? new AuthenticationResponse()), (status, response) =>
                onDone(status == AuthenticationStatus.Success ? AuthenticationStatus.UserRequestedLogout : status, response));
        }

        void Send(string endpoint, string json, Action<AuthenticationStatus, AuthenticationResponse> onDone)
        {
            if (string.IsNullOrEmpty(m_Address))
            {
                onDone(AuthenticationStatus.NetworkError, new AuthenticationResponse { message = "No sign-in service is configured." });
                return;
            }

            UnityWebRequest request = UnityWebRequest.Post(m_Address + endpoint, json, k_ContentType);
            request.SendWebRequest().completed += _ =>
            {
                AuthenticationStatus status = ToStatus(request);
                AuthenticationResponse response = ReadResponse(request, status);
                // The status and response are read before Dispose, which releases the download
                // handler they are read from.
                request.Dispose();
                onDone(status, response);
            };
        }

        static AuthenticationStatus ToStatus(UnityWebRequest request)
        {
            // A connection error is decided before the status code is looked at; any other result,
            // including an HTTP error, is decided by the code, e.g. 409 gives InvalidCredentials,
            // and 500 or 201 gives ServerError.
            if (request.result == UnityWebRequest.Result.ConnectionError)
                return AuthenticationStatus.NetworkError;
            switch (request.responseCode)
            {
                case 200:
                    return AuthenticationStatus.Success;
                case 400:
                case 401:
                case 409:
                    return AuthenticationStatus.InvalidCredentials;
                case 403:
                    return AuthenticationStatus.AccountDisabled;
                case 404:
                    return AuthenticationStatus.UserNotFound;
                case 440:
                    return AuthenticationStatus.SessionExpired;
                default:
                    return AuthenticationStatus.ServerError;
            }
        }

        /// <summary>The service's answer; without a readable one, a message that names the status.</summary>
        static AuthenticationResponse ReadResponse(UnityWebRequest request, AuthenticationStatus status)
        {
            AuthenticationResponse response = null;
            string text = request.downloadHandler?.text;
            try
            {
                // An empty body, or one that JsonUtility cannot parse and rejects with
                // ArgumentException, leaves response null, and the default below takes over.
                if (!string.IsNullOrEmpty(text))
                    response = JsonUtility.FromJson<AuthenticationResponse>(text);
            }
            catch (ArgumentException)
            {
            }

            response ??= new AuthenticationResponse();
            // A parsed answer that has no message also gets one, so callers can always show
            // response.message.
            if (string.IsNullOrEmpty(response.message))
                response.message = status == AuthenticationStatus.NetworkError
                    ? "The sign-in service cannot be reached."
                    : $"Sign-in failed ({status}).";
            return response;
        }
    }
}
