// Stand-in for the Unity Collections package: FixedString32Bytes/64Bytes/128Bytes, bounded UTF-8 text.
using System;
using System.Text;

namespace Unity.Collections
{
    /// <summary>The UTF-8 bound shared by the fixed strings: a struct of N bytes holds N - 3 bytes of text.</summary>
    internal static class FixedText
    {
        internal static string Fit(string source, int capacity, string typeName)
        {
            source ??= string.Empty;
            if (Encoding.UTF8.GetByteCount(source) > capacity)
                throw new ArgumentException($"Value '{source}' is too long to fit in a {typeName} ({capacity} UTF-8 bytes).");
            return source;
        }

        /// <summary>The longest prefix that fits, never splitting a character.</summary>
        internal static string Truncate(string source, int capacity)
        {
            source ??= string.Empty;
            int bytes = 0, i = 0;
            while (i < source.Length)
            {
                int step = char.IsSurrogatePair(source, i) ? 2 : 1;
                int size = Encoding.UTF8.GetByteCount(source.Substring(i, step));
                if (bytes + size > capacity)
                    break;
                bytes += size;
                i += step;
            }
            return source.Substring(0, i);
        }
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;
        /// <summary>
        /// The text is kept as a managed string. Unity's struct stores its bytes inline, but this
        /// one holds a reference and is not an unmanaged type.
        /// </summary>
        string m_Text;

        public FixedString32Bytes(string source) { m_Text = FixedText.Fit(source, UTF8MaxLengthInBytes, nameof(FixedString32Bytes)); }
        public int Length => Encoding.UTF8.GetByteCount(ToString());
        public void CopyFromTruncated(string source) => m_Text = FixedText.Truncate(source, UTF8MaxLengthInBytes);
        public override string ToString() => m_Text ?? string.Empty;
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
        public static implicit operator FixedString32Bytes(string source) => new FixedString32Bytes(source);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        string m_Text;

        public FixedString64Bytes(string source) { m_Text = FixedText.Fit(source, UTF8MaxLengthInBytes, nameof(FixedString64Bytes)); }
        public int Length => Encoding.UTF8.GetByteCount(ToString());
        public void CopyFromTruncated(string source) => m_Text = FixedText.Truncate(source, UTF8MaxLengthInBytes);
        public override string ToString() => m_Text ?? string.Empty;
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
        public static implicit operator FixedString64Bytes(string source) => new FixedString64Bytes(source);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        public const int UTF8MaxLengthInBytes = 125;
        string m_Text;

        public FixedString128Bytes(string source) { m_Text = FixedText.Fit(source, UTF8MaxLengthInBytes, nameof(FixedString128Bytes)); }
        public int Length => Encoding.UTF8.GetByteCount(ToString());
        public void CopyFromTruncated(string source) => m_Text = FixedText.Truncate(source, UTF8MaxLengthInBytes);
        public override string ToString() => m_Text ?? string.Empty;
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
        public static implicit operator FixedString128Bytes(string source) => new FixedString128Bytes(source);
    }
}
