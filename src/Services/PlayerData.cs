/*
 * Loads a player save into editable fields and writes the edits back into the same NBT tree. Load
 * reads the root and copies stats and items out of it. It decides from DataVersion, or from the
 * shape of the items, whether items use the lowercase count layout. SetInventory and SetEnder
 * replace slot entries. Save copies the fields back into Root, rebuilds both item lists with
 * BuildList, backs up the old file and rewrites it. PlayerEntry is a display row for a player
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace MCStudio.Services
{
    /// <summary>背包/末影箱里的一个物品槽。</summary>
    public sealed class ItemStackInfo
    {
        public int Slot { get; set; }
        public string Id { get; set; } = "";
        public int Count { get; set; }
        /// <summary>
        /// Source is the item's compound from the loaded tree; BuildList reuses and edits it, so
        /// tags this class does not model are kept.
        /// </summary>
        public NbtCompound? Source { get; set; }

        public bool IsEmpty => string.IsNullOrWhiteSpace(Id) || Count <= 0;
        /// <summary>
        /// "minecraft:stone" gives "stone"; an id without a colon is returned whole.
        /// </summary>
        public string ShortName => IsEmpty ? "" : Id.Contains(':') ? Id[(Id.IndexOf(':') + 1)..] : Id;
        /// <summary>
        /// A count of 0 or 1 shows no number.
        /// </summary>
        public string CountText => Count <= 1 ? "" : Count.ToString();
    }

    /// <summary>服务器上的玩家存档（playerdata/&lt;uuid&gt;.dat），兼容新旧格式。</summary>
    public sealed class PlayerData
    {
        public string FilePath { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string Name { get; set; } = "";
        public NbtCompound Root { get; set; } = new();
        public bool Modern { get; set; }

        public List<ItemStackInfo> Inventory { get; set; } = new();
        public List<ItemStackInfo> EnderItems { get; set; } = new();

        public float Health { get; set; } = 20f;
        public int Food { get; set; } = 20;
        public int XpLevel { get; set; }
        public float XpP { get; set; }
        public int GameMode { get; set; }
        public string Dimension { get; set; } = "";
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; }

        public static PlayerData Load(string path, string name = "")
        {
            // The uuid is the file name without its extension, so "abc.dat" gives "abc".
            var data = new PlayerData { FilePath = path, Name = name, Uuid = Path.GetFileNameWithoutExtension(path) };
            data.Root = NbtFile.Read(path);
            int dataVersion = data.Root.GetInt("DataVersion", 0);
            // The newer item layout is assumed when DataVersion is at least 3837, or when any
            // inventory item already has a lowercase count tag.
            data.Modern = dataVersion >= 3837 || (data.Root.Contains("Inventory") && HasModernItems(data.Root));
            data.Health = data.Root.GetFloat("Health", 20f);
            data.Food = data.Root.GetInt("foodLevel", 20);
            data.XpLevel = data.Root.GetInt("XpLevel", 0);
            data.XpP = data.Root.GetFloat("XpP", 0f);
            data.GameMode = data.Root.GetInt("playerGameType", 0);
            data.Dimension = data.Root.GetString("Dimension", "");
            var pos = data.Root.GetList("Pos");
            // Position is read only when Pos holds at least three entries; otherwise it stays at
            // 0, 0, 0.
            if (pos != null && pos.Items.Count >= 3)
            {
                data.PosX = ToDouble(pos.Items[0]);
                data.PosY = ToDouble(pos.Items[1]);
                data.PosZ = ToDouble(pos.Items[2]);
            }
            data.Inventory = ReadItems(data.Root.GetList("Inventory"));
            data.EnderItems = ReadItems(data.Root.GetList("EnderItems"));
            return data;
        }

        static bool HasModernItems(NbtCompound root)
        {
            var list = root.GetList("Inventory");
            if (list == null) return false;
            foreach (var item in list.Items)
                if (item is NbtCompound c && c["count"] != null) return true;
            return false;
        }

        /// <summary>
        /// Accepts the numeric tag types a position may use; any other type reads as 0.
        /// </summary>
        static double ToDouble(NbtTag tag) => tag switch
        {
            NbtDouble d => d.Value,
            NbtFloat f => f.Value,
            NbtInt i => i.Value,
            NbtLong l => l.Value,
            _ => 0
        };

        static List<ItemStackInfo> ReadItems(NbtList? list)
        {
            var result = new List<ItemStackInfo>();
            if (list == null) return result;
            foreach (var tag in list.Items)
            {
                if (tag is not NbtCompound c) continue;
                string id = c.GetString("id", "");
                if (string.IsNullOrWhiteSpace(id)) continue;
                // The count comes from lowercase count, then from uppercase Count, and defaults to
                // 1 when neither tag exists.
                int count = c["count"] != null ? ToInt(c["count"]!) : (c["Count"] is NbtTag ct ? ToInt(ct) : 1);
                result.Add(new ItemStackInfo { Slot = c.GetInt("Slot", 0), Id = id, Count = count, Source = c });
            }
            return result;
        }

        static int ToInt(NbtTag tag) => tag switch
        {
            NbtInt i => i.Value,
            NbtByte b => b.Value,
            NbtShort s => s.Value,
            NbtLong l => (int)l.Value,
            _ => 0
        };

        /// <summary>
        /// Only non-empty items are returned, so a slot holding an empty entry reads as null.
        /// </summary>
        public ItemStackInfo? GetInventory(int slot) => Inventory.FirstOrDefault(i => i.Slot == slot && !i.IsEmpty);
        public ItemStackInfo? GetEnder(int slot) => EnderItems.FirstOrDefault(i => i.Slot == slot && !i.IsEmpty);

        public void SetInventory(int slot, string id, int count)
        {
            var old = Inventory.FirstOrDefault(i => i.Slot == slot);
            Inventory.RemoveAll(i => i.Slot == slot);
            // A blank id or a count of 0 or less leaves the slot cleared.
            if (string.IsNullOrWhiteSpace(id) || count <= 0) return;
            // Same id: the stored compound is kept so its other tags (enchantments, damage...) survive.
            Inventory.Add(new ItemStackInfo { Slot = slot, Id = id.Trim(), Count = count, Source = old?.Id == id.Trim() ? old.Source : null });
        }

        public void SetEnder(int slot, string id, int count)
        {
            var old = EnderItems.FirstOrDefault(i => i.Slot == slot);
            EnderItems.RemoveAll(i => i.Slot == slot);
            if (string.IsNullOrWhiteSpace(id) || count <= 0) return;
            EnderItems.Add(new ItemStackInfo { Slot = slot, Id = id.Trim(), Count = count, Source = old?.Id == id.Trim() ? old.Source : null });
        }

        /// <summary>
        /// Writes back only items, health, food, experience and game mode; dimension and position
        /// stay as Root already holds them. Does nothing when there is no file path.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrWhiteSpace(FilePath)) return;
            Root["Inventory"] = BuildList(Inventory);
            Root["EnderItems"] = BuildList(EnderItems);
            Root["Health"] = new NbtFloat(Health);
            Root["foodLevel"] = new NbtInt(Food);
            Root["XpLevel"] = new NbtInt(XpLevel);
            Root["XpP"] = new NbtFloat(XpP);
            Root["playerGameType"] = new NbtInt(GameMode);
            string bak = FilePath + ".bak";
            // The current file is first copied to a .bak beside it; if that copy fails, the error
            // is ignored and the save still goes ahead.
            try { if (File.Exists(FilePath)) File.Copy(FilePath, bak, true); } catch { }
            NbtFile.Write(FilePath, Root);
        }

        /// <summary>
        /// Drops empty stacks and writes the rest in slot order. When an item has a Source, that
        /// same compound is edited and placed in the new list.
        /// </summary>
        NbtList BuildList(List<ItemStackInfo> items)
        {
            var list = new NbtList(NbtType.Compound);
            foreach (var info in items.Where(i => !i.IsEmpty).OrderBy(i => i.Slot))
            {
                var c = info.Source ?? new NbtCompound();
                // Slot keeps a byte encoding when the compound already had one; otherwise,
                // including in new compounds, it is written as an int.
                c["Slot"] = c["Slot"] is NbtByte ? new NbtByte((sbyte)info.Slot) : new NbtInt(info.Slot);
                c["id"] = new NbtString(info.Id);
                // 保持 count/Count 各自的 byte/int 编码；新格式用 count，旧格式用 Count
                if (info.Source != null && info.Source["Count"] is NbtTag old && info.Source["count"] == null)
                {
                    // A byte Count is clamped to 0..127, so a count of 200 is stored as 127; an
                    // int Count takes the value unchanged.
                    info.Source["Count"] = old is NbtByte ? new NbtByte((sbyte)Math.Clamp(info.Count, 0, 127)) : new NbtInt(info.Count);
                }
                else if (Modern)
                {
                    c["count"] = new NbtInt(info.Count);
                    // Items written in the newer layout get a components compound, empty when the
                    // item had none.
                    if (c["components"] == null) c["components"] = new NbtCompound();
                }
                else
                {
                    // Legacy items store Count as a byte, clamped the same way.
                    c["Count"] = new NbtByte((sbyte)Math.Clamp(info.Count, 0, 127));
                }
                list.Items.Add(c);
            }
            return list;
        }
    }

    /// <summary>列表里的玩家项。</summary>
    public sealed class PlayerEntry
    {
        public string Name { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string FilePath { get; set; } = "";
        public DateTime Modified { get; set; }
        public bool IsOp { get; set; }
        public bool IsOnline { get; set; }
        public long Size { get; set; }
        public string Initial => string.IsNullOrWhiteSpace(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();
        /// <summary>
        /// These Visibility values let WPF bindings hide the online and operator badges by
        /// collapsing them when the flag is false.
        /// </summary>
        public Visibility OnlineVisibility => IsOnline ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Shows the modification time as month-day and hour:minute.
        /// </summary>
        public string SubText => $"{Modified:MM-dd HH:mm}";
        public Visibility OpVisibility => IsOp ? Visibility.Visible : Visibility.Collapsed;
    }
}
