/*
 * Converts a map rotation list to and from one space-separated string capped at a UTF-8 byte
 * budget, and defines three network-serializable value structs for match phases and voting, corpse
 * records and server options. Each struct writes its fields in a fixed order through Netcode's
 * BufferSerializer, so sender and receiver agree on the layout only while both run the same field
 * sequence. The level and server-info structs compare every field, which gives them value equality
 * and matching hash codes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Networked
{
    internal static class MapRotationList
    {
        private const char k_Separator = ' ';

        /// <summary>
        /// Builds the string greedily. Empty tokens and tokens containing the separator are
        /// skipped. The first token that would push the byte count past maxBytes ends the loop, so
        /// later, shorter tokens are dropped too. Each token after the first costs one extra byte
        /// for its space. Example with maxBytes 4 and ["a", "bb", "c"]: "a" costs 1, "bb" costs 3
        /// for a total of 4, and "c" would make 6, so the result is "a bb". A null list yields an
        /// empty string.
        /// </summary>
        internal static string Join(IReadOnlyList<string> rotation, int maxBytes)
        {
            if (rotation == null)
                return string.Empty;

            var builder = new StringBuilder();
            int size = 0;
            for (int i = 0; i < rotation.Count; i++)
            {
                string token = rotation[i];
                if (string.IsNullOrEmpty(token) || token.IndexOf(k_Separator) >= 0)
                    continue;
                int tokenSize = Encoding.UTF8.GetByteCount(token) + (builder.Length > 0 ? 1 : 0);
                if (size + tokenSize > maxBytes)
                    break;
                if (builder.Length > 0)
                    builder.Append(k_Separator);
                builder.Append(token);
                size += tokenSize;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Clears result before filling it, so a null or empty input leaves it empty. Runs of
        /// spaces and leading or trailing spaces produce no empty entries: " a  b" yields ["a",
        /// "b"].
        /// </summary>
        internal static void Split(string joined, List<string> result)
        {
            result.Clear();
            if (string.IsNullOrEmpty(joined))
                return;
            int start = 0;
            while (start < joined.Length)
            {
                int end = joined.IndexOf(k_Separator, start);
                if (end < 0)
                    end = joined.Length;
                if (end > start)
                    result.Add(joined.Substring(start, end - start));
                // Steps one past the separator; when end is the string length, this leaves the
                // loop.
                start = end + 1;
            }
        }
    }

    /// <summary>Server-authored payload for level timing and voting.</summary>
    public struct MatchLevelSnapshot : INetworkSerializable, IEquatable<MatchLevelSnapshot>
    {
        /// <summary>
        /// Value named for an unset client in the signed duelist and winner fields.
        /// </summary>
        public const sbyte k_NoClient = -1;

        public int startTime;
        public int warmupTime;
        public int intermissionTime;
        public int voteTime;
        public byte voteYes;
        public byte voteNo;
        public sbyte duelist1;
        public sbyte duelist2;
        public sbyte duelWinner;

        /// <summary>
        /// Each phase counts as active whenever its time field is non-zero, so a default snapshot
        /// is in no phase.
        /// </summary>
        public readonly bool IsIntermission => intermissionTime != 0;
        public readonly bool IsWarmup => warmupTime != 0;
        public readonly bool IsVoting => voteTime != 0;

        /// <summary>
        /// Field order here is the wire order. A field added to the struct has to be added here at
        /// the same position for both peers, and also to Equals and GetHashCode.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref startTime);
            serializer.SerializeValue(ref warmupTime);
            serializer.SerializeValue(ref intermissionTime);
            serializer.SerializeValue(ref voteTime);
            serializer.SerializeValue(ref voteYes);
            serializer.SerializeValue(ref voteNo);
            serializer.SerializeValue(ref duelist1);
            serializer.SerializeValue(ref duelist2);
            serializer.SerializeValue(ref duelWinner);
        }

        public readonly bool Equals(MatchLevelSnapshot other)
        {
            return startTime == other.startTime &&
                   warmupTime == other.warmupTime &&
                   intermissionTime == other.intermissionTime &&
                   voteTime == other.voteTime &&
                   voteYes == other.voteYes &&
                   voteNo == other.voteNo &&
                   duelist1 == other.duelist1 &&
                   duelist2 == other.duelist2 &&
                   duelWinner == other.duelWinner;
        }

        public override readonly bool Equals(object obj)
        {
            return obj is MatchLevelSnapshot other && Equals(other);
        }

        public override readonly int GetHashCode()
        {
            // HashCode.Combine takes at most eight values, so the last two of the nine fields are
            // combined first and passed in as one.
            return HashCode.Combine(
                startTime,
                warmupTime,
                intermissionTime,
                voteTime,
                voteYes,
                voteNo,
                duelist1,
                HashCode.Combine(duelist2, duelWinner));
        }
    }

    /// <summary>Eine Leiche im Body-Queue-Ring.</summary>
    public struct BodyQueueSnapshot : INetworkSerializable
    {
        public bool isActive;
        public int ownerNum;
        public Vector3 origin;
        public float yaw;
        public int legsAnim;
        public int weapon;
        public int timestamp;
        public FixedString64Bytes model;

        /// <summary>
        /// Serializes all eight fields in declaration order. model is a fixed-capacity
        /// Unity.Collections string, so its size on the wire is bounded.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref isActive);
            serializer.SerializeValue(ref ownerNum);
            serializer.SerializeValue(ref origin);
            serializer.SerializeValue(ref yaw);
            serializer.SerializeValue(ref legsAnim);
            serializer.SerializeValue(ref weapon);
            serializer.SerializeValue(ref timestamp);
            serializer.SerializeValue(ref model);
        }
    }

    public struct MatchServerInfo : INetworkSerializable, IEquatable<MatchServerInfo>
    {
        public byte maxForceRank;
        public bool isSaberOnly;
        public bool isForceBasedTeams;
        public int forcePowerDisable;

        /// <summary>
        /// A zero maxForceRank marks the info as not yet published, so a default instance reads as
        /// unpublished.
        /// </summary>
        public readonly bool IsPublished => maxForceRank != 0;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref maxForceRank);
            serializer.SerializeValue(ref isSaberOnly);
            serializer.SerializeValue(ref isForceBasedTeams);
            serializer.SerializeValue(ref forcePowerDisable);
        }

        public readonly bool Equals(MatchServerInfo other)
        {
            return maxForceRank == other.maxForceRank &&
                   isSaberOnly == other.isSaberOnly &&
                   isForceBasedTeams == other.isForceBasedTeams &&
                   forcePowerDisable == other.forcePowerDisable;
        }

        public override readonly bool Equals(object obj)
        {
            return obj is MatchServerInfo other && Equals(other);
        }

        public override readonly int GetHashCode()
        {
            return HashCode.Combine(maxForceRank, isSaberOnly, isForceBasedTeams, forcePowerDisable);
        }
    }
}
