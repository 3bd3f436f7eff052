/*
 * Writes an NBT compound tree as big-endian binary and wraps reading and writing in gzip files.
 * NbtFile.Write opens a gzip stream over a new file and passes it to NbtBinaryWriter. WriteRoot
 * writes the root header, then walks the tree recursively through WriteCompoundPayload and
 * WriteTag. NbtFile.Read inflates the whole file into memory before NbtBinaryReader parses it.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Text;

namespace MCStudio.Services
{
    // ---------------- 写出 ----------------

    internal sealed class NbtBinaryWriter
    {
        private readonly Stream _stream;
        public NbtBinaryWriter(Stream stream) { _stream = stream; }

        void Write(ReadOnlySpan<byte> span) => _stream.Write(span);
        void WriteByte(byte v) => _stream.WriteByte(v);

        /// <summary>
        /// Each integer helper lays the value out big-endian in a stack buffer, so the short 0x0102
        /// goes out as 01 02.
        /// </summary>
        void WriteInt16(short v)
        {
            Span<byte> buf = stackalloc byte[2];
            BinaryPrimitives.WriteInt16BigEndian(buf, v);
            Write(buf);
        }
        void WriteInt32(int v)
        {
            Span<byte> buf = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(buf, v);
            Write(buf);
        }
        void WriteInt64(long v)
        {
            Span<byte> buf = stackalloc byte[8];
            BinaryPrimitives.WriteInt64BigEndian(buf, v);
            Write(buf);
        }
        void WriteString(string value)
        {
            // Java's modified UTF-8, as the game reads it: NUL takes two bytes, and each UTF-16
            // unit is encoded alone, so a character outside the basic plane is a surrogate pair
            // of three bytes each.
            var bytes = new List<byte>(value.Length);
            foreach (char c in value)
            {
                if (c != 0 && c < 0x80) bytes.Add((byte)c);
                else if (c < 0x800) bytes.AddRange([(byte)(0xC0 | c >> 6), (byte)(0x80 | c & 0x3F)]);
                else bytes.AddRange([(byte)(0xE0 | c >> 12), (byte)(0x80 | c >> 6 & 0x3F), (byte)(0x80 | c & 0x3F)]);
            }
            // The prefix counts encoded bytes, not characters: "é" (U+00E9) takes the second
            // branch and becomes C3 A9, so the prefix is 2.
            WriteInt16((short)bytes.Count);
            Write(bytes.ToArray());
        }

        public void WriteRoot(NbtCompound root)
        {
            // The root is written like a named compound entry: a type byte, then an empty name,
            // then its payload.
            WriteByte(NbtType.Compound);
            WriteString("");
            WriteCompoundPayload(root);
        }

        /// <summary>
        /// The type picks both the payload layout and the cast. It must match the tag's class or
        /// the cast throws InvalidCastException, and a type with no case writes nothing.
        /// </summary>
        void WriteTag(byte type, NbtTag tag)
        {
            switch (type)
            {
                case NbtType.Byte: WriteByte((byte)((NbtByte)tag).Value); break;
                case NbtType.Short: WriteInt16(((NbtShort)tag).Value); break;
                case NbtType.Int: WriteInt32(((NbtInt)tag).Value); break;
                case NbtType.Long: WriteInt64(((NbtLong)tag).Value); break;
                // Floats and doubles go out as their raw IEEE 754 bits through the integer
                // helpers, so they stay big-endian like the other numbers.
                case NbtType.Float: WriteInt32(BitConverter.SingleToInt32Bits(((NbtFloat)tag).Value)); break;
                case NbtType.Double: WriteInt64(BitConverter.DoubleToInt64Bits(((NbtDouble)tag).Value)); break;
                case NbtType.ByteArray:
                    var bytes = ((NbtByteArray)tag).Value;
                    WriteInt32(bytes.Length);
                    Write(bytes);
                    break;
                case NbtType.String: WriteString(((NbtString)tag).Value); break;
                case NbtType.List:
                    var list = (NbtList)tag;
                    // List items carry no type byte or name of their own; the single element type
                    // written here applies to every item.
                    WriteByte(list.ElementType);
                    WriteInt32(list.Items.Count);
                    foreach (var item in list.Items) WriteTag(list.ElementType, item);
                    break;
                case NbtType.Compound: WriteCompoundPayload((NbtCompound)tag); break;
                case NbtType.IntArray:
                    var arr = ((NbtIntArray)tag).Value;
                    WriteInt32(arr.Length);
                    foreach (var i in arr) WriteInt32(i);
                    break;
                case NbtType.LongArray:
                    var larr = ((NbtLongArray)tag).Value;
                    WriteInt32(larr.Length);
                    foreach (var i in larr) WriteInt64(i);
                    break;
            }
        }

        void WriteCompoundPayload(NbtCompound compound)
        {
            foreach (var kv in compound.Items)
            {
                WriteByte(kv.Value.Type);
                WriteString(kv.Key);
                WriteTag(kv.Value.Type, kv.Value);
            }
            // The End byte closes the compound; without it a reader would take the following bytes
            // as another entry.
            WriteByte(NbtType.End);
        }
    }

    public static class NbtFile
    {
        public static NbtCompound Read(string path)
        {
            using var file = File.OpenRead(path);
            using var gzip = new GZipStream(file, CompressionMode.Decompress);
            using var ms = new MemoryStream();
            gzip.CopyTo(ms);
            var reader = new NbtBinaryReader(ms.ToArray());
            return reader.ReadRoot();
        }

        public static void Write(string path, NbtCompound root)
        {
            using var file = File.Create(path);
            using var gzip = new GZipStream(file, CompressionLevel.Optimal);
            var writer = new NbtBinaryWriter(gzip);
            // The using declarations dispose in reverse order, so the gzip stream flushes its last
            // block and trailer before the file is closed.
            writer.WriteRoot(root);
        }
    }
}
