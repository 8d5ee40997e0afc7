// Stand-in for the networking library: UnityTransport, here length-prefixed messages over non-blocking TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// The package's UnityTransport derives from NetworkTransport and is driven through its public
    /// overrides. This stub derives from MonoBehaviour directly, so it is not a NetworkTransport,
    /// and it offers starting, polling, sending and shutdown as internal methods of its own.
    /// </summary>
    public class UnityTransport : MonoBehaviour
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        internal enum EventKind { Connect, Data, Disconnect, Failure }

        /// <summary>One TCP connection: frames are a 4-byte little-endian length and the message.</summary>
        sealed class Peer
        {
            internal readonly Socket Socket;
            internal bool Closing;
            readonly MemoryStream m_Out = new MemoryStream();
            byte[] m_In = new byte[4096];
            int m_Count;

            internal Peer(Socket socket)
            {
                Socket = socket;
                socket.Blocking = false;
                socket.NoDelay = true;
            }

            internal void Queue(byte[] message)
            {
                m_Out.Write(BitConverter.GetBytes(message.Length));
                m_Out.Write(message);
            }

            /// <summary>Sends what the socket takes now; true once nothing is left (or the connection broke).</summary>
            internal bool Flush()
            {
                if (m_Out.Length == 0)
                    return true;
                int sent = Socket.Send(m_Out.GetBuffer(), 0, (int)m_Out.Length, SocketFlags.None, out var error);
                if (error != SocketError.Success && error != SocketError.WouldBlock)
                    sent = (int)m_Out.Length;
                var rest = m_Out.GetBuffer().AsSpan(sent, (int)m_Out.Length - sent).ToArray();
                m_Out.SetLength(0);
                m_Out.Write(rest);
                return rest.Length == 0;
            }

            /// <summary>Adds the complete frames received so far; false once the other side has closed.</summary>
            internal bool Receive(List<byte[]> frames)
            {
                bool open = true;
                try
                {
                    int available;
                    while ((available = Socket.Available) > 0)
                    {
                        if (m_Count + available > m_In.Length)
                            Array.Resize(ref m_In, Math.Max(m_In.Length * 2, m_Count + available));
                        m_Count += Socket.Receive(m_In, m_Count, m_In.Length - m_Count, SocketFlags.None);
                    }
                    open = !(Socket.Poll(0, SelectMode.SelectRead) && Socket.Available == 0);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    open = false;
                }
                int pos = 0;
                while (m_Count - pos >= 4 && m_Count - pos - 4 >= BitConverter.ToInt32(m_In, pos))
                {
                    int length = BitConverter.ToInt32(m_In, pos);
                    frames.Add(m_In.AsSpan(pos + 4, length).ToArray());
                    pos += 4 + length;
                }
                Buffer.BlockCopy(m_In, pos, m_In, 0, m_Count - pos);
                m_Count -= pos;
                return open;
            }

            internal void Close(bool flush)
            {
                try
                {
                    if (flush && m_Out.Length > 0)
                    {
                        Socket.Blocking = true;
                        Socket.SendTimeout = 1000;
                        Socket.Send(m_Out.GetBuffer(), 0, (int)m_Out.Length, SocketFlags.None);
                    }
                    Socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
                Socket.Close();
            }
        }

        readonly Dictionary<ulong, Peer> m_Peers = new Dictionary<ulong, Peer>();
        Socket m_Listener;
        Socket m_Connecting;
        Task m_ConnectTask;
        ulong m_NextClientId;

        internal bool StartServer()
        {
            try
            {
                var address = IPAddress.Parse(string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress);
                m_Listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                m_Listener.Bind(new IPEndPoint(address, ConnectionData.Port));
                m_Listener.Listen(16);
                m_Listener.Blocking = false;
                m_NextClientId = 0;
                return true;
            }
            catch (Exception e) when (e is SocketException || e is FormatException)
            {
                Debug.LogError($"[Netcode] Server failed to bind to {ConnectionData.Address}:{ConnectionData.Port}: {e.Message}");
                m_Listener?.Close();
                m_Listener = null;
                return false;
            }
        }

        internal bool StartClient()
        {
            if (!IPAddress.TryParse(ConnectionData.Address, out var address))
            {
                Debug.LogError($"[Netcode] Invalid network endpoint: {ConnectionData.Address}:{ConnectionData.Port}.");
                return false;
            }
            m_Connecting = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            m_ConnectTask = m_Connecting.ConnectAsync(new IPEndPoint(address, ConnectionData.Port));
            return true;
        }

        /// <summary>Takes what happened since the last call: connections, messages and disconnections (client side: peer 0 is the server).</summary>
        internal void Poll(List<(EventKind kind, ulong id, byte[] data)> events)
        {
            if (m_ConnectTask != null && m_ConnectTask.IsCompleted)
            {
                if (m_ConnectTask.IsFaulted || !m_Connecting.Connected)
                {
                    m_Connecting.Close();
                    events.Add((EventKind.Disconnect, 0, null));
                }
                else
                {
                    m_Peers[0] = new Peer(m_Connecting);
                    events.Add((EventKind.Connect, 0, null));
                }
                m_ConnectTask = null;
                m_Connecting = null;
            }
            try
            {
                while (m_Listener != null && m_Listener.Poll(0, SelectMode.SelectRead))
                {
                    ulong id = ++m_NextClientId;
                    m_Peers[id] = new Peer(m_Listener.Accept());
                    events.Add((EventKind.Connect, id, null));
                }
            }
            catch (SocketException e)
            {
                Debug.LogError($"[Netcode] Transport failure: {e.Message}");
                events.Add((EventKind.Failure, 0, null));
            }
            var frames = new List<byte[]>();
            foreach (var pair in m_Peers.ToArray())
            {
                frames.Clear();
                bool open = pair.Value.Receive(frames);
                if (pair.Value.Closing)
                    continue;
                foreach (var frame in frames)
                    events.Add((EventKind.Data, pair.Key, frame));
                if (!open)
                {
                    pair.Value.Close(false);
                    m_Peers.Remove(pair.Key);
                    events.Add((EventKind.Disconnect, pair.Key, null));
                }
            }
        }

        internal void Send(ulong id, byte[] message)
        {
            if (m_Peers.TryGetValue(id, out var peer) && !peer.Closing)
                peer.Queue(message);
        }

        internal void Flush()
        {
            foreach (var pair in m_Peers.ToArray())
                if (pair.Value.Flush() && pair.Value.Closing)
                {
                    pair.Value.Close(false);
                    m_Peers.Remove(pair.Key);
                }
        }

        /// <summary>Closes a connection once what was queued for it has been sent.</summary>
        internal void DisconnectPeer(ulong id)
        {
            if (m_Peers.TryGetValue(id, out var peer))
                peer.Closing = true;
        }

        internal void Shutdown(bool flush)
        {
            foreach (var peer in m_Peers.Values)
                peer.Close(flush);
            m_Peers.Clear();
            m_Listener?.Close();
            m_Listener = null;
            m_Connecting?.Close();
            m_Connecting = null;
            m_ConnectTask = null;
        }
    }
}
