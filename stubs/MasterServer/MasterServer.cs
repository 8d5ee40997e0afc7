// Stand-in for the game's master server: a loopback HTTP server that keeps the servers that report to it and lists them for clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace MasterServer
{
    /// <summary>
    /// POST /heartbeat {ip, port, hostname, ...} adds or refreshes a server, POST /remove {ip, port}
    /// drops it, GET /servers?start=N&amp;count=M answers {total, servers[]} in the order the
    /// servers first reported. A server that sent no heartbeat for the expiry time is dropped.
    /// </summary>
    public sealed class MasterServer : IDisposable
    {
        static readonly TimeSpan s_Expiry = TimeSpan.FromSeconds(90);

        readonly object m_Lock = new object();
        readonly List<(string key, JsonObject entry, DateTime seen)> m_Servers = new List<(string, JsonObject, DateTime)>();
        readonly HttpListener m_Listener = new HttpListener();

        public MasterServer(int port)
        {
            m_Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7351;
            using var master = new MasterServer(port);
            Console.WriteLine($"[MasterServer] listening on http://127.0.0.1:{port}/");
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
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }
                (int status, string body) = Handle(context.Request);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        (int, string) Handle(HttpListenerRequest request)
        {
            lock (m_Lock)
            {
                m_Servers.RemoveAll(s => DateTime.UtcNow - s.seen > s_Expiry);
                string path = request.Url.AbsolutePath;
                if (request.HttpMethod == "GET" && path == "/servers")
                {
                    int start = int.TryParse(request.QueryString["start"], out int s) ? Math.Max(0, s) : 0;
                    int count = int.TryParse(request.QueryString["count"], out int c) ? Math.Max(0, c) : m_Servers.Count;
                    var page = new JsonArray(m_Servers.Skip(start).Take(count).Select(e => (JsonNode)e.entry.DeepClone()).ToArray());
                    return (200, new JsonObject { ["total"] = m_Servers.Count, ["servers"] = page }.ToJsonString());
                }
                if (request.HttpMethod != "POST" || (path != "/heartbeat" && path != "/remove"))
                    return (404, "{}");
                JsonObject entry;
                try
                {
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    entry = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
                }
                catch (JsonException)
                {
                    entry = null;
                }
                if (entry == null || entry["ip"] == null || entry["port"] == null)
                    return (400, "{}");
                string key = $"{entry["ip"]}:{entry["port"]}";
                int index = m_Servers.FindIndex(e => e.key == key);
                if (path == "/remove")
                {
                    if (index >= 0)
                        m_Servers.RemoveAt(index);
                    Console.WriteLine($"[MasterServer] removed {key}");
                }
                else if (index >= 0)
                    m_Servers[index] = (key, entry, DateTime.UtcNow);
                else
                {
                    m_Servers.Add((key, entry, DateTime.UtcNow));
                    Console.WriteLine($"[MasterServer] added {key} {entry["hostname"]}");
                }
                return (200, "{}");
            }
        }

        public void Dispose() => m_Listener.Close();
    }
}
