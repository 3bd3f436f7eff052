/*
 * Talks to the Modrinth HTTP API through one shared client. SearchAsync finds projects,
 * GetVersionsAsync lists the downloadable versions of one project, and DownloadAsync saves a
 * chosen version into a server folder. Both queries build their loader filter from LoadersFor, so
 * a server type maps to the same platform names in search and in version lookup, and a non-blank
 * game version narrows both. JSON is read with tolerant property lookups, so absent fields come
 * back as empty strings or zero instead of throwing.
 */
using System.Net.Http;
using System.Text.Json;
using MCStudio.Models;

namespace MCStudio.Services;

/// <summary>
/// One downloadable version reduced to a single file, with its game versions and loaders flattened
/// into comma-separated text.
/// </summary>
public sealed class ModVersionResult
{
    public string VersionId { get; set; } = "";
    public string VersionNumber { get; set; } = "";
    public string Name { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string GameVersions { get; set; } = "";
    public string Loaders { get; set; } = "";
}

public static class ModrinthService
{
    /// <summary>
    /// One client serves every call, so all requests share its 30 second timeout and its default
    /// headers.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Read on each access, so the environment variable can point all three calls at another API
    /// root; when it is unset the public API is used.
    /// </summary>
    private static string ApiRoot => Environment.GetEnvironmentVariable("MODRINTH_API_URL") ?? "https://api.modrinth.com";

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MCStudio/1.0 (local Minecraft server manager)");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>
    /// Paper and Purpur list several platform names so that plugins published for any of them
    /// match. Kinds not listed return an empty array, which drops the loader filter from both
    /// queries.
    /// </summary>
    public static string[] LoadersFor(ServerTypeInfo type) => type.Kind switch
    {
        ServerKind.Fabric => ["fabric"],
        ServerKind.Forge => ["forge"],
        ServerKind.NeoForge => ["neoforge"],
        ServerKind.Paper => ["paper", "spigot", "bukkit"],
        ServerKind.Purpur => ["purpur", "paper", "spigot"],
        ServerKind.Spigot => ["spigot", "bukkit"],
        _ => [],
    };

    public static async Task<List<ModSearchResult>> SearchAsync(string query, ServerTypeInfo type, string gameVersion, int limit = 20, CancellationToken token = default)
    {
        // Plugin platforms search plugins, and every other type searches mods.
        var projectType = type.UsesPlugins ? "plugin" : "mod";
        var loaders = LoadersFor(type);
        // Each facet is its own bracketed group; the loaders share one group so any of them
        // matches, while the groups together must all hold. For Fabric on 1.20.1 this gives
        // [["project_type:mod"],["categories:fabric"],["versions:1.20.1"]].
        var facets = new List<string> { $"[\"project_type:{projectType}\"]" };
        if (loaders.Length > 0)
            facets.Add("[" + string.Join(",", loaders.Select(l => $"\"categories:{l}\"")) + "]");
        if (!string.IsNullOrWhiteSpace(gameVersion))
            facets.Add($"[\"versions:{gameVersion}\"]");

        var url = $"{ApiRoot}/v2/search" +
            $"?query={Uri.EscapeDataString(query ?? "")}&limit={limit}&index=relevance" +
            $"&facets={Uri.EscapeDataString("[" + string.Join(",", facets) + "]")}";
        var json = await Http.GetStringAsync(url, token);
        using var doc = JsonDocument.Parse(json);
        var list = new List<ModSearchResult>();
        // A response without hits yields an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("hits", out var hits)) return list;
        foreach (var hit in hits.EnumerateArray())
        {
            list.Add(new ModSearchResult
            {
                ProjectId = hit.TryGetProperty("project_id", out var id) ? id.GetString() ?? "" : "",
                Slug = hit.TryGetProperty("slug", out var slug) ? slug.GetString() ?? "" : "",
                Title = hit.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                Description = hit.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                IconUrl = hit.TryGetProperty("icon_url", out var ic) ? ic.GetString() ?? "" : "",
                Downloads = hit.TryGetProperty("downloads", out var dl) ? dl.GetInt64() : 0,
                Author = hit.TryGetProperty("author", out var au) ? au.GetString() ?? "" : "",
            });
        }
        return list;
    }

