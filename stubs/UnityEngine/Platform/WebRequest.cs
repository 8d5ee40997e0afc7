// Stand-in for the Unity engine: UnityWebRequest for file:// addresses (a local file, read on the next frame) and http:// addresses (sent off the frame loop).
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum AudioType { MPEG }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, string method) : this(url, new DownloadHandlerBuffer())
        {
            this.method = method;
        }

        public string method { get; } = "GET";
        public long responseCode { get; private set; }
        byte[] m_Body;
        string m_ContentType;

        /// <summary>
        /// Requests time out after ten seconds in this stub, unlike Unity, whose UnityWebRequest
        /// has no timeout unless one is set.
        /// </summary>
        static readonly HttpClient s_Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, "POST") { m_Body = Encoding.UTF8.GetBytes(postData), m_ContentType = contentType };

        /// <summary>A file:// address reads the file when the operation finishes; an http:// request runs off the frame loop and finishes on the frame after its answer.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                Task<(long, byte[])> send = SendHttp();
                return new UnityWebRequestAsyncOperation(this, send, () =>
                {
                    if (send.IsFaulted)
                    {
                        Fail(Result.ConnectionError, "Cannot connect to destination host");
                        return;
                    }
                    (responseCode, byte[] bytes) = send.Result;
                    downloadHandler?.Receive(url, bytes);
                    if (responseCode >= 400)
                        Fail(Result.ProtocolError, "HTTP/1.1 " + responseCode);
                    else
                        result = Result.Success;
                });
            }
            return new UnityWebRequestAsyncOperation(this, null, ReadFile);
        }

        async Task<(long, byte[])> SendHttp()
        {
            using var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (m_Body != null)
            {
                message.Content = new ByteArrayContent(m_Body);
                message.Content.Headers.TryAddWithoutValidation("Content-Type", m_ContentType);
            }
            using var response = await s_Http.SendAsync(message).ConfigureAwait(false);
            return ((long)response.StatusCode, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
        }

        void ReadFile()
        {
            const string scheme = "file://";
            if (!url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            string path = Uri.UnescapeDataString(url.Substring(scheme.Length)).TrimStart('/');
            if (!(path.Length > 1 && path[1] == ':'))
                path = "/" + path;
            try
            {
                downloadHandler?.Receive(path, File.ReadAllBytes(path));
                result = Result.Success;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            }
        }

        void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        /// <summary>
        /// Frees nothing in this stub, unlike Unity, where Dispose releases the request's native
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request, Task work, Action finish) : base(work, finish) { webRequest = request; }

        public UnityWebRequest webRequest { get; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        internal virtual void Receive(string path, byte[] bytes) => data = bytes;
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Makes an audio clip of the downloaded file; the stand-in decodes no sound, so the clip is a placeholder named after the file.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>
        /// Both arguments are ignored here; the clip takes its name from the path handed to Receive
        /// instead.
        /// </summary>
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { }

        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }

        internal override void Receive(string path, byte[] bytes)
        {
            audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), 0, 1, 0, false);
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
