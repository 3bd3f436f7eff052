/*
 * Asks the Purpur build API for the newest build of a Minecraft version and turns it into a
 * download address. The API root comes from the PURPUR_API_URL environment variable when set, and
 * is read again on every call. All requests share one client with a five-minute timeout and a
 * fixed User-Agent.
 */
using System.Net.Http;

namespace MCStudio.Services;

/// <summary>查询 Purpur 构建信息。公共 API，需要网络。</summary>
public static class PurpurService
{
    private static readonly HttpClient Http = CreateClient();
    private static string ApiRoot => Environment.GetEnvironmentVariable("PURPUR_API_URL") ?? "https://api.purpurmc.org";

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("MCStudio/1.3 (local Minecraft server manager)");
        return c;
    }

    /// <summary>返回指定 MC 版本的最新构建下载地址；该版本暂无构建则返回 null。</summary>
    public static async Task<string?> GetLatestDownloadUrlAsync(string minecraftVersion, CancellationToken token = default)
    {
        // Any failure ends in null rather than an exception: a non-success status, a timeout, a
        // cancelled token, a missing builds.latest, or a latest that is not a string.
        try
        {
            string json = await Http.GetStringAsync($"{ApiRoot}/v2/purpur/{Uri.EscapeDataString(minecraftVersion)}", token);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("builds", out var builds)) return null;
            if (!builds.TryGetProperty("latest", out var latest)) return null;
            string? build = latest.GetString();
            if (string.IsNullOrWhiteSpace(build)) return null;
            return $"{ApiRoot}/v2/purpur/{Uri.EscapeDataString(minecraftVersion)}/{build}/download";
        }
        catch { return null; }
    }

    /// <summary>
    /// Each check makes a full request; nothing is cached between calls.
    /// </summary>
    public static async Task<bool> IsAvailableAsync(string minecraftVersion, CancellationToken token = default)
        => await GetLatestDownloadUrlAsync(minecraftVersion, token) != null;
}
