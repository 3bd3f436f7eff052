using System.Text;
using MCStudio.Models;

namespace MCStudio.Services;

/// <summary>
/// server.properties 读写。按 Java properties 规则解析（注释、转义、\uXXXX），
/// 保存时保留其他键、注释和顺序。
/// </summary>
public sealed class ServerPropertiesDocument
{
    readonly List<string> _lines = new();
    // key -> (first line, line count); a value continued with a trailing backslash spans lines.
    readonly Dictionary<string, (int Start, int Count)> _where = new();
    readonly Dictionary<string, string> _values = new();

    /// <summary>A missing or unreadable file gives an empty document.</summary>
    public static ServerPropertiesDocument Load(string path)
    {
        var doc = new ServerPropertiesDocument();
        try
        {
            if (File.Exists(path)) doc._lines.AddRange(File.ReadAllLines(path, Encoding.UTF8));
        }
        catch { }
        for (int i = 0; i < doc._lines.Count; i++)
        {
            int start = i;
            var text = doc._lines[i].TrimStart();
            if (text.Length == 0 || text[0] == '#' || text[0] == '!') continue;
            // An odd number of trailing backslashes continues the entry on the next line.
            while (EndsWithContinuation(text) && i + 1 < doc._lines.Count)
                text = text[..^1] + doc._lines[++i].TrimStart();
            var (key, value) = Split(text);
            doc._values[key] = value;
            doc._where[key] = (start, i - start + 1);
        }
        return doc;
    }

    public string Get(string key, string def = "") => _values.TryGetValue(key, out var v) ? v : def;

    public int GetInt(string key, int def) => int.TryParse(Get(key).Trim(), out var n) ? n : def;

    bool GetBool(string key, bool def) => _values.TryGetValue(key, out var v) ? v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : def;

    /// <summary>Replaces the key's line in place, or appends a new line for a new key.</summary>
    public void Set(string key, string value)
    {
        var line = $"{key}={ServerInstaller.Escape(value)}";
        if (_where.TryGetValue(key, out var at))
        {
            _lines[at.Start] = line;
            if (at.Count > 1)
            {
                // The old continuation lines go, and every key below moves up by as many lines.
                _lines.RemoveRange(at.Start + 1, at.Count - 1);
                foreach (var k in _where.Keys.ToList())
                    if (_where[k].Start > at.Start) _where[k] = (_where[k].Start - at.Count + 1, _where[k].Count);
                _where[key] = (at.Start, 1);
            }
        }
        else
        {
            _where[key] = (_lines.Count, 1);
            _lines.Add(line);
        }
        _values[key] = value;
    }

    /// <summary>
    /// Values are ASCII after escaping; other lines are kept as read, so the file is written as
    /// UTF-8 without a BOM, the same bytes as Latin-1 for ASCII text.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, string.Concat(_lines.Select(l => l + "\n")), new UTF8Encoding(false));

    /// <summary>把常用设置写回方案。缺少的键保留方案原值。</summary>
    public void ApplyTo(ServerProfile p)
    {
        p.Port = GetInt("server-port", p.Port);
        p.MaxPlayers = GetInt("max-players", p.MaxPlayers);
        p.Gamemode = Get("gamemode", p.Gamemode);
        p.Difficulty = Get("difficulty", p.Difficulty);
        p.OnlineMode = GetBool("online-mode", p.OnlineMode);
        p.Pvp = GetBool("pvp", p.Pvp);
        p.Motd = Get("motd", p.Motd);
        p.Seed = Get("level-seed", p.Seed);
        p.LevelName = Get("level-name", p.LevelName);
        p.ViewDistance = GetInt("view-distance", p.ViewDistance);
        p.HasProperties = true;
    }

    // ---------------- 解析 ----------------

    static bool EndsWithContinuation(string text)
    {
        int n = 0;
        for (int i = text.Length - 1; i >= 0 && text[i] == '\\'; i--) n++;
        return n % 2 == 1;
    }

    /// <summary>
    /// The key ends at the first unescaped '=', ':' or white space; white space and one separator
    /// after it are skipped before the value.
    /// </summary>
    static (string Key, string Value) Split(string text)
    {
        int i = 0;
        while (i < text.Length && !"=: \t\f".Contains(text[i]))
            i += text[i] == '\\' ? 2 : 1;
        var key = Unescape(text[..Math.Min(i, text.Length)]);
        while (i < text.Length && " \t\f".Contains(text[i])) i++;
        if (i < text.Length && (text[i] == '=' || text[i] == ':')) i++;
        while (i < text.Length && " \t\f".Contains(text[i])) i++;
        return (key, Unescape(text[i..]));
    }

    static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
            c = s[++i];
            switch (c)
            {
                case 't': sb.Append('\t'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 'f': sb.Append('\f'); break;
                case 'u' when i + 4 < s.Length && int.TryParse(s.AsSpan(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out var code):
                    sb.Append((char)code);
                    i += 4;
                    break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}
