/*
 * Gives each NBT tag type its byte id as a constant, running from End at 0 to LongArray at 12.
 */
namespace MCStudio.Services;

/// <summary>NBT 标签类型编号，与 NbtTag.Type 一致。</summary>
public static class NbtType
{
    /// <summary>
    /// In the NBT format, End is the tag that closes a Compound's children.
    /// </summary>
    public const byte End = 0;
    public const byte Byte = 1;
    public const byte Short = 2;
    public const byte Int = 3;
    public const byte Long = 4;
    public const byte Float = 5;
    public const byte Double = 6;
    public const byte ByteArray = 7;
    public const byte String = 8;
    public const byte List = 9;
    public const byte Compound = 10;
    public const byte IntArray = 11;
    public const byte LongArray = 12;
}
