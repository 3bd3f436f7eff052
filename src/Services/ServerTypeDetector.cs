/*
 * Classifies a server folder by loader or fork and works out the version, main jar and args file
 * needed to launch it. Detect first gathers evidence: lowercased jar names, manifest text and
 * markers from the three largest jars, loader library folders, non-empty mods and plugins folders,
 * and start-script text. It tests kinds in a fixed order from most specific to most general, falls
 * back on the plugins or mods folder, then calls DetectVersion, PickMainJar and FindArgsFile, the
 * last two depending on the chosen kind. The jar, manifest and script readers catch their own
 * failures, so a broken jar or unreadable script just leaves its piece of evidence empty.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace MCStudio.Services;

/// <summary>
/// 自动识别服务端类型。优先读各家启动器的特征文件，
/// 再读 jar 包的清单。识别结果同时决定启动命令是
/// "-jar server.jar" 还是 "@libraries/.../unix_args.txt"。
/// </summary>
public static class ServerTypeDetector
{
    /// <summary>接受任何合法版本号：1.7、1.7.10、26.1.1、1.21.4</summary>
    private static readonly System.Text.RegularExpressions.Regex VersionRegex =
        new(@"(\d+\.\d+(?:\.\d+)?)", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static ServerTypeInfo Detect(string dir)
    {
        var info = new ServerTypeInfo();
        if (!Directory.Exists(dir)) return info;

        var jars = SafeJars(dir);
        // Joined into one lowercased string, so a check like Contains("forge-") hits if any jar
        // name holds it; only jars over 200 KB take part.
        string jarNames = string.Join(" ", jars.Select(Path.GetFileName).Where(n => n != null)).ToLowerInvariant();
        // Besides manifest text this carries the has-version-json and vanilla-bundler markers that
        // ReadManifests appends.
        string manifest = ReadManifests(jars, dir).ToLowerInvariant();

        // ── 强特征：mod 加载器的启动器和库目录 ────────────────
        bool hasNeoLib   = Directory.Exists(Path.Combine(dir, "libraries", "net", "neoforged"));
        bool hasForgeLib = Directory.Exists(Path.Combine(dir, "libraries", "net", "minecraftforge"));
        bool hasFabricLib = Directory.Exists(Path.Combine(dir, "libraries", "net", "fabricmc"));
        bool hasFabricLauncher = jars.Any(j => Path.GetFileName(j).Contains("fabric-server", System.StringComparison.OrdinalIgnoreCase));
        // Only files directly inside mods or plugins count; an empty folder, or one holding only
        // subfolders, gives false.
        bool hasModDir = Directory.Exists(Path.Combine(dir, "mods")) && Directory.GetFiles(Path.Combine(dir, "mods")).Any();
        bool hasPluginDir = Directory.Exists(Path.Combine(dir, "plugins")) && Directory.GetFiles(Path.Combine(dir, "plugins")).Any();

        // ── 读启动脚本的内容 ────────────────────────────────
        string script = ReadScripts(dir).ToLowerInvariant();

        // ── 判定：从最具体到最通用 ──────────────────────────
        if (hasNeoLib || manifest.Contains("neoforge") || jarNames.Contains("neoforge"))
        {
            // Tested before Forge because NeoForge names also contain "forge"; neoforge-21.1.1.jar
            // would otherwise match the "forge-" check.
            info.Kind = ServerKind.NeoForge; info.Label = "NeoForge"; info.Detail = "Forge 分支，支持 mod 加载";
        }
        else if (hasFabricLauncher || hasFabricLib || script.Contains("fabric-server-launch") || jarNames.Contains("fabric-server"))
        {
            // Tested before Forge, so a Fabric start script that happens to mention forge still
            // resolves to Fabric.
            info.Kind = ServerKind.Fabric; info.Label = "Fabric"; info.Detail = "轻量 mod 加载器";
        }
        else if (hasForgeLib || jarNames.Contains("forge-") || script.Contains("forge"))
        {
            info.Kind = ServerKind.Forge; info.Label = "Forge"; info.Detail = "经典 mod 加载器";
        }
        else if (jarNames.Contains("purpur") || manifest.Contains("purpur"))
        {
            // Tested before Paper, so a name or manifest containing both purpur and paper resolves
            // to Purpur.
            info.Kind = ServerKind.Purpur; info.Label = "Purpur"; info.Detail = "Paper 分支，可深度调参";
        }
        else if (jarNames.Contains("paper") || manifest.Contains("paper") || script.Contains("paper"))
        {
            info.Kind = ServerKind.Paper; info.Label = "Paper"; info.Detail = "高优化，支持插件";
        }
        else if (jarNames.Contains("spigot") || manifest.Contains("spigot") || jarNames.Contains("craftbukkit"))
        {
            info.Kind = ServerKind.Spigot; info.Label = "Spigot"; info.Detail = "插件服务端";
        }
        else if (jars.Count > 0)
        {
            // Any qualifying jar with no other marker counts as Vanilla; with no jar and no marker
            // the kind is left as it was created.
            info.Kind = ServerKind.Vanilla; info.Label = "原版 Vanilla"; info.Detail = "官方服务端，无需 mod";
        }

        // plugins/ 目录但没认出来 → 当作插件服；mods/ → 当作模组服
        if (info.Kind == ServerKind.Unknown && hasPluginDir) { info.Kind = ServerKind.Spigot; info.Label = "未知（插件服）"; }
        // Runs after the plugin rule, so a folder with both non-empty plugins and mods folders
        // becomes Spigot.
        if (info.Kind == ServerKind.Unknown && hasModDir)    { info.Kind = ServerKind.Fabric; info.Label = "未知（模组服）"; }

        info.Version = DetectVersion(dir, jars);
        info.MainJar = PickMainJar(dir, jars, info.Kind);
        info.ArgsFile = FindArgsFile(dir, info.Kind);
        // FindArgsFile already returns empty for other kinds; this note is added only when a
        // Forge-family args file was found.
        if ((info.Kind == ServerKind.Forge || info.Kind == ServerKind.NeoForge) && info.ArgsFile.Length > 0)
            info.Detail += " · 通过启动参数文件启动";
        return info;
    }

    // ════════════════════════════════════════════════════════
    //  文件系统读取（容错：读取失败时跳过）
    // ════════════════════════════════════════════════════════

    static List<string> SafeJars(string dir)
    {
        try
        {
            // Jars of 200 KB or less are dropped and the rest sorted largest first. That makes
            // jars[0] the main-jar fallback, limits archive reads to the biggest files, and hides
            // a small jar from every name check. A listing error gives an empty list.
            return Directory.GetFiles(dir, "*.jar")
                .Where(f => new FileInfo(f).Length > 200 * 1024)
                .OrderByDescending(f => new FileInfo(f).Length)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>读 jar 内的 version.json 和 MANIFEST.MF</summary>
    static string ReadManifests(List<string> jars, string dir)
    {
        string all = "";
        // Only the three largest jars are opened.
        foreach (var jar in jars.Take(3))
        {
            try
            {
                using var zip = ZipFile.OpenRead(jar);
                var mf = zip.GetEntry("META-INF/MANIFEST.MF");
                if (mf != null)
                {
                    using var sr = new StreamReader(mf.Open());
                    all += sr.ReadToEnd() + "\n";
                }
                // These entries are not parsed here; marker words are appended so the combined
                // text can be searched with Contains.
                if (zip.GetEntry("version.json") != null) all += " has-version-json ";
                if (zip.GetEntry("META-INF/versions.list") != null) all += " vanilla-bundler ";
            }
            catch { /* 损坏的 jar 直接跳过 */ }
        }
        return all;
    }

    static string ReadScripts(string dir)
    {
        string all = "";
        // Every listed script that exists is concatenated in this fixed order; unreadable ones are
        // skipped.
        foreach (var f in new[] { "start.bat", "start.cmd", "run.bat", "start.sh", "run.sh" })
        {
            var p = Path.Combine(dir, f);
            if (File.Exists(p))
            {
                try { all += File.ReadAllText(p) + "\n"; } catch { }
            }
        }
        return all;
    }

    // ════════════════════════════════════════════════════════
    //  版本提取
    // ════════════════════════════════════════════════════════
    static string DetectVersion(string dir, List<string> jars)
    {
        // 1. jar 内 version.json（vanilla 官方最可靠）
        foreach (var jar in jars.Take(4))
        {
            try
            {
                // Up to four largest jars are tried; the first version.json with a non-empty id
                // returns it, else a non-empty name, else the next jar.
                using var zip = ZipFile.OpenRead(jar);
                var entry = zip.GetEntry("version.json");
                if (entry == null) continue;
                using var stream = entry.Open();
                using var json = JsonDocument.Parse(stream);
                if (json.RootElement.TryGetProperty("id", out var id) &&
                    id.GetString() is { Length: > 0 } s) return s;
                if (json.RootElement.TryGetProperty("name", out var name) &&
                    name.GetString() is { Length: > 0 } n) return n;
            }
            catch { }
        }

        // 2. 加载器库目录（libraries/net/fabricmc/intermediary/<游戏版本>）
        foreach (var libDir in new[]
        {
            Path.Combine(dir, "libraries", "net", "neoforged", "neoforge"),
            Path.Combine(dir, "libraries", "net", "minecraftforge", "forge"),
            Path.Combine(dir, "libraries", "net", "fabricmc", "intermediary"),
        })
        {
            // Tried in the order NeoForge, Forge, Fabric intermediary; a folder whose subfolder
            // names hold no version moves on to the next.
            if (!Directory.Exists(libDir)) continue;
            var versions = Directory.GetDirectories(libDir).Select(Path.GetFileName).Where(v => v != null).ToList();
            if (versions.Count == 0) continue;
            // 目录名可能是 "26.1-57.0.9"，只取第一个版本号；按版本号数值排，1.20 高于 1.9
            var m = versions.Select(v => VersionRegex.Match(v!))
                .OrderByDescending(x => System.Version.TryParse(x.Value, out var ver) ? ver : new System.Version()).First();
            if (m.Success) return m.Groups[1].Value;
        }

        // 3. jar 文件名
        foreach (var jar in jars)
        {
            // Jars are tried largest first; paper-1.21.4-100.jar yields 1.21.4 because the first
            // number group wins.
            var m = VersionRegex.Match(Path.GetFileNameWithoutExtension(jar));
            if (m.Success) return m.Groups[1].Value;
        }
        // Empty when no source gives a version.
        return "";
    }

    // ════════════════════════════════════════════════════════
    //  主 jar 选择
    // ════════════════════════════════════════════════════════
    static string PickMainJar(string dir, List<string> jars, ServerKind kind)
    {
        // With no qualifying jar the launch default server.jar is still returned.
        if (jars.Count == 0) return "server.jar";

        // 如果已有规范化的 server.jar 就用它
        if (File.Exists(Path.Combine(dir, "server.jar"))) return "server.jar";

        // Because jars is largest first, the largest name matching the kind wins. The default arm
        // accepts any name containing "server", and covers Vanilla and Unknown alike.
        foreach (var jar in jars)
        {
            var name = Path.GetFileName(jar);
            bool match = kind switch
            {
                ServerKind.Paper    => ContainsAny(name, "paper"),
                ServerKind.Purpur   => ContainsAny(name, "purpur"),
                ServerKind.Spigot   => ContainsAny(name, "spigot", "craftbukkit"),
                ServerKind.Fabric   => ContainsAny(name, "fabric-server"),
                ServerKind.Forge    => ContainsAny(name, "forge"),
                ServerKind.NeoForge => ContainsAny(name, "neoforge", "forge"),
                _                   => ContainsAny(name, "minecraft_server", "vanilla", "server"),
            };
            // Only the file name is returned; callers combine it with the server directory, as
            // HasServerJar does.
            if (match) return name;
        }
        return Path.GetFileName(jars[0]);   // 兜底：最大的那个 jar
    }

    // ════════════════════════════════════════════════════════
    //  Forge/NeoForge 参数文件（这两种不能用 -jar 启动）
    // ════════════════════════════════════════════════════════
    static string FindArgsFile(string dir, ServerKind kind)
    {
        // Other kinds launch with -jar and get an empty args file.
        if (kind != ServerKind.Forge && kind != ServerKind.NeoForge) return "";
        var libDir = Path.Combine(dir, "libraries");
        if (!Directory.Exists(libDir)) return "";

        try
        {
            // 优先 win 版，找不到再用 unix 版
            var candidates = Directory.GetFiles(libDir, "win_args.txt", SearchOption.AllDirectories);
            // A win_args.txt anywhere under libraries is preferred on every OS; unix_args.txt is
            // searched only when no win file exists.
            if (candidates.Length == 0)
                candidates = Directory.GetFiles(libDir, "unix_args.txt", SearchOption.AllDirectories);
            if (candidates.Length == 0) return "";

            // 优先路径匹配加载器的，其次挑最新的
            var best = candidates
                .OrderByDescending(c => c.Contains(kind == ServerKind.NeoForge ? "neoforge" : "forge"))
                .ThenByDescending(c => File.GetLastWriteTime(c))
                .First();
            // Relative to the server folder, so HasServerJar can combine it with Dir. Any
            // file-system error gives an empty result.
            return Path.GetRelativePath(dir, best);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Case-insensitive; true when any key appears anywhere in the name, false when no keys are
    /// passed.
    /// </summary>
    internal static bool ContainsAny(string file, params string[] keys)
        => keys.Any(k => file.Contains(k, System.StringComparison.OrdinalIgnoreCase));
}
