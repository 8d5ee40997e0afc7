/*
 * Holds what the connecting screen shows: server address, name and description, set only through
 * plain setters, plus a timer that adds each frame's time in Update.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    public class ClientConnectingModel : Model<MetagameApplication>
    {
        public float ElapsedTime { get; private set; }
        public string ServerAddress { get; private set; }
        public string ServerName { get; private set; }
        public string ServerDescription { get; private set; }

        void Update()
        {
            // Only InitializeTimer sets this back to zero, so a new attempt without that call
            // keeps counting from the earlier total.
            ElapsedTime += Time.deltaTime;
        }

        public void InitializeTimer()
        {
            ElapsedTime = 0f;
        }

        public void SetServerAddress(string serverAddress)
        {
            ServerAddress = serverAddress;
        }

        public void SetServerName(string serverName)
        {
            ServerName = serverName;
        }

        public void SetServerDescription(string serverDescription)
        {
            ServerDescription = serverDescription;
        }
    }
}
