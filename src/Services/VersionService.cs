/*
 * Provides the game version list and the server download URL for a version, read from the version
 * manifest and each version's metadata. LoadManifestAsync resolves the manifest from an in-memory
 * copy, then a disk cache under the app directory younger than six hours, then the network,
 * writing fresh results back to disk. GetVersionsAsync filters and sorts that list;
 * GetServerUrlAsync finds a version's metadata URL in it and memoizes each resolved download
 * address per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using MCStudio.Models;

namespace MCStudio.Services;

public class VersionService
{
    /// <summary>
    /// The VERSION_MANIFEST_URL environment variable, when set, replaces the built-in manifest
    /// address.
    /// </summary>
    private static string ManifestUrl => Environment.GetEnvironmentVariable("VERSION_MANIFEST_URL") ?? "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(35) };
    /// <summary>
    /// Once filled, this instance never reloads the manifest; the six-hour age only applies when
    /// the disk cache is read.
    /// </summary>
    private VersionManifestCache? _cache;
    private static readonly TimeSpan CacheAge = TimeSpan.FromHours(6);

    private static string CachePath => Path.Combine(ConfigStore.AppDir, "versions.json");

    public async Task<List<VersionEntry>> GetVersionsAsync(bool includeSnapshots)
    {
        var manifest = await LoadManifestAsync();
        var items = includeSnapshots ? manifest.Versions
                                     : manifest.Versions.Where(v => v.Type == "release");
        // Newest first; entries with no parsable releaseTime hold DateTime.MinValue and sort last.
        return items.OrderByDescending(v => v.ReleaseTime).ToList();
    }

    /// <summary>6 小时内的缓存直接用，否则重新下载</summary>
    async Task<VersionManifestCache> LoadManifestAsync()
    {
        if (_cache != null) return _cache;

        if (File.Exists(CachePath))
        {
            try
            {
                var cached = JsonSerializer.Deserialize<VersionManifestCache>(File.ReadAllText(CachePath));
                // An empty cache or one older than CacheAge is ignored. Example: fetched at 08:00
                // local time, reused until 14:00. A corrupt file falls through to a download.
                if (cached != null && cached.Versions.Count > 0 && DateTime.Now - cached.FetchedAt < CacheAge)
                    return _cache = cached;
            }
            catch { }
        }

        // Network and JSON errors propagate to the caller, and an entry missing id, type or url
        // makes GetProperty throw.
        string json = await _http.GetStringAsync(ManifestUrl);
        using var doc = JsonDocument.Parse(json);
        var manifest = new VersionManifestCache { FetchedAt = DateTime.Now };
        foreach (var el in doc.RootElement.GetProperty("versions").EnumerateArray())
        {
            manifest.Versions.Add(new VersionEntry
            {
                Id = el.GetProperty("id").GetString() ?? "",
                Type = el.GetProperty("type").GetString() ?? "release",
                Url = el.GetProperty("url").GetString() ?? "",
                ReleaseTime = el.TryGetProperty("releaseTime", out var t) && t.TryGetDateTime(out var d) ? d : DateTime.MinValue,
            });
        }
        // A failed cache write is ignored; the in-memory copy still serves this instance.
        try { File.WriteAllText(CachePath, JsonSerializer.Serialize(manifest)); } catch { }
        return _cache = manifest;
    }

    /// <summary>
    /// Maps version id to resolved download URL for the lifetime of the instance; only successful
    /// lookups are stored.
    /// </summary>
    private readonly Dictionary<string, string> _serverUrls = new();

    public async Task<string> GetServerUrlAsync(string versionId)
    {
        if (_serverUrls.TryGetValue(versionId, out var cached)) return cached;
        var manifest = await LoadManifestAsync();
        // An id absent from the manifest throws before any metadata is requested.
        var version = manifest.Versions.FirstOrDefault(v => v.Id == versionId)
                      ?? throw new InvalidOperationException("找不到版本 " + versionId);
        string meta = await _http.GetStringAsync(version.Url);
        using var doc = JsonDocument.Parse(meta);
        if (!doc.RootElement.TryGetProperty("downloads", out var downloads) ||
            !downloads.TryGetProperty("server", out var server) ||
            !server.TryGetProperty("url", out var urlEl))
            throw new InvalidOperationException("版本 " + versionId + " 没有官方服务端下载地址");
        string url = urlEl.GetString() ?? throw new InvalidOperationException("下载地址为空");
        _serverUrls[versionId] = url;
        return url;
    }
}
