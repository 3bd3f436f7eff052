/*
 * Lists the players that a server has data files for. Each file is paired with a display name from
 * usercache.json and an operator flag from ops.json. ListPlayers reads both JSON files once, walks
 * the folders from PlayerDataDirs in order, and builds one PlayerEntry per distinct file name. If
 * either JSON file is absent or unreadable, only names or operator flags are lost; the listing
 * itself still comes from the folders.
 */
using System.Text.Json;
using System.Windows;
using MCStudio.Models;

namespace MCStudio.Services;

public static class PlayerDataService
{
    /// <summary>
    /// A blank or whitespace level name falls back to the folder name world, the same rule
    /// PlayerDataDirs applies.
    /// </summary>
    public static string PlayerDataDir(string serverDir, string levelName)
        => Path.Combine(serverDir, string.IsNullOrWhiteSpace(levelName) ? "world" : levelName, "playerdata");

    // 玩家数据可能在不同目录，都试一遍
    public static IEnumerable<string> PlayerDataDirs(string serverDir, string levelName)
    {
        string world = Path.Combine(serverDir, string.IsNullOrWhiteSpace(levelName) ? "world" : levelName);
        yield return Path.Combine(world, "playerdata");
        yield return Path.Combine(world, "players", "data");
        yield return Path.Combine(world, "players");
    }

    public static List<PlayerEntry> ListPlayers(string serverDir, string levelName)
    {
        var list = new List<PlayerEntry>();
        var names = ReadUserCache(serverDir);
        var ops = ReadOps(serverDir);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The seen set means the first folder holding a given UUID wins, compared without regard
        // to case, so a copy under players/data or players is ignored once playerdata has it.
        foreach (string dir in PlayerDataDirs(serverDir, levelName))
        {
            if (!Directory.Exists(dir)) continue;
            foreach (string f in Directory.GetFiles(dir, "*.dat"))
            {
                string uuid = Path.GetFileNameWithoutExtension(f);
                // Files whose name ends in _old would otherwise appear as extra players.
                if (uuid.EndsWith("_old", StringComparison.OrdinalIgnoreCase)) continue;
                if (!seen.Add(uuid)) continue;
                var fi = new FileInfo(f);
                // Without a cached name the entry shows 玩家 followed by up to eight leading
                // characters of the UUID. The operator test also tries the dashed form, so a file
                // named with 32 undashed characters still matches a dashed uuid in ops.json.
                list.Add(new PlayerEntry
                {
                    Uuid = uuid,
                    Name = names.TryGetValue(uuid, out var n) ? n : "玩家 " + uuid[..Math.Min(8, uuid.Length)],
                    FilePath = f,
                    Modified = fi.LastWriteTime,
                    Size = fi.Length,
                    IsOp = ops.Contains(uuid) || ops.Contains(NormalizeUuid(uuid))
                });
            }
        }
        // Most recently written files come first.
        return list.OrderByDescending(p => p.Modified).ToList();
    }

    /// <summary>
    /// Example: 0123456789abcdef0123456789abcdef becomes 01234567-89ab-cdef-0123-456789abcdef; a
    /// value of any other length is returned unchanged.
    /// </summary>
    private static string NormalizeUuid(string uuid)
    {
        if (uuid.Length == 32)
            return uuid[..8] + "-" + uuid.Substring(8, 4) + "-" + uuid.Substring(12, 4)
                 + "-" + uuid.Substring(16, 4) + "-" + uuid[20..];
        return uuid;
    }

    public static Dictionary<string, string> ReadUserCache(string serverDir)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string path = Path.Combine(serverDir, "usercache.json");
        if (!File.Exists(path)) return map;
        // A read or parse failure, including a root that is not an array, returns the pairs added
        // before it. Entries lacking either field are skipped, and a repeated uuid keeps the last
        // name.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                string? name = el.TryGetProperty("name", out var n) ? n.GetString() : null;
                string? uuid = el.TryGetProperty("uuid", out var u) ? u.GetString() : null;
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(uuid))
                    map[uuid] = name;
            }
        }
        catch { }
        return map;
    }

    public static HashSet<string> ReadOps(string serverDir)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string path = Path.Combine(serverDir, "ops.json");
        if (!File.Exists(path)) return set;
        // Only each entry's uuid is kept. As with the user cache, a failure leaves the UUIDs
        // gathered so far.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.TryGetProperty("uuid", out var u))
                {
                    string? v = u.GetString();
                    if (v != null) set.Add(v);
                }
            }
        }
        catch { }
        return set;
    }
}
