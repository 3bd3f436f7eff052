using System.IO.Compression;

namespace MCStudio.Services;

/// <summary>backups/ 里的一份世界备份。</summary>
public sealed class BackupEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime Created { get; set; }
    /// <summary>Same format as the mods list, e.g. "512 KB" or "1.5 MB".</summary>
    public string SizeText => new ContentFile { SizeBytes = SizeBytes }.SizeText;
}

/// <summary>把世界目录打包到 服务器目录/backups/，按份数清理旧备份。</summary>
public static class BackupService
{
    public static string BackupDir(string serverDir) => Path.Combine(serverDir, "backups");

    public static Task<BackupEntry> CreateAsync(string serverDir, string levelName, IProgress<double>? progress = null)
        => Task.Run(() =>
        {
            var world = Path.Combine(serverDir, levelName);
            var dir = Directory.CreateDirectory(BackupDir(serverDir)).FullName;
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var dest = Path.Combine(dir, $"{levelName}-{stamp}.zip");
            // Two backups in the same second get a counter instead of overwriting each other.
            for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(dir, $"{levelName}-{stamp}-{n}.zip");

            // session.lock is held open by a running server and is useless in a backup.
            var files = Directory.GetFiles(world, "*", SearchOption.AllDirectories)
                .Where(f => !Path.GetFileName(f).Equals("session.lock", StringComparison.OrdinalIgnoreCase))
                .ToList();
            progress?.Report(0);
            using (var zip = ZipFile.Open(dest, ZipArchiveMode.Create))
            {
                for (int i = 0; i < files.Count; i++)
                {
                    // Entries keep the world folder's name, so unpacking restores the folder.
                    var entry = zip.CreateEntry(Path.Combine(levelName, Path.GetRelativePath(world, files[i])).Replace('\\', '/'));
                    // FileShare.ReadWrite lets the zip read region files the server still has open.
                    using (var src = new FileStream(files[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var dst = entry.Open())
                        src.CopyTo(dst);
                    progress?.Report((i + 1) * 100.0 / files.Count);
                }
            }
            progress?.Report(100);
            return ToEntry(new FileInfo(dest));
        });

    /// <summary>
    /// Only the zips directly in backups/ count, so backups/players (player exports) is never
    /// touched. Returns how many were deleted.
    /// </summary>
    public static int Prune(string serverDir, int keep)
    {
        var old = List(serverDir).Skip(keep).ToList();
        foreach (var b in old) File.Delete(b.Path);
        return old.Count;
    }

    /// <summary>最新的在前。</summary>
    public static List<BackupEntry> List(string serverDir)
    {
        var dir = BackupDir(serverDir);
        if (!Directory.Exists(dir)) return new List<BackupEntry>();
        return new DirectoryInfo(dir).GetFiles("*.zip")
            .OrderByDescending(f => f.LastWriteTime).ThenByDescending(f => f.Name, StringComparer.Ordinal)
            .Select(ToEntry)
            .ToList();
    }

    static BackupEntry ToEntry(FileInfo f)
        => new() { Name = f.Name, Path = f.FullName, SizeBytes = f.Length, Created = f.LastWriteTime };
}
