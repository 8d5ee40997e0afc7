/*
 * Packs an authoritative PlayerState into a compact value that replicates another player's visible
 * state over Netcode. From copies a subset of PlayerState fields, narrowing most of them and
 * folding seven booleans into one flag byte, the powerups into a bit mask and two mind-trick
 * indices into one uint. NetworkSerialize writes or reads those fields in one fixed order, sending
 * genericEnemyIndex only when eFlags has bit 0x100000 set. Equals compares every field, so two
 * snapshots can be checked for any change.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Networked
{
    public struct RemotePlayerState : INetworkSerializable, IEquatable<RemotePlayerState>
    {
        /// <summary>
        /// Each constant is one bit of m_Flags, read back by the Is/Has properties below; From
        /// never sets bit 7.
        /// </summary>
        const byte k_SaberHolsteredFlag = 1 << 0;
        const byte k_SaberInFlightFlag  = 1 << 1;
        const byte k_DuckedFlag         = 1 << 2;
        const byte k_DuelFlag           = 1 << 3;
        const byte k_AirborneFlag       = 1 << 4;
        const byte k_JediMasterFlag     = 1 << 5;
        const byte k_LoopSoundFlag      = 1 << 6;

        /// <summary>
        /// Two 16-bit slots share mindTrickTargets: the first index fills bits 0 to 15 and the
        /// second fills bits 16 to 31.
        /// </summary>
        const int k_TrickBitsPerIndex   = 16;
        const int k_TrickIndexMask      = 0xFFFF;

        /// <summary>
        /// genericEnemyIndex takes this value whenever eFlags lacks bit 0x100000, both in From and
        /// after a read.
        /// </summary>
        const int k_NoDrone = -1;

        public Vector3 origin;
        public Vector3 velocity;
        public float pitch;
        public float yaw;
        public ushort legsAnim;
        public ushort torsoAnim;
        public int eFlags;
        public int forcePowersActive;
        public byte weapon;
        public byte pmType;
        public byte saberMove;
        public byte saberAnimLevel;
        public byte forceHandExtend;
        public byte movementDir;
        public short saberLockFrame;
        public ushort powerups;
        public byte activeForcePass;
        public uint mindTrickTargets;
        public int electrifyTime;
        public int genericEnemyIndex;
        byte m_Flags;

        public readonly bool IsSaberHolstered => (m_Flags & k_SaberHolsteredFlag) != 0;
        public readonly bool IsSaberInFlight  => (m_Flags & k_SaberInFlightFlag)  != 0;
        public readonly bool IsDucked         => (m_Flags & k_DuckedFlag)         != 0;
        public readonly bool IsDueling        => (m_Flags & k_DuelFlag)           != 0;
        public readonly bool IsAirborne       => (m_Flags & k_AirborneFlag)       != 0;
        public readonly bool IsJediMaster      => (m_Flags & k_JediMasterFlag)    != 0;
        public readonly bool HasLoopSound     => (m_Flags & k_LoopSoundFlag)      != 0;

        /// <summary>
        /// Tests bit number (int)powerup of the mask built in From; for an enum value of 3 it
        /// checks 1u &lt;&lt; 3 = 8.
        /// </summary>
        public readonly bool HasPowerup(Powerup powerup) => (powerups & (1u << (int)powerup)) != 0;
        public readonly bool IsDead => pmType == 4;

        public static RemotePlayerState From(PlayerState ps)
        {
            byte flags = 0;
            if (ps.saberHolstered) flags |= k_SaberHolsteredFlag;
            if (ps.saberInFlight) flags |= k_SaberInFlightFlag;
            // Only bit 0 of pm_flags is kept, as the ducked flag; the other pm_flags bits are
            // dropped.
            if ((ps.pm_flags & 1) != 0) flags |= k_DuckedFlag;
            if (ps.duelInProgress) flags |= k_DuelFlag;
            // The airborne flag is set only when groundEntityNum is exactly 1023.
            if (ps.groundEntityNum == 1023) flags |= k_AirborneFlag;
            if (ps.isJediMaster) flags |= k_JediMasterFlag;
            if (ps.loopSound != 0) flags |= k_LoopSoundFlag;

            // Bit i is set when powerups[i] is nonzero, so nonzero entries at 0 and 2 give 0b101 =
            // 5; the ushort cast keeps bits 0 to 15.
            ushort powerupBits = 0;
            for (int i = 0; i < ps.powerups.Length; i++)
            {
                if (ps.powerups[i] != 0)
                    powerupBits |= (ushort)(1 << i);
            }

            // Each index is masked to 16 bits before packing, so indices 5 and 3 give 5 | (3 <<
            // 16) = 0x00030005, and -1 becomes 0xFFFF.
            uint trickBits = (uint)((ps.fd.forceMindtrickTargetIndex & k_TrickIndexMask) |
                                    ((ps.fd.forceMindtrickTargetIndex2 & k_TrickIndexMask) << k_TrickBitsPerIndex));

            // These casts are unchecked narrowing conversions that keep only the low bits, so a
            // value of 300 stored as a byte becomes 44.
            return new RemotePlayerState
            {
                origin = ps.origin,
                velocity = ps.velocity,
                pitch = ps.viewangles.x,
                yaw = ps.viewangles.y,
                legsAnim = (ushort)ps.legsAnim,
                torsoAnim = (ushort)ps.torsoAnim,
                eFlags = ps.eFlags,
                forcePowersActive = ps.fd.forcePowersActive,
                weapon = (byte)ps.weapon,
                pmType = (byte)ps.pm_type,
                saberMove = (byte)ps.saberMove,
                saberAnimLevel = (byte)ps.fd.saberAnimLevel,
                forceHandExtend = (byte)ps.forceHandExtend,
                movementDir = (byte)ps.movementDir,
                saberLockFrame = (short)ps.saberLockFrame,
                powerups = powerupBits,
                activeForcePass = (byte)ps.activeForcePass,
                mindTrickTargets = trickBits,
                electrifyTime = ps.electrifyTime,
                genericEnemyIndex = (ps.eFlags & 0x100000) != 0
                    ? ps.genericEnemyIndex
                    : k_NoDrone,
                m_Flags = flags,
            };
        }

        /// <summary>
        /// The reader and the writer both run this same sequence, so the order of the calls is the
        /// wire format; a peer using a different order misreads every later field.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref origin);
            serializer.SerializeValue(ref velocity);
            serializer.SerializeValue(ref pitch);
            serializer.SerializeValue(ref yaw);
            serializer.SerializeValue(ref legsAnim);
            serializer.SerializeValue(ref torsoAnim);
            serializer.SerializeValue(ref eFlags);
            serializer.SerializeValue(ref forcePowersActive);
            serializer.SerializeValue(ref weapon);
            serializer.SerializeValue(ref pmType);
            serializer.SerializeValue(ref saberMove);
            serializer.SerializeValue(ref saberAnimLevel);
            serializer.SerializeValue(ref forceHandExtend);
            serializer.SerializeValue(ref movementDir);
            serializer.SerializeValue(ref saberLockFrame);
            serializer.SerializeValue(ref powerups);
            serializer.SerializeValue(ref activeForcePass);
            serializer.SerializeValue(ref mindTrickTargets);
            serializer.SerializeValue(ref electrifyTime);
            serializer.SerializeValue(ref m_Flags);

            // eFlags is serialized earlier, so the reader sees the same bit the writer saw and
            // knows whether the index follows. When the index is absent, the reader resets the
            // field to k_NoDrone instead of keeping a stale value.
            if ((eFlags & 0x100000) != 0)
                serializer.SerializeValue(ref genericEnemyIndex);
            else if (serializer.IsReader)
                genericEnemyIndex = k_NoDrone;
        }

        /// <summary>
        /// Compares all twenty-one fields, including the private flag byte, so a change in any
        /// replicated value makes two snapshots unequal.
        /// </summary>
        public readonly bool Equals(RemotePlayerState other)
        {
            return origin == other.origin
                && velocity == other.velocity
                && pitch == other.pitch
                && yaw == other.yaw
                && legsAnim == other.legsAnim
                && torsoAnim == other.torsoAnim
                && eFlags == other.eFlags
                && forcePowersActive == other.forcePowersActive
                && weapon == other.weapon
                && pmType == other.pmType
                && saberMove == other.saberMove
                && saberAnimLevel == other.saberAnimLevel
                && forceHandExtend == other.forceHandExtend
                && movementDir == other.movementDir
                && saberLockFrame == other.saberLockFrame
                && m_Flags == other.m_Flags
                && powerups == other.powerups
                && activeForcePass == other.activeForcePass
                && mindTrickTargets == other.mindTrickTargets
                && electrifyTime == other.electrifyTime
                && genericEnemyIndex == other.genericEnemyIndex;
        }

        public override readonly bool Equals(object obj) => obj is RemotePlayerState other && Equals(other);
        /// <summary>
        /// Hashes only seven of the fields that Equals compares; snapshots that differ only in the
        /// other fields get the same hash and are told apart by Equals.
        /// </summary>
        public override readonly int GetHashCode()
        {
            return HashCode.Combine(origin, yaw, legsAnim, torsoAnim, eFlags, saberMove, m_Flags);
        }
    }
}
