// Stand-in for the Unity engine: UnityWebRequest for file:// addresses, reading a local file on the next frame.
using System;
using System.IO;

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

        /// <summary>Reads the file the file:// address names when the operation finishes; any other scheme fails to connect.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(this, () =>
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
        });

        void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request, Action finish) : base(finish) { webRequest = request; }

        public UnityWebRequest webRequest { get; }
    }

    public class DownloadHandler
    {
        internal virtual void Receive(string path, byte[] bytes) { }
    }

    /// <summary>Makes an audio clip of the downloaded file; the stand-in decodes no sound, so the clip is a placeholder named after the file.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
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
