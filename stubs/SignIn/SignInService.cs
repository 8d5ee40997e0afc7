// Stand-in for the game's sign-in service: a loopback HTTP server that keeps registered accounts and checks logins against them.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SignIn
{
    /// <summary>
    /// POST /register {username, password, email}, POST /login {username, password} and POST
    /// /logout {token}. Answers {message, playerId, username, token, selectedSkinName}; 200 on
    /// success, 401 for a wrong password, 404 for an unknown user, 409 for a taken name, 440 for an
    /// unknown session, 400 for a malformed request.
    /// </summary>
    public sealed class SignInService : IDisposable
    {
        sealed class Account
        {
            public string PlayerId;
            public string Username;
            public string Email;
            public string Password;
        }

        readonly ConcurrentDictionary<string, Account> m_Sessions = new ConcurrentDictionary<string, Account>();
        readonly ConcurrentDictionary<string, Account> m_Accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly HttpListener m_Listener = new HttpListener();
        readonly Thread m_Thread;

        public SignInService(int port)
        {
            m_Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            m_Listener.Start();
            m_Thread = new Thread(Serve) { IsBackground = true };
            m_Thread.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7350;
            using var service = new SignInService(port);
            Console.WriteLine($"[SignIn] listening on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Handle(context);
            }
        }

        void Handle(HttpListenerContext context)
        {
            int status;
            object body;
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                using var json = JsonDocument.Parse(reader.ReadToEnd());
                string Field(string name) => json.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                (status, body) = context.Request.HttpMethod != "POST" ? (405, Message("Method not allowed."))
                    : context.Request.Url.AbsolutePath switch
                    {
                        "/register" => Register(Field("username"), Field("password"), Field("email")),
                        "/login" => Login(Field("username"), Field("password")),
                        "/logout" => Logout(Field("token")),
                        _ => (404, Message("Unknown endpoint.")),
                    };
            }
            catch (JsonException)
            {
                (status, body) = (400, Message("Malformed request."));
            }
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        (int, object) Register(string username, string password, string email)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                return (400, Message("Username and password are required."));
            var account = new Account { PlayerId = Guid.NewGuid().ToString("N"), Username = username.Trim(), Email = email ?? string.Empty, Password = password };
            if (!m_Accounts.TryAdd(account.Username, account))
                return (409, Message($"The name '{account.Username}' is already taken."));
            Console.WriteLine($"[SignIn] registered {account.Username}");
            return (200, Reply(account, "Account created. You can sign in now."));
        }

        (int, object) Login(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || password == null)
                return (400, Message("Username and password are required."));
            if (!m_Accounts.TryGetValue(username.Trim(), out var account))
                return (404, Message("No account with that name."));
            if (account.Password != password)
                return (401, Message("Wrong password."));
            Console.WriteLine($"[SignIn] login {account.Username}");
            var answer = Reply(account, "Signed in.");
            m_Sessions[answer.token] = account;
            return (200, answer);
        }

        (int, object) Logout(string token)
        {
            if (token == null || !m_Sessions.TryRemove(token, out var account))
                return (440, Message("No such session."));
            Console.WriteLine($"[SignIn] logout {account.Username}");
            return (200, Message("Signed out."));
        }

        static object Message(string message) => new { message };

        static Answer Reply(Account account, string message) => new Answer
        {
            message = message,
            playerId = account.PlayerId,
            username = account.Username,
            token = Guid.NewGuid().ToString("N"),
            selectedSkinName = string.Empty,
        };

        sealed class Answer
        {
            public string message { get; set; }
            public string playerId { get; set; }
            public string username { get; set; }
            public string token { get; set; }
            public string selectedSkinName { get; set; }
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
