/*
 * Tests PlayerData on gzipped NBT player files built in code and written with NbtFile. WritePlayer
 * writes fixed health, food, dimension and position, an ender apple with an extra tag, and an
 * abilities compound. Each test loads that file, reads or edits slots, saves, and then reads the
 * raw NBT back to see which tags and count types were written. DataVersion 3465 is paired with a
 * byte Count and is expected to load as the old format; 3955 is paired with an int count and is
 * expected to load as modern.
 */
using System.IO.Compression;
using MCStudio.Services;
using Xunit;

namespace Tests;

public class PlayerDataTests
{
    /// <summary>
    /// Slot and old-format count are cast to sbyte, so values above 127 would wrap to negative
    /// numbers.
    /// </summary>
    static NbtCompound Item(int slot, string id, int count, bool modern)
    {
        var c = new NbtCompound();
        c["Slot"] = new NbtByte((sbyte)slot);
        c["id"] = new NbtString(id);
        if (modern) c["count"] = new NbtInt(count);
        else c["Count"] = new NbtByte((sbyte)count);
        return c;
    }

    static string WritePlayer(int dataVersion, bool modern, params NbtCompound[] items)
    {
        var root = new NbtCompound();
        root["DataVersion"] = new NbtInt(dataVersion);
        root["Health"] = new NbtFloat(15.5f);
        root["foodLevel"] = new NbtInt(18);
        root["Dimension"] = new NbtString("minecraft:the_nether");
        var pos = new NbtList(NbtType.Double);
        pos.Items.AddRange(new NbtTag[] { new NbtDouble(1.5), new NbtDouble(64), new NbtDouble(-20.25) });
        root["Pos"] = pos;
        var inv = new NbtList(NbtType.Compound);
        inv.Items.AddRange(items);
        root["Inventory"] = inv;
        var apple = Item(2, "minecraft:apple", 5, modern);
        // PlayerData has no field for this tag, so the modern test can show that a save keeps it.
        apple["tag"] = new NbtCompound { ["display"] = new NbtString("Snack") };
        root["EnderItems"] = new NbtList(NbtType.Compound) { Items = { apple } };
        root["abilities"] = new NbtCompound { ["flying"] = new NbtByte(1) };
        // The file name has 32 hex digits, and Load reports it as Uuid.
        var path = Path.Combine(TestSupport.NewTempDir(), "0123456789abcdef0123456789abcdef.dat");
        NbtFile.Write(path, root);
        return path;
    }

    [Fact]
    public void Load_reads_items_health_and_position()
    {
        // Byte Count entries with DataVersion 3465 load with Modern false.
        var path = WritePlayer(3465, false, Item(0, "minecraft:diamond_sword", 1, false), Item(3, "minecraft:stone", 64, false));
        var data = PlayerData.Load(path, "Steve");

        Assert.False(data.Modern);
        Assert.Equal("0123456789abcdef0123456789abcdef", data.Uuid);
        Assert.Equal(15.5f, data.Health);
        Assert.Equal(18, data.Food);
        Assert.Equal("minecraft:the_nether", data.Dimension);
        Assert.Equal((1.5, 64.0, -20.25), (data.PosX, data.PosY, data.PosZ));
        Assert.Equal(("stone", "64"), (data.GetInventory(3)!.ShortName, data.GetInventory(3)!.CountText));
        // The minecraft: prefix is dropped from ShortName, and a count of 1 shows as an empty
        // CountText while 64 is shown.
        Assert.Equal(("diamond_sword", ""), (data.GetInventory(0)!.ShortName, data.GetInventory(0)!.CountText));
        Assert.Equal(5, data.GetEnder(2)!.Count);
        // An empty slot gives null, not an item with count 0.
        Assert.Null(data.GetInventory(1));
    }

