// Stand-in for the networking library: INetworkSerializable, BufferSerializer, FastBufferWriter/Reader and the byte packers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>
    /// Netcode's IReaderWriter has many more members, such as typed SerializeValue overloads,
    /// PreCheck and SerializeValuePreChecked. This stub keeps only a generic SerializeValue and the
    /// string overload. The generic one takes any T with no compile-time constraint, chooses the
    /// byte form at run time and throws NotSupportedException for a type NetCodec cannot carry.
    /// </summary>
    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
        void SerializeValue<T>(ref T value);
        void SerializeValue(ref string value, bool oneByteChars = false);
    }

    /// <summary>Reads or writes values in the same order: what <see cref="INetworkSerializable"/> implementations call.</summary>
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter m_Impl;

        internal BufferSerializer(TReaderWriter impl) { m_Impl = impl; }

        public bool IsReader => m_Impl.IsReader;
        public bool IsWriter => m_Impl.IsWriter;
        public FastBufferReader GetFastBufferReader() => m_Impl.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => m_Impl.GetFastBufferWriter();
        public void SerializeValue<T>(ref T value) => m_Impl.SerializeValue(ref value);
        public void SerializeValue(ref string value, bool oneByteChars = false) => m_Impl.SerializeValue(ref value, oneByteChars);
    }

    /// <summary>The one reader/writer behind every BufferSerializer: it wraps a writer or a reader.</summary>
    internal sealed class BufferReaderWriter : IReaderWriter
    {
        readonly BinaryWriter m_Writer;
        readonly BinaryReader m_Reader;

        internal BufferReaderWriter(BinaryWriter writer) { m_Writer = writer; }
        internal BufferReaderWriter(BinaryReader reader) { m_Reader = reader; }

        public bool IsReader => m_Reader != null;
        public bool IsWriter => m_Writer != null;
        /// <summary>
        /// Netcode throws InvalidOperationException when a FastBufferReader is asked of a writing
        /// serializer, and likewise for a FastBufferWriter from a reading one. This stub throws
        /// nothing: it hands back a reader or writer wrapped around null.
        /// </summary>
        public FastBufferReader GetFastBufferReader() => new FastBufferReader(m_Reader);
        public FastBufferWriter GetFastBufferWriter() => new FastBufferWriter(m_Writer);

        public void SerializeValue<T>(ref T value)
        {
            if (IsWriter)
                NetCodec.Write(m_Writer, typeof(T), value, false);
            else
                value = (T)NetCodec.Read(m_Reader, typeof(T), false);
        }

        /// <summary>
        /// oneByteChars is ignored here, so every string goes through the generic path as UTF-8
        /// with a length prefix. In Netcode the flag writes each character as a single byte.
        /// </summary>
        public void SerializeValue(ref string value, bool oneByteChars = false) => SerializeValue<string>(ref value);
    }

    /// <summary>A position in an outgoing message; copies share it.</summary>
    public struct FastBufferWriter
    {
        internal readonly BinaryWriter Writer;
        internal FastBufferWriter(BinaryWriter writer) { Writer = writer; }
    }

    /// <summary>A position in an incoming message; copies share it.</summary>
    public struct FastBufferReader
    {
        internal readonly BinaryReader Reader;
        internal FastBufferReader(BinaryReader reader) { Reader = reader; }
    }

    /// <summary>Writes a value by its static type, integers as variable-length (zig-zag for signed ones).</summary>
    public static class BytePacker
    {
        public static void WriteValuePacked<T>(FastBufferWriter writer, T value) => NetCodec.Write(writer.Writer, typeof(T), value, true);
    }

    public static class ByteUnpacker
    {
        public static void ReadValuePacked<T>(FastBufferReader reader, out T value) => value = (T)NetCodec.Read(reader.Reader, typeof(T), true);
    }

    /// <summary>
    /// The byte form of every value the network carries: primitives and enums (little-endian, or packed), strings and
    /// fixed strings as UTF-8 with a length, arrays with a count, INetworkSerializable through NetworkSerialize, and the
    /// engine's maths structs (Vector2/3/4, Quaternion, Color, ...) field by field.
    /// </summary>
    internal static class NetCodec
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        static int IntSize(TypeCode c) => c switch
        {
            TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Char => 2,
            TypeCode.Int32 or TypeCode.UInt32 => 4,
            TypeCode.Int64 or TypeCode.UInt64 => 8,
            _ => 0,
        };

        static bool IsSigned(TypeCode c) => c == TypeCode.Int16 || c == TypeCode.Int32 || c == TypeCode.Int64;

        static bool IsFixedString(Type t) => t.Namespace == "Unity.Collections" && t.Name.StartsWith("FixedString");

        static FieldInfo[] Fields(Type t)
        {
            if (!s_Fields.TryGetValue(t, out var fields))
                s_Fields[t] = fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.MetadataToken).ToArray();
            return fields;
        }

        internal static void Write(BinaryWriter w, Type t, object value, bool packed)
        {
            if (t.IsByRef)
                t = t.GetElementType();
            var code = Type.GetTypeCode(t.IsEnum ? Enum.GetUnderlyingType(t) : t);
            int size = IntSize(code);
            if (size > 0)
            {
                ulong bits = IsSigned(code) ? (ulong)Convert.ToInt64(value) : Convert.ToUInt64(value);
                if (packed)
                    w.Write7BitEncodedInt64(IsSigned(code) ? ((long)bits << 1) ^ ((long)bits >> 63) : (long)bits);
                else
                    for (int i = 0; i < size; i++)
                        w.Write((byte)(bits >> (8 * i)));
                return;
            }
            switch (code)
            {
                case TypeCode.Boolean: w.Write((bool)value); return;
                case TypeCode.Byte: w.Write(Convert.ToByte(value)); return;
                case TypeCode.SByte: w.Write(Convert.ToSByte(value)); return;
                case TypeCode.Single: w.Write((float)value); return;
                case TypeCode.Double: w.Write((double)value); return;
                case TypeCode.String: w.Write((string)value ?? string.Empty); return;
            }
            if (t.IsArray)
            {
                var array = (Array)value;
                w.Write(array?.Length ?? -1);
                for (int i = 0; array != null && i < array.Length; i++)
                    Write(w, t.GetElementType(), array.GetValue(i), packed);
            }
            else if (typeof(INetworkSerializable).IsAssignableFrom(t))
                ((INetworkSerializable)(value ?? Activator.CreateInstance(t))).NetworkSerialize(new BufferSerializer<BufferReaderWriter>(new BufferReaderWriter(w)));
            else if (IsFixedString(t))
                w.Write(value.ToString());
            else if (t.IsValueType && t.Assembly == typeof(NetCodec).Assembly)
                foreach (var f in Fields(t))
                    Write(w, f.FieldType, f.GetValue(value), packed);
            else
                throw new NotSupportedException($"The network cannot carry a value of type {t}.");
        }

        internal static object Read(BinaryReader r, Type t, bool packed)
        {
            if (t.IsByRef)
                t = t.GetElementType();
            var under = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            var code = Type.GetTypeCode(under);
            int size = IntSize(code);
            if (size > 0)
            {
                ulong bits = 0;
                if (packed)
                {
                    bits = (ulong)r.Read7BitEncodedInt64();
                    if (IsSigned(code))
                        bits = (bits >> 1) ^ (ulong)-(long)(bits & 1);
                }
                else
                {
                    for (int i = 0; i < size; i++)
                        bits |= (ulong)r.ReadByte() << (8 * i);
                    if (IsSigned(code) && size < 8)
                        bits = (ulong)(((long)bits << (64 - 8 * size)) >> (64 - 8 * size));
                }
                object number = IsSigned(code) ? Convert.ChangeType((long)bits, under) : Convert.ChangeType(bits, under);
                return t.IsEnum ? Enum.ToObject(t, number) : number;
            }
            switch (code)
            {
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Byte: return t.IsEnum ? Enum.ToObject(t, r.ReadByte()) : r.ReadByte();
                case TypeCode.SByte: return t.IsEnum ? Enum.ToObject(t, r.ReadSByte()) : r.ReadSByte();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
                case TypeCode.String: return r.ReadString();
            }
            if (t.IsArray)
            {
                int length = r.ReadInt32();
                if (length < 0)
                    return null;
                var array = Array.CreateInstance(t.GetElementType(), length);
                for (int i = 0; i < length; i++)
                    array.SetValue(Read(r, t.GetElementType(), packed), i);
                return array;
            }
            if (typeof(INetworkSerializable).IsAssignableFrom(t))
            {
                var boxed = (INetworkSerializable)Activator.CreateInstance(t);
                boxed.NetworkSerialize(new BufferSerializer<BufferReaderWriter>(new BufferReaderWriter(r)));
                return boxed;
            }
            if (IsFixedString(t))
                return Activator.CreateInstance(t, r.ReadString());
            if (t.IsValueType && t.Assembly == typeof(NetCodec).Assembly)
            {
                object boxed = Activator.CreateInstance(t);
                foreach (var f in Fields(t))
                    f.SetValue(boxed, Read(r, f.FieldType, packed));
                return boxed;
            }
            throw new NotSupportedException($"The network cannot carry a value of type {t}.");
        }
    }
}
