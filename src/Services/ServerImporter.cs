/*
 * Finds directories that look like game servers and turns one into a saved profile. Scan gathers a
 * root and its subfolders, filters them with LooksLikeServer, and builds ImportCandidate rows from
 * ServerTypeDetector plus server.properties values. Import builds a ServerProfile from the
 * detector result, then lets the properties file overwrite fields. SuggestMemory supplies the
 * default heap size for imported profiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MCStudio.Services;

public sealed class ImportCandidate
{
    public string Dir { get; set; } = "";
    public string Name { get; set; } = "";
    public string KindLabel { get; set; } = "";
    public string Version { get; set; } = "";
    public int Port { get; set; }
    public bool HasWorld { get; set; }
    public string LevelName { get; set; } = "world";
}

/// <summary>
/// 导入外部服务端，或在选定目录树里批量扫描服务器。
/// </summary>
public static class ServerImporter
{
    /// <summary>
    /// 判断一个目录是否像是服务端。满足以下之一即可：
    /// 1. 有 server.properties
    /// 2. 有 jar 且（有世界文件 或 有 libraries 目录）
    /// </summary>
    public static bool LooksLikeServer(string dir)
    {
        if (!Directory.Exists(dir)) return false;
        bool hasProps = File.Exists(Path.Combine(dir, "server.properties"));
        bool hasJar;
        // A folder the user may not read is no server to import, so a scan skips it.
        try { hasJar = Directory.EnumerateFiles(dir, "*.jar").Any(); }
        catch (UnauthorizedAccessException) { return false; }
        // Only a folder literally named world, or level.dat in the directory itself, counts here,
        // whatever level-name the properties set.
        bool hasWorld = Directory.Exists(Path.Combine(dir, "world")) ||
                        File.Exists(Path.Combine(dir, "level.dat"));
        return hasProps || (hasJar && hasWorld) || (hasJar && Directory.Exists(Path.Combine(dir, "libraries")));
    }

    /// <summary>
    /// 在目录树里查找所有服务端。depth=2 表示这一层和再下一层子目录。
    /// </summary>
    public static List<ImportCandidate> Scan(string root, int maxDepth = 2)
    {
        var found = new List<ImportCandidate>();
        if (!Directory.Exists(root)) return found;

        // The root itself is a candidate, so pointing the scan straight at a server folder finds
        // it.
        var all = new List<string> { root };
        try
        {
            all.AddRange(Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly));
            // Any maxDepth above 1 adds grandchildren only and nothing deeper, so 3 behaves like
            // 2; 1 or less stops at direct children.
            if (maxDepth > 1)
                foreach (var sub in Directory.GetDirectories(root))
                    try { all.AddRange(Directory.GetDirectories(sub)); } catch { }
        }
        catch { }

        foreach (var path in all.Distinct())
        {
            if (!LooksLikeServer(path)) continue;

            var info  = ServerTypeDetector.Detect(path);
            var props = ServerPropertiesDocument.Load(Path.Combine(path, "server.properties"));
            // When the properties lack level-name or server-port, world and 25565 fill in.
            string level = props.Get("level-name", "world");

            found.Add(new ImportCandidate
            {
                Dir = path,
                Name = new DirectoryInfo(path).Name,
                KindLabel = info.Label,
                Version = info.Version,
                Port = props.GetInt("server-port", 25565),
                HasWorld = Directory.Exists(Path.Combine(path, level)),
                LevelName = level,
            });
        }

        // Candidates with an existing world come first, then alphabetically by folder name.
        return found.OrderByDescending(c => c.HasWorld).ThenBy(c => c.Name).ToList();
    }

    public static Models.ServerProfile Import(string dir)
    {
        var info = ServerTypeDetector.Detect(dir);

        var profile = new Models.ServerProfile
        {
            Name = new DirectoryInfo(dir).Name,
            Dir = dir,
            Version = info.Version,
            Kind = info.Kind.ToString(),
            MainJar = info.MainJar,
            ArgsFile = info.ArgsFile,
            Created = true,
            Imported = true,
            MemoryMb = SuggestMemory(),
        };

        string propsPath = Path.Combine(dir, "server.properties");
        // Applied after the detector values, so whatever ApplyTo writes wins; without the file the
        // profile keeps its defaults such as port 25565.
        if (File.Exists(propsPath))
            ServerPropertiesDocument.Load(propsPath).ApplyTo(profile);

        return profile;
    }

    /// <summary>建议内存 = 总内存的 1/3，限制在 2–8 GB 之间</summary>
    public static int SuggestMemory()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            // Example: 16384 MB gives 16384/3 = 5461 MB, inside the range; 4096 MB gives 1365,
            // raised to 2048; 32768 MB gives 10922, capped at 8192. Any exception falls back to
            // 4096.
            int totalMb = (int)(info.TotalAvailableMemoryBytes / 1024 / 1024);
            return System.Math.Clamp(totalMb / 3, 2048, 8192);
        }
        catch { return 4096; }
    }
}
