/*
 * Manages the jar files in a server's mods or plugins folder. FolderName picks the folder from the
 * server type, List reads it into ContentFile rows, and Toggle and Delete act on those rows by
 * renaming or removing files. Enabled state lives only in the file name, so a row's Path goes
 * stale after Toggle, and callers must use the returned path or list again.
 */
using MCStudio.Models;

namespace MCStudio.Services;

public sealed class ContentFile
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Enabled { get; set; }
    public long SizeBytes { get; set; }
    public DateTime Modified { get; set; }
    public string SizeText =>
        SizeBytes < 1024 * 1024 ? $"{Math.Max(1, SizeBytes / 1024)} KB" : $"{SizeBytes / 1024.0 / 1024.0:0.0} MB";
    public string StatusText => Enabled ? "已启用" : "已禁用";
}

public static class ContentFileService
{
    /// <summary>The folder managed here: mods for mod loaders, plugins for plugin platforms.</summary>
    public static string FolderName(ServerTypeInfo type, ServerProfile profile)
    {
        // Type flags win, and only a type that uses neither falls back to the profile's Imported
        // flag.
        if (type.UsesMods) return "mods";
        if (type.UsesPlugins) return "plugins";
        return profile.Imported ? "mods" : "plugins";
    }

    public static string FolderPath(string serverDir, ServerTypeInfo type, ServerProfile profile)
        => Path.Combine(serverDir, FolderName(type, profile));

    public static List<ContentFile> List(string folder)
    {
        if (!Directory.Exists(folder)) return new List<ContentFile>();
        // A missing folder gives an empty list, and suffix matching is case-insensitive. Rows come
        // newest first, and Enabled comes from Extension, which is only the last suffix, so
        // a.jar.disabled reads as disabled.
        return Directory.GetFiles(folder)
            .Where(f => f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new ContentFile
            {
                Name = f.Name,
                Path = f.FullName,
                Enabled = f.Extension.Equals(".jar", StringComparison.OrdinalIgnoreCase),
                SizeBytes = f.Length,
                Modified = f.LastWriteTime,
            })
            .ToList();
    }

    /// <summary>Enable = .jar, disable = .jar.disabled. Returns the new path.</summary>
    public static string Toggle(ContentFile file)
    {
        // Disabling appends the suffix, and enabling cuts the last nine characters, turning
        // a.jar.disabled back into a.jar.
        var newPath = file.Enabled ? file.Path + ".disabled" : file.Path[..^".disabled".Length];
        File.Move(file.Path, newPath);
        return newPath;
    }

    public static void Delete(ContentFile file)
    {
        if (File.Exists(file.Path)) File.Delete(file.Path);
    }
}
