/*
 * Serializes one weapon event over the network with a single method for both writing and reading,
 * so the field order here is the wire format.
 */
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// Netzwerk-Spiegel eines Waffen-Events. origin2 wird nur bei
    /// gesetztem HasOrigin2-Flag uebertragen.
    /// </summary>
    public struct WeaponEvent : INetworkSerializable
    {
        public ushort entityEvent;
        public Vector3 origin;
        public Vector3 direction;
        public Vector3 origin2;
        public byte weapon;
        public WeaponEventFlags flags;
        public ushort otherEntityNum;
        public int parameter;

        public readonly bool Has(WeaponEventFlags flag) => (flags & flag) != 0;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref entityEvent);
            serializer.SerializeValue(ref origin);
            serializer.SerializeValue(ref direction);
            serializer.SerializeValue(ref weapon);
            // flags is sent before the optional origin2, so the reader can tell from it whether
            // origin2 follows.
            serializer.SerializeValue(ref flags);
            serializer.SerializeValue(ref otherEntityNum);
            serializer.SerializeValue(ref parameter);

            if (Has(WeaponEventFlags.HasOrigin2))
            {
                serializer.SerializeValue(ref origin2);
            }
            else if (serializer.IsReader)
            {
                // When reading without the flag, origin2 is set to zero, so a received event never
                // keeps an old origin2.
                origin2 = Vector3.zero;
            }
        }
    }
}
