/*
 * Carries a missile's networked state and serializes it compactly. The same NetworkSerialize
 * method both writes and reads, so its field order is the wire format, and optional parts are
 * skipped based on values sent earlier in the stream. Equality and hashing cover every field.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// Netzwerk-Spiegel des Gameplay-Stands eines Geschosses.
    /// </summary>
    public struct MissileState : INetworkSerializable, IEquatable<MissileState>
    {
        public ushort entityNumber;
        public byte weapon;
        public byte ownerNumber;
        public MissileStateFlags flags;
        public byte generic1;
        public Trajectory pos;
        public Vector3 direction;

        public readonly bool Has(MissileStateFlags flag) => (flags & flag) != 0;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref entityNumber);
            serializer.SerializeValue(ref weapon);
            serializer.SerializeValue(ref ownerNumber);
            serializer.SerializeValue(ref flags);
            serializer.SerializeValue(ref generic1);

            // trType wird als einzelnes Byte uebertragen.
            byte trType = (byte)pos.trType;
            // The byte is assigned back to pos.trType so that, on read, the check below tests the
            // received type rather than the old one.
            serializer.SerializeValue(ref trType);
            pos.trType = (TrajectoryType)trType;

            serializer.SerializeValue(ref pos.trBase);

            // trTime/trDelta werden bei TR_STATIONARY nicht uebertragen.
            if (pos.trType != TrajectoryType.TR_STATIONARY)
            {
                serializer.SerializeValue(ref pos.trTime);
                serializer.SerializeValue(ref pos.trDelta);
            }
            else if (serializer.IsReader)
            {
                // The reader zeroes the skipped fields so a reused struct keeps no stale values;
                // after a round trip, a stationary trajectory always has trTime 0 and a zero
                // trDelta.
                pos.trTime = 0;
                pos.trDelta = Vector3.zero;
            }

            // flags was serialized above, so the reader already knows whether a direction follows.
            if (Has(MissileStateFlags.HasDirection))
            {
                serializer.SerializeValue(ref direction);
            }
            else if (serializer.IsReader)
            {
                direction = Vector3.zero;
            }
        }

        public readonly bool Equals(MissileState other) =>
            entityNumber == other.entityNumber &&
            weapon == other.weapon &&
            ownerNumber == other.ownerNumber &&
            flags == other.flags &&
            generic1 == other.generic1 &&
            pos.Equals(other.pos) &&
            direction.Equals(other.direction);

        public override readonly bool Equals(object obj) => obj is MissileState other && Equals(other);

        /// <summary>
        /// Uses the same fields as Equals, so equal states hash alike.
        /// </summary>
        public override readonly int GetHashCode() =>
            HashCode.Combine(entityNumber, weapon, ownerNumber, (byte)flags, generic1, pos, direction);
    }
}
