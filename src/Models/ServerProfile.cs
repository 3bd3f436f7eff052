/*
 * Holds one server's saved settings and the app-wide configuration that lists them; the JsonIgnore
 * marks keep the computed properties out of JSON. ServerProfile pairs plain settings with derived
 * views: the Kind text parsed to ServerKind, whether the launch file exists under Dir, a fallback
 * level name, and a trimmed game version for textures. AppConfig keeps the profile list plus the
 * last chosen profile id and version.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MCStudio.Services;

namespace MCStudio.Models;

public class ServerProfile
{
    /// <summary>
    /// A fresh 32-character hex GUID with no hyphens ("N" format) per new instance; a stored value
    /// replaces it when the JSON is read back.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "我的服务器";
    public string Dir { get; set; } = "";
    public string Version { get; set; } = "";
    public int Port { get; set; } = 25565;
    public int MemoryMb { get; set; } = 4096;
    public int MaxPlayers { get; set; } = 20;
    public string Gamemode { get; set; } = "survival";
    public string Difficulty { get; set; } = "easy";
    public bool OnlineMode { get; set; } = true;
    public bool Pvp { get; set; } = true;
    public string Motd { get; set; } = "§a方块工坊 · 我的世界服务器";
    public string Seed { get; set; } = "";
    public int ViewDistance { get; set; } = 10;
    public bool Created { get; set; }
    public bool Imported { get; set; }
    // ── 服务端类型 ──────────────────────────────────────
    public string Kind { get; set; } = "Vanilla";       // Vanilla/Paper/Purpur/Spigot/Fabric/Forge/NeoForge
    public string MainJar { get; set; } = "server.jar"; // -jar 参数用
    public string ArgsFile { get; set; } = "";          // Forge/NeoForge 的 @参数文件
    public bool HasProperties { get; set; }
    public string LevelName { get; set; } = "world";    // 世界名称，导入时从 server.properties 读取
    public bool AutoBackup { get; set; }
    public int BackupIntervalHours { get; set; } = 6;
    public int BackupKeep { get; set; } = 5;
    public DateTime? LastBackupAt { get; set; }

    /// <summary>
    /// Parsed case-insensitively, so "paper" and "PAPER" both give Paper; unrecognized text such as
    /// an empty string gives ServerKind.Unknown.
    /// </summary>
    [JsonIgnore] public ServerKind KindEnum
        => Enum.TryParse<ServerKind>(Kind, true, out var k) ? k : ServerKind.Unknown;
    [JsonIgnore] public bool HasServerJar
    {
        get
        {
            // A blank Dir answers false before any path is built.
            if (string.IsNullOrWhiteSpace(Dir)) return false;
            // When ArgsFile is set only that file is checked and MainJar is ignored; otherwise
            // MainJar, or server.jar if MainJar is blank, is looked up under Dir.
            return !string.IsNullOrWhiteSpace(ArgsFile)
                ? System.IO.File.Exists(System.IO.Path.Combine(Dir, ArgsFile))
                : System.IO.File.Exists(System.IO.Path.Combine(Dir, string.IsNullOrWhiteSpace(MainJar) ? "server.jar" : MainJar));
        }
    }
    [JsonIgnore] public string LevelNameOrDefault => string.IsNullOrWhiteSpace(LevelName) ? "world" : LevelName;

    /// <summary>
    /// 纹理使用的版本号。常见服务端会把版本写成
    /// neoforge-26.1.1-all、1.20.1-forge-47.4.10 等完整名称，这里只提取 MC 版本。
    /// 主版本号不小于 23 时只保留前两段，否则保留完整的三段版本号。
    /// </summary>
    [JsonIgnore]
    public string TextureVersion
    {
        get
        {
            var text = (Version ?? "").Trim();
            // Only the first matching prefix is stripped, compared case-insensitively.
            foreach (var prefix in new[] { "neoforge-", "forge-", "fabric-", "paper-", "purpur-", "spigot-" })
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { text = text[prefix.Length..]; break; }

            // Takes the first number group anywhere in the text. Example: "neoforge-26.1.1-all"
            // becomes "26.1.1-all", matches 26/1/1, a=26 so "26.1"; "1.20.1-forge-47.4.10" matches
            // 1/20/1 and stays "1.20.1".
            var m = Regex.Match(text, @"(\d+)\.(\d+)(?:\.(\d+))?");
            // Text with no digits-dot-digits part is returned as it stands after trimming and
            // prefix removal.
            if (!m.Success) return text;
            int a = int.Parse(m.Groups[1].Value);
            string b = m.Groups[2].Value, patch = m.Groups[3].Value;
            if (a >= 23) return $"{a}.{b}";
            return !string.IsNullOrEmpty(patch) ? $"{a}.{b}.{patch}" : $"{a}.{b}";
        }
    }
}

public class AppConfig
{
    public bool ShowSnapshots { get; set; }
    public List<ServerProfile> Profiles { get; set; } = new();
    public string LastProfileId { get; set; } = "";
    public string LastVersion { get; set; } = "";
}
