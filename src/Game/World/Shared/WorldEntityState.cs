/*
 * Network snapshot of one world entity: a flags byte decides which optional fields are sent, and
 * trajectories shrink further when stationary. Writer and reader both run NetworkSerialize, so
 * each branch depends on flags and trType already having been synchronised.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Shared {
public struct WorldEntityState : INetworkSerializable, IEquatable<WorldEntityState>
{
    public ushort entityNumber;
    public WorldEntityStateFlags flags;
    public Trajectory pos;
    public Trajectory apos;
    public Vector3 origin2;
    public ushort modelindex;

    public bool Has(WorldEntityStateFlags flag)
    {
        return (flags & flag) != 0;
    }

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref entityNumber);
        // The flags must be serialized before the optional fields, because a reader learns from
        // them which fields follow.
        serializer.SerializeValue(ref flags);

        // A field whose flag is clear is neither written nor read, so on the reading side it keeps
        // whatever value the struct already held.
        if (Has(WorldEntityStateFlags.HasPos))
        {
            SerializeTrajectory(serializer, ref pos);
        }

        if (Has(WorldEntityStateFlags.HasApos))
        {
            SerializeTrajectory(serializer, ref apos);
        }

        if (Has(WorldEntityStateFlags.HasOrigin2))
        {
            serializer.SerializeValue(ref origin2);
        }

        if (Has(WorldEntityStateFlags.HasModelIndex))
        {
            serializer.SerializeValue(ref modelindex);
        }
    }

    /// <summary>
    /// All fields are compared, including ones whose flag is clear and which were therefore never
    /// transmitted.
    /// </summary>
    public bool Equals(WorldEntityState other)
    {
        return entityNumber == other.entityNumber &&
               flags == other.flags &&
               pos.Equals(other.pos) &&
               apos.Equals(other.apos) &&
               origin2.Equals(other.origin2) &&
               modelindex == other.modelindex;
    }

    public override bool Equals(object obj)
    {
        return obj is WorldEntityState other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(entityNumber, (byte)flags, pos, apos, origin2, modelindex);
    }

    private static void SerializeTrajectory<T>(BufferSerializer<T> serializer, ref Trajectory trajectory)
        where T : IReaderWriter
    {
        // SerializeValue needs a ref to a concrete value, so the enum goes through a byte local
        // and is assigned back, which matters when reading.
        var trTypeValue = (byte)trajectory.trType;
        serializer.SerializeValue(ref trTypeValue);
        trajectory.trType = (TrajectoryType)trTypeValue;
        serializer.SerializeValue(ref trajectory.trBase);

        // A stationary trajectory sends only its type and base. The reader zeroes time, duration
        // and delta instead of leaving stale values, and the writer leaves its own fields
        // untouched.
        if (trajectory.trType == TrajectoryType.TR_STATIONARY)
        {
            if (serializer.IsReader)
            {
                trajectory.trTime = 0;
                trajectory.trDuration = 0;
                trajectory.trDelta = Vector3.zero;
            }
            return;
        }

        serializer.SerializeValue(ref trajectory.trTime);
        serializer.SerializeValue(ref trajectory.trDuration);
        serializer.SerializeValue(ref trajectory.trDelta);
    }
}
}
