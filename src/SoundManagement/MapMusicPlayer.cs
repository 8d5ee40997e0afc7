/*
 * Plays one looping, non-spatial music clip for a map on its own child AudioSource. Play turns a
 * request into a file path through the SoundManager, then loads the file asynchronously and starts
 * it. Stop cancels any pending load, silences the source and destroys the loaded clip. The last
 * request is remembered, so turning music off and back on in the SoundManager replays it. Dispose
 * unsubscribes from that toggle before tearing down the source object.
 */
using System;
using System.Threading;
using UnityEngine;

namespace Synotia.JediArena.Runtime.SoundManagement
{
    /// <summary>Loops a map's music track.</summary>
    public sealed class MapMusicPlayer : IDisposable
    {
        private const string k_SourceName = "MapMusic";
        private const string k_FileUriPrefix = "file:///";
        private const float k_SpatialBlend2D = 0f;

        private readonly SoundManager m_SoundManager;
        private readonly AudioSource m_Source;
        /// <summary>
        /// Replaced on each Play that reaches the load; cancelling it makes a load still in flight
        /// return without touching the source.
        /// </summary>
        private CancellationTokenSource m_LoadCancellation;
        private AudioClip m_Clip;
        /// <summary>
        /// Kept even when music is disabled or the file is missing, so the enable handler can retry
        /// it later.
        /// </summary>
        private string m_RequestedMusic;

        public MapMusicPlayer(SoundManager soundManager, Transform parent)
        {
            m_SoundManager = soundManager;
            GameObject sourceObject = new GameObject(k_SourceName);
            sourceObject.transform.SetParent(parent, false);
            m_Source = sourceObject.AddComponent<AudioSource>();
            // A blend of 0 keeps the volume independent of where the listener is.
            m_Source.spatialBlend = k_SpatialBlend2D;
            m_Source.loop = true;
            m_Source.playOnAwake = false;
            m_Source.outputAudioMixerGroup = soundManager.MusicGroup;
            // Removed again in Dispose; until then the manager holds a reference to this player.
            m_SoundManager.OnMusicEnabledChanged += OnMusicEnabledChanged;
        }

        public void Play(string music)
        {
            // Stopping first keeps an earlier load or clip from overlapping the new one; Stop also
            // clears m_RequestedMusic, so the request is stored after it.
            Stop();
            m_RequestedMusic = music;
            if (!m_SoundManager.IsMusicEnabled || string.IsNullOrWhiteSpace(music))
            {
                return;
            }

            // Only the last space-separated token names the file, e.g. "a b track" resolves
            // "track".
            string[] parts = music.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string name = parts[parts.Length - 1];
            string filePath = m_SoundManager.GetFilePath(name);
            if (filePath == null)
            {
                Debug.LogWarning($"[MapMusicPlayer] Musik '{name}' fehlt - die Map bleibt ohne Musik.");
                return;
            }

            m_LoadCancellation = new CancellationTokenSource();
            // Not awaited, so Play returns while loading continues; the result is applied only if
            // the token is still uncancelled.
            LoadAndPlayAsync(filePath, m_LoadCancellation.Token);
        }

        public void Stop()
        {
            m_RequestedMusic = null;
            if (m_LoadCancellation != null)
            {
                m_LoadCancellation.Cancel();
                m_LoadCancellation.Dispose();
                m_LoadCancellation = null;
            }

            if (m_Source != null)
            {
                m_Source.Stop();
                m_Source.clip = null;
            }

            if (m_Clip != null)
            {
                // The clip came from the download handler and belongs to this player, so it is
                // destroyed rather than only detached.
                UnityEngine.Object.Destroy(m_Clip);
                m_Clip = null;
            }
        }

        public void Dispose()
        {
            // Unsubscribing first keeps a toggle from restarting playback during teardown.
            m_SoundManager.OnMusicEnabledChanged -= OnMusicEnabledChanged;
            Stop();
            if (m_Source != null)
            {
                UnityEngine.Object.Destroy(m_Source.gameObject);
            }
        }

        private void OnMusicEnabledChanged(bool isEnabled)
        {
            // Stop clears the request, so keep it for when music is enabled again.
            string requestedMusic = m_RequestedMusic;
            if (isEnabled)
            {
                Play(requestedMusic);
                return;
            }

            Stop();
            m_RequestedMusic = requestedMusic;
        }

        private async Awaitable LoadAndPlayAsync(string filePath, CancellationToken cancellationToken)
        {
            string uri = k_FileUriPrefix + filePath.Replace('\\', '/');
            using (var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(uri,
                       AudioType.MPEG))
            {
                var handler = (UnityEngine.Networking.DownloadHandlerAudioClip)request.downloadHandler;
                // Keeps the decoded clip compressed in memory instead of expanding it fully.
                handler.compressed = true;

                try
                {
                    // Failures other than cancellation are logged and the load is abandoned;
                    // cancellation exceptions leave the method.
                    await request.SendWebRequest();
                }
                catch (Exception exception) when (!(exception is OperationCanceledException))
                {
                    Debug.LogError($"[MapMusicPlayer] Laden von '{filePath}' fehlgeschlagen: {exception.Message}");
                    return;
                }

                // Stop or a newer Play may have cancelled during the await; returning here leaves
                // their state alone.
                if (cancellationToken.IsCancellationRequested || m_Source == null)
                {
                    return;
                }

                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[MapMusicPlayer] Laden von '{filePath}' fehlgeschlagen: {request.error}");
                    return;
                }

                // Stored so the next Stop can destroy it.
                m_Clip = handler.audioClip;
                m_Source.clip = m_Clip;
                m_Source.Play();
            }
        }
    }
}