    [Fact]
    public void Old_format_round_trip_keeps_unknown_tags_and_byte_Count()
    {
        var sword = Item(0, "minecraft:diamond_sword", 1, false);
        sword["tag"] = new NbtCompound { ["Damage"] = new NbtInt(7) };
        var path = WritePlayer(3465, false, sword, Item(3, "minecraft:stone", 64, false));
        var data = PlayerData.Load(path);
        // An empty id or a count of 0 clears the slot. Slots that did not exist before, including
        // the negative slot -106 and ender slot 26, are created.
        data.SetInventory(0, "minecraft:diamond_sword", 2);
        data.SetInventory(3, "", 0);
        data.SetInventory(-106, "minecraft:torch", 16);
        data.SetEnder(2, "minecraft:ender_pearl", 0);
        data.SetEnder(26, "minecraft:ender_pearl", 16);
        data.Food = 5;
        data.Save();

        // Save keeps the previous file beside the new one as .bak.
        Assert.True(File.Exists(path + ".bak"));
        var back = PlayerData.Load(path);
        Assert.Equal(5, back.Food);
        Assert.Null(back.GetInventory(3));
        Assert.Null(back.GetEnder(2));
        Assert.Equal(16, back.GetEnder(26)!.Count);
        Assert.Equal(16, back.GetInventory(-106)!.Count);
        var raw = NbtFile.Read(path);
        // abilities is not handled by PlayerData, so its presence shows that unknown tags are
        // written back.
        Assert.NotNull(raw.GetCompound("abilities"));
        var items = raw.GetList("Inventory")!.Items.Cast<NbtCompound>().ToList();
        var s = items.Single(i => i.GetString("id") == "minecraft:diamond_sword");
        Assert.Equal(7, s.GetCompound("tag")!.GetInt("Damage"));
        // Every item, including the new torch, uses the byte Count form and gets no int count,
        // because the file stays in the old format.
        Assert.All(items, i => Assert.IsType<NbtByte>(i["Count"]));
        Assert.All(items, i => Assert.Null(i["count"]));
        Assert.Equal(2, ((NbtByte)s["Count"]!).Value);
    }

    [Fact]
    public void Modern_format_writes_int_count_and_components()
    {
        // Int count entries with DataVersion 3955 load with Modern true.
        var path = WritePlayer(3955, true, Item(0, "minecraft:bread", 3, true));
        var data = PlayerData.Load(path);
        Assert.True(data.Modern);
        data.SetInventory(100, "minecraft:iron_boots", 1);
        data.SetEnder(2, "minecraft:apple", 9);
        data.GameMode = 1;
        data.Save();

        var back = PlayerData.Load(path);
        Assert.Equal(1, back.GameMode);
        Assert.Equal("iron_boots", back.GetInventory(100)!.ShortName);
        var boots = NbtFile.Read(path).GetList("Inventory")!.Items.Cast<NbtCompound>().Single(i => i.GetString("id") == "minecraft:iron_boots");
        Assert.IsType<NbtInt>(boots["count"]);
        Assert.Null(boots["Count"]);
        // A newly created modern item gets a components compound even though none was set.
        Assert.NotNull(boots.GetCompound("components"));
        var apple = (NbtCompound)NbtFile.Read(path).GetList("EnderItems")!.Items.Single();
        // The existing apple was rewritten with the int count 9 and kept its old tag compound.
        Assert.Equal((9, "Snack"), (apple.GetInt("count"), apple.GetCompound("tag")!.GetString("display")));
    }

    [Fact]
    public void Strings_are_written_in_the_modified_UTF8_the_game_reads()
    {
        var path = Path.Combine(TestSupport.NewTempDir(), "p.dat");
        NbtFile.Write(path, new NbtCompound { ["Name"] = new NbtString("a\0é😀") });

        using (var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
        using (var raw = new MemoryStream())
        {
            gzip.CopyTo(raw);
            // The expected bytes are a two-byte length followed by Java's modified UTF-8. That
            // encoding writes NUL as two bytes, and a character outside the basic plane as two
            // three-byte surrogate halves, where standard UTF-8 would differ.
            byte[] name = [0x00, 0x0B, 0x61, 0xC0, 0x80, 0xC3, 0xA9, 0xED, 0xA0, 0xBD, 0xED, 0xB8, 0x80];
            // Greater than zero also excludes -1, the not-found result.
            Assert.True(raw.ToArray().AsSpan().IndexOf(name) > 0);
        }
        // Reading the file back gives the original string, NUL and emoji included.
        Assert.Equal("a\0é😀", NbtFile.Read(path).GetString("Name"));
    }
}