    public static async Task<List<ModVersionResult>> GetVersionsAsync(string projectId, ServerTypeInfo type, string gameVersion, CancellationToken token = default)
    {
        var loaders = LoadersFor(type);
        var parameters = new List<string>();
        // Unlike search, the version endpoint takes loaders and game_versions as separate
        // URL-escaped JSON array parameters.
        if (loaders.Length > 0)
            parameters.Add("loaders=" + Uri.EscapeDataString("[" + string.Join(",", loaders.Select(l => $"\"{l}\"")) + "]"));
        if (!string.IsNullOrWhiteSpace(gameVersion))
            parameters.Add("game_versions=" + Uri.EscapeDataString($"[\"{gameVersion}\"]"));
        var url = $"{ApiRoot}/v2/project/{projectId}/version" +
                  (parameters.Count > 0 ? "?" + string.Join("&", parameters) : "");
        var json = await Http.GetStringAsync(url, token);
        using var doc = JsonDocument.Parse(json);
        var list = new List<ModVersionResult>();
        foreach (var version in doc.RootElement.EnumerateArray())
        {
            var downloadUrl = "";
            var fileName = "";
            long size = 0;
            if (version.TryGetProperty("files", out var files))
            {
                // Takes the file flagged primary; if none is flagged, the first file in the array
                // stays chosen because ??= sets it only once.
                JsonElement? chosen = null;
                foreach (var file in files.EnumerateArray())
                {
                    if (file.TryGetProperty("primary", out var primary) && primary.GetBoolean()) { chosen = file; break; }
                    chosen ??= file; // fallback: first file
                }
                if (chosen is { } c)
                {
                    downloadUrl = c.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                    fileName = c.TryGetProperty("filename", out var fn) ? fn.GetString() ?? "" : "";
                    size = c.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
                }
            }
            // Versions with no usable file URL are dropped, so every returned entry carries a URL
            // DownloadAsync can fetch.
            if (string.IsNullOrWhiteSpace(downloadUrl)) continue;
            list.Add(new ModVersionResult
            {
                VersionId = version.TryGetProperty("id", out var vid) ? vid.GetString() ?? "" : "",
                VersionNumber = version.TryGetProperty("version_number", out var vn) ? vn.GetString() ?? "" : "",
                Name = version.TryGetProperty("name", out var vname) ? vname.GetString() ?? "" : "",
                DownloadUrl = downloadUrl,
                FileName = fileName,
                Size = size,
                GameVersions = version.TryGetProperty("game_versions", out var gv)
                    ? string.Join(", ", gv.EnumerateArray().Select(x => x.GetString())) : "",
                Loaders = version.TryGetProperty("loaders", out var lo)
                    ? string.Join(", ", lo.EnumerateArray().Select(x => x.GetString())) : "",
            });
        }
        return list;
    }

    public static async Task<string> DownloadAsync(ModVersionResult version, string targetDir, IProgress<double>? progress = null, CancellationToken token = default)
    {
        Directory.CreateDirectory(targetDir);
        // Path.GetFileName strips any directory part, either from the API's filename or, when that
        // is blank, from the URL path.
        var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(version.FileName)
            ? new Uri(version.DownloadUrl).AbsolutePath : version.FileName);
        if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
            throw new InvalidDataException($"Invalid download file name: {version.FileName}");
        var target = Path.Combine(targetDir, fileName);
        var baseFull = Path.GetFullPath(targetDir);
        var targetFull = Path.GetFullPath(target);
        // Rejects a name whose resolved parent directory differs from targetDir, compared without
        // trailing separators and ignoring case, so the file can only land directly inside the
        // target folder.
        if (!string.Equals(Path.GetDirectoryName(targetFull)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                baseFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Invalid download file name: {version.FileName}");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // instead of being buffered whole.
        using var response = await Http.GetAsync(version.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // Falls back to the size reported by the API when the server sends no Content-Length; if
        // both are zero, no progress is reported.
        var total = response.Content.Headers.ContentLength ?? version.Size;
        await using var source = await response.Content.ReadAsStreamAsync(token);
        // Data goes to a .downloading file first, so a cancelled or broken transfer never leaves a
        // partial jar under the name the server loads.
        var tmp = target + ".downloading";
        await using var targetStream = File.Create(tmp);
        var buffer = new byte[81920];
        long read = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, token)) > 0)
        {
            await targetStream.WriteAsync(buffer.AsMemory(0, count), token);
            read += count;
            // Progress is a percentage, so 500,000 of 2,000,000 bytes reports 25.
            if (total > 0) progress?.Report(read * 100.0 / total);
        }
        // Closes the temporary file before the move so its handle is released; the later await
        // using dispose then has nothing left to do.
        await targetStream.DisposeAsync();
        // Overwrite is on, so a jar already present under the same name is replaced.
        File.Move(tmp, target, true);
        return target;
    }
}
