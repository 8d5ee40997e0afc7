using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Unity.Netcode;

namespace Synotia.JediArena.Runtime.Game.Characters.Networked
{
    public struct PlayerStateSnapshot : INetworkSerializable
    {
        /// <summary>
        /// Server: authoritative player state to serialize.
        /// Client: written by <see cref="NetworkSerialize{T}"/> with decoded state before the
        /// snapshot's receive handler delivers this struct.
        /// </summary>
        public PlayerState state;

        /// <summary>
        /// Writes encode the current state in place. Reads replace state before decoding, so fields
        /// Read leaves untouched come from s_Received.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            if (serializer.IsWriter)
                state.Write(serializer.GetFastBufferWriter());
            else
            {
                state = s_Received;
                state.Read(serializer.GetFastBufferReader());
            }
        }

        /// <summary>
        /// Created once for the type and used by every reading call.
        /// </summary>
        static readonly PlayerState s_Received = new();
    }
}
