/*
 * Parses binary NBT into a tree of tag objects, reading the bytes as given with no decompression
 * step. Each NbtTag subclass holds one value and reports its type byte from NbtType, while
 * NbtCompound keeps named children in file order and offers typed getters with defaults.
 * NbtBinaryReader walks a byte span with a single cursor, reading big-endian numbers and
 * length-prefixed strings, and recurses through Payload for lists and compounds. ReadRoot is its
 * only public entry point.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MCStudio.Services;

/// <summary>
/// Base of every tag; Type is the id byte that precedes each named entry in the binary form and is
/// also stored as a list's element type.
/// </summary>
public abstract class NbtTag
{
    public abstract byte Type { get; }
}

public sealed class NbtByte : NbtTag
{
    public sbyte Value;
    public NbtByte(sbyte v) { Value = v; }
    public override byte Type => NbtType.Byte;
}

public sealed class NbtShort : NbtTag
{
    public short Value;
    public NbtShort(short v) { Value = v; }
    public override byte Type => NbtType.Short;
}

public sealed class NbtInt : NbtTag
{
    public int Value;
    public NbtInt(int v) { Value = v; }
    public override byte Type => NbtType.Int;
}

public sealed class NbtLong : NbtTag
{
    public long Value;
    public NbtLong(long v) { Value = v; }
    public override byte Type => NbtType.Long;
}

public sealed class NbtFloat : NbtTag
{
    public float Value;
    public NbtFloat(float v) { Value = v; }
    public override byte Type => NbtType.Float;
}

public sealed class NbtDouble : NbtTag
{
    public double Value;
    public NbtDouble(double v) { Value = v; }
    public override byte Type => NbtType.Double;
}

public sealed class NbtString : NbtTag
{
    public string Value;
    public NbtString(string v) { Value = v ?? ""; }
    public override byte Type => NbtType.String;
}

public sealed class NbtByteArray : NbtTag
{
    public byte[] Value;
    public NbtByteArray(byte[] v) { Value = v; }
    public override byte Type => NbtType.ByteArray;
}

public sealed class NbtIntArray : NbtTag
{
    public int[] Value;
    public NbtIntArray(int[] v) { Value = v; }
    public override byte Type => NbtType.IntArray;
}

public sealed class NbtLongArray : NbtTag
{
    public long[] Value;
    public NbtLongArray(long[] v) { Value = v; }
    public override byte Type => NbtType.LongArray;
}

/// <summary>
/// ElementType keeps the id read from the data even when the list is empty, and it defaults to End
/// for a new list.
/// </summary>
public sealed class NbtList : NbtTag
{
    public byte ElementType;
    public List<NbtTag> Items = new();
    public NbtList(byte elementType = NbtType.End) { ElementType = elementType; }
    public override byte Type => NbtType.List;
}

/// <summary>
/// Entries are a list of pairs rather than a dictionary, so order from the file is kept and lookups
/// scan linearly.
/// </summary>
public sealed class NbtCompound : NbtTag
{
    public List<KeyValuePair<string, NbtTag>> Items = new();

    public override byte Type => NbtType.Compound;

    /// <summary>
    /// Get returns the first entry with the key, or null if there is none. Set replaces that entry
    /// in place and keeps its position, appends a new key at the end, and removes the key when the
    /// value is null.
    /// </summary>
    public NbtTag? this[string key]
    {
        get
        {
            foreach (var kv in Items)
            {
                if (kv.Key == key) return kv.Value;
            }
            return null;
        }
        set
        {
            if (value == null) { Remove(key); return; }
            for (var i = 0; i < Items.Count; i++)
            {
                if (Items[i].Key == key) { Items[i] = new KeyValuePair<string, NbtTag>(key, value); return; }
            }
            Items.Add(new KeyValuePair<string, NbtTag>(key, value));
        }
    }

    public bool Remove(string key) => Items.RemoveAll(kv => kv.Key == key) > 0;
    public bool Contains(string key) => Items.Any(kv => kv.Key == key);

    public NbtCompound? GetCompound(string key) => this[key] as NbtCompound;
    public NbtList? GetList(string key) => this[key] as NbtList;
    public string GetString(string key, string def = "") => this[key] is NbtString s ? s.Value : def;
    /// <summary>
    /// Smaller integer tags widen, and a long is cast down, keeping only its low 32 bits; any other
    /// tag type or a missing key gives the default.
    /// </summary>
    public int GetInt(string key, int def = 0) => this[key] switch
    {
        NbtInt i => i.Value,
        NbtShort s => s.Value,
        NbtByte b => b.Value,
        NbtLong l => (int)l.Value,
        _ => def
    };
    public float GetFloat(string key, float def = 0) => this[key] switch
    {
        NbtFloat f => f.Value,
        NbtDouble d => (float)d.Value,
        NbtInt i => i.Value,
        _ => def
    };
    public double GetDouble(string key, double def = 0) => this[key] switch
    {
        NbtDouble d => d.Value,
        NbtFloat f => f.Value,
        NbtInt i => i.Value,
        _ => def
    };
    public long GetLong(string key, long def = 0) => this[key] switch
    {
        NbtLong l => l.Value,
        NbtInt i => i.Value,
        _ => def
    };
    /// <summary>
    /// Only a byte tag counts as a boolean, and any nonzero value is true.
    /// </summary>
    public bool GetBool(string key, bool def = false) => this[key] is NbtByte b ? b.Value != 0 : def;
}

/// <summary>
/// A ref struct over a span, so it lives only on the stack during one parse. Reading past the end
/// throws from span indexing or Slice rather than returning partial data.
/// </summary>
internal ref struct NbtBinaryReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _pos;

    public NbtBinaryReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _pos = 0;
    }

    private byte Byte() => _data[_pos++];

    private ReadOnlySpan<byte> Take(int count)
    {
        var s = _data.Slice(_pos, count);
        _pos += count;
        return s;
    }

    private short Int16() => BinaryPrimitives.ReadInt16BigEndian(Take(2));
    private int Int32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
    private long Int64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
    private string Str()
    {
        var len = BinaryPrimitives.ReadUInt16BigEndian(Take(2));
        // Modified UTF-8 (see NbtBinaryWriter.WriteString): one UTF-16 unit per 1, 2 or 3 bytes.
        var bytes = Take(len);
        var sb = new StringBuilder(len);
        for (int i = 0; i < bytes.Length; i++)
        {
            int b = bytes[i];
            // For a lead byte of 0xE0 or above the three-byte form applies: E2 82 AC becomes
            // (2<<12)|(2<<6)|0x2C = 0x20AC. A NUL written as C0 80 comes back as 0 through the
            // two-byte branch.
            if (b < 0x80) sb.Append((char)b);
            else if (b < 0xE0) sb.Append((char)((b & 0x1F) << 6 | bytes[++i] & 0x3F));
            else sb.Append((char)((b & 0x0F) << 12 | (bytes[++i] & 0x3F) << 6 | bytes[++i] & 0x3F));
        }
        return sb.ToString();
    }

    public NbtCompound ReadRoot()
    {
        // Empty input and a lone End tag both give an empty compound instead of an error.
        if (_data.Length == 0) return new NbtCompound();
        var type = Byte();
        if (type == NbtType.End) return new NbtCompound();
        // The root name is still read so the cursor moves past it before the type check.
        _ = Str(); // root name
        if (type != NbtType.Compound) throw new System.IO.InvalidDataException("NBT 根标签不是 Compound");
        return (NbtCompound)Payload(NbtType.Compound)!;
    }

    /// <summary>
    /// Floats and doubles are read as big-endian integer bits and then reinterpreted. Unknown type
    /// ids return null without consuming any bytes, and the callers skip that null.
    /// </summary>
    private NbtTag? Payload(byte type) => type switch
    {
        NbtType.Byte => new NbtByte((sbyte)Byte()),
        NbtType.Short => new NbtShort(Int16()),
        NbtType.Int => new NbtInt(Int32()),
        NbtType.Long => new NbtLong(Int64()),
        NbtType.Float => new NbtFloat(BitConverter.Int32BitsToSingle(Int32())),
        NbtType.Double => new NbtDouble(BitConverter.Int64BitsToDouble(Int64())),
        NbtType.ByteArray => new NbtByteArray(Take(Int32()).ToArray()),
        NbtType.String => new NbtString(Str()),
        NbtType.List => ListPayload(),
        NbtType.Compound => CompoundPayload(),
        NbtType.IntArray => IntArrayPayload(),
        NbtType.LongArray => LongArrayPayload(),
        _ => null
    };

    /// <summary>
    /// Each element is a bare payload of the shared element type, with no type byte or name of its
    /// own.
    /// </summary>
    private NbtList ListPayload()
    {
        var elemType = Byte();
        var count = Int32();
        var list = new NbtList(elemType);
        for (var i = 0; i < count; i++)
        {
            var t = Payload(elemType);
            if (t != null) list.Items.Add(t);
        }
        return list;
    }

    /// <summary>
    /// Reads type, name and payload in turn until an End byte. Entries are appended directly rather
    /// than through the indexer, so duplicate names in the data are all kept.
    /// </summary>
    private NbtCompound CompoundPayload()
    {
        var c = new NbtCompound();
        while (true)
        {
            var type = Byte();
            if (type == NbtType.End) break;
            var name = Str();
            var t = Payload(type);
            if (t != null) c.Items.Add(new KeyValuePair<string, NbtTag>(name, t));
        }
        return c;
    }

    private NbtIntArray IntArrayPayload()
    {
        // Counts are signed 32-bit, so a negative count makes the array allocation throw.
        var count = Int32();
        var arr = new int[count];
        for (var i = 0; i < count; i++) arr[i] = Int32();
        return new NbtIntArray(arr);
    }

    private NbtLongArray LongArrayPayload()
    {
        var count = Int32();
        var arr = new long[count];
        for (var i = 0; i < count; i++) arr[i] = Int64();
        return new NbtLongArray(arr);
    }
}
