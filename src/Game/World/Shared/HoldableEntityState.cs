using System;
using Unity.Netcode;

namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    /// <summary>
    /// Netzwerk-Zustand eines gehaltenen Gegenstands (Schild oder mobile Mine).
    /// <para>
    /// Welche Felder übertragen werden, entscheidet der Gegenstands-Typ: der Schild
    /// sendet <c>time2</c>, <c>otherEntityNum2</c> und <c>trickedentindex</c>,
    /// die Mine <c>bolt2</c> und <c>fireflag</c>.
    /// </para>
    /// </summary>
    public struct HoldableEntityState : INetworkSerializable, System.IEquatable<HoldableEntityState>
    {
        public ushort entityNumber;
        public HoldableEntityKind kind;
        /// <summary>Nur beim Schild übertragen.</summary>
        public int time2;
        public byte otherEntityNum2;
        public byte trickedentindex;
        /// <summary>Nur bei der mobilen Mine übertragen.</summary>
        public ushort bolt2;
        /// <summary>Nur bei der mobilen Mine übertragen.</summary>
        public byte fireflag;
        public byte owner;
        public byte teamowner;

        /// <summary>
        /// The field order is the wire format. Kind must come before the branch, because the reader
        /// needs it to pick which fields follow.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref entityNumber);
            serializer.SerializeValue(ref kind);
            serializer.SerializeValue(ref owner);
            serializer.SerializeValue(ref teamowner);
            // Every kind other than Shield takes the mine branch.
            if (kind == HoldableEntityKind.Shield)
            {
                serializer.SerializeValue(ref time2);
                serializer.SerializeValue(ref otherEntityNum2);
                serializer.SerializeValue(ref trickedentindex);
            }
            else
            {
                serializer.SerializeValue(ref bolt2);
                serializer.SerializeValue(ref fireflag);
            }
        }

        /// <summary>Netzwerk-wichtig: ohne diese Gleichheit sendet der Server jede Variable neu.</summary>
        public readonly bool Equals(HoldableEntityState other)
        {
            return entityNumber == other.entityNumber
                && kind == other.kind
                && time2 == other.time2
                && otherEntityNum2 == other.otherEntityNum2
                && trickedentindex == other.trickedentindex
                && bolt2 == other.bolt2
                && fireflag == other.fireflag
                && owner == other.owner
                && teamowner == other.teamowner;
        }

        public override readonly bool Equals(object obj) { return obj is HoldableEntityState other && Equals(other); }

        public override readonly int GetHashCode()
        {
            // HashCode.Combine accepts at most eight values, so owner and teamowner are combined
            // first and nested.
            return HashCode.Combine(entityNumber, (byte)kind, time2, otherEntityNum2, trickedentindex, bolt2, fireflag, HashCode.Combine(owner, teamowner));
        }
    }
}
