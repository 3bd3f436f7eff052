/*
 * Reads and edits the server's operator, whitelist and ban lists, each a JSON array of player
 * objects in the server directory. Every change loads the whole array through LoadArray, finds
 * entries with Matches, edits or removes them, and writes the array back with SaveArray. GetState
 * only reads. An entry matches a player by uuid or by name, so a player listed under either one
 * counts. ExportPlayer separately copies a player's save file into a backups folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MCStudio.Services
{
    /// <summary>服务器对单个玩家的权限状态。</summary>
    public sealed class PlayerAdminState
    {
        public bool IsOp { get; set; }
        public bool IsWhitelisted { get; set; }
        public bool IsBanned { get; set; }
        public string BanReason { get; set; } = "";
    }

    /// <summary>
    /// 管理服务器的权限文件：ops.json / whitelist.json / banned-players.json。
    /// </summary>
    public static class PlayerAdminService
    {
        static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

        public static PlayerAdminState GetState(string serverDir, string name, string uuid)
        {
            return new PlayerAdminState
            {
                IsOp = Exists(Path.Combine(serverDir, "ops.json"), name, uuid),
                IsWhitelisted = Exists(Path.Combine(serverDir, "whitelist.json"), name, uuid),
                IsBanned = Exists(Path.Combine(serverDir, "banned-players.json"), name, uuid),
            };
        }

        public static void SetOp(string serverDir, string name, string uuid, bool on)
        {
            var path = Path.Combine(serverDir, "ops.json");
            if (on) Upsert(path, name, uuid, node =>
            {
                // Adds or updates the entry with operator level 4 and no player-limit bypass; an
                // existing entry has these two fields overwritten.
                node["level"] = 4;
                node["bypassesPlayerLimit"] = false;
            });
            else Remove(path, name, uuid);
        }

        public static void SetWhitelist(string serverDir, string name, string uuid, bool on)
        {
            var path = Path.Combine(serverDir, "whitelist.json");
            // With no fill, an existing whitelist entry is left as it is, though the file is still
            // rewritten.
            if (on) Upsert(path, name, uuid, null);
            else Remove(path, name, uuid);
        }

        public static void SetBanned(string serverDir, string name, string uuid, bool on, string reason = "由方块工坊封禁")
        {
            var path = Path.Combine(serverDir, "banned-players.json");
            if (!on) { Remove(path, name, uuid); return; }
            Upsert(path, name, uuid, node =>
            {
                // Re-banning a player who is already listed overwrites the time, source, expiry
                // and reason on the first matching entry. The time is local, with its UTC offset.
                node["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
                node["source"] = "MCStudio";
                node["expires"] = "forever";
                node["reason"] = reason;
            });
        }

        /// <summary>将玩家存档复制一份到 backups/players/。</summary>
        public static string ExportPlayer(string serverDir, PlayerEntry entry)
        {
            var dir = Path.Combine(serverDir, "backups", "players");
            Directory.CreateDirectory(dir);
            // Characters not allowed in file names become underscores. The timestamp keeps names
            // apart only to the second, so a second export within the same second overwrites the
            // first.
            var safe = new string(entry.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var dest = Path.Combine(dir, safe + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".dat");
            if (File.Exists(entry.FilePath)) File.Copy(entry.FilePath, dest, true);
            if (File.Exists(entry.FilePath + ".bak")) File.Copy(entry.FilePath + ".bak", dest + ".bak", true);
            return dest;
        }

        // ---------------- 底层工具 ----------------

        static JsonArray LoadArray(string path)
        {
            try
            {
                // A missing file or empty text gives an empty array. A file that cannot be read or
                // parsed (locked, or half written by the running server) throws, so a later save
                // never replaces entries it could not see.
                if (!File.Exists(path)) return new JsonArray();
                // If the file disappears after the existence check, this read throws
                // FileNotFoundException, which the catch below turns into an empty array.
                var text = File.ReadAllText(path).Trim();
                if (text.Length == 0) return new JsonArray();
                // JSON that parses to an object, a plain value or a literal null is rejected
                // rather than treated as an empty list.
                return JsonNode.Parse(text) as JsonArray ?? throw new InvalidDataException(Path.GetFileName(path) + " 不是 JSON 数组");
            }
            catch (FileNotFoundException) { return new JsonArray(); }
        }

        static void SaveArray(string path, JsonArray array)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes UTF-8 without a byte order mark. A write error reaches the caller.
            File.WriteAllText(path, array.ToJsonString(WriteOptions), new UTF8Encoding(false));
        }

        /// <summary>
        /// Matches an entry object by uuid or by name, each compared case-insensitively. An empty
        /// argument never matches, and entries that are not objects never match.
        /// </summary>
        static bool Matches(JsonNode node, string name, string uuid)
        {
            var obj = node as JsonObject;
            if (obj == null) return false;
            var u = obj["uuid"]?.GetValue<string?>() ?? "";
            var n = obj["name"]?.GetValue<string?>() ?? "";
            return (!string.IsNullOrEmpty(uuid) && string.Equals(u, uuid, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(name) && string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        static bool Exists(string path, string name, string uuid)
        {
            // Only for display: an unreadable file counts as not listing the player.
            try { return LoadArray(path).Any(node => Matches(node, name, uuid)); }
            catch { return false; }
        }

        /// <summary>
        /// Only the first matching entry is updated, and the loop returns there. A player with no
        /// entry is appended with uuid and name before fill runs.
        /// </summary>
        static void Upsert(string path, string name, string uuid, Action<JsonObject>? fill)
        {
            var array = LoadArray(path);
            for (int i = 0; i < array.Count; i++)
            {
                if (Matches(array[i], name, uuid))
                {
                    if (array[i] is JsonObject existing && fill != null) fill(existing);
                    SaveArray(path, array);
                    return;
                }
            }
            var entry = new JsonObject { ["uuid"] = uuid, ["name"] = name };
            fill?.Invoke(entry);
            array.Add(entry);
            SaveArray(path, array);
        }

        static void Remove(string path, string name, string uuid)
        {
            var array = LoadArray(path);
            bool changed = false;
            // Walks backwards so RemoveAt does not shift entries still to be checked; every
            // matching entry is removed.
            for (int i = array.Count - 1; i >= 0; i--)
            {
                if (Matches(array[i], name, uuid))
                {
                    array.RemoveAt(i);
                    changed = true;
                }
            }
            // The file is rewritten only when something was removed, so a missing file is not
            // created.
            if (changed) SaveArray(path, array);
        }
    }
}
