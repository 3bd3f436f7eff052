/*
 * Tests the version, server download, Purpur and Modrinth services against a local HTTP server
 * that the fixture starts once for the class and whose URLs it puts into environment variables.
 * Tests that must fetch the manifest call FreshVersions, which deletes the versions.json cache
 * first, while one test writes that cache itself to see it read. Downloads are checked by bytes,
 * by size, by progress reports and by the file names left in a fresh temp folder. The last test
 * uses a raw TcpListener in place of the fixture's server to send a cut-off reply.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MCStudio.Models;
using MCStudio.Services;
using WebServices;
using Xunit;

namespace Tests;

/// <summary>Starts the web-services stand-in once and points the three service variables at it.</summary>
public sealed class WebServicesFixture : IDisposable
{
    public WebServicesStandIn StandIn { get; } =
        new(Path.Combine(TestSupport.RepoRoot, "stubs", "web-services", "catalogue"), 0);

    /// <summary>
    /// The variables are set here, before any test of the class runs, so the services in the tests
    /// find the manifest, Purpur and Modrinth URLs. Purpur and Modrinth share the one base URL.
    /// </summary>
    public WebServicesFixture()
    {
        Environment.SetEnvironmentVariable("VERSION_MANIFEST_URL", StandIn.ManifestUrl);
        Environment.SetEnvironmentVariable("PURPUR_API_URL", StandIn.BaseUrl);
        Environment.SetEnvironmentVariable("MODRINTH_API_URL", StandIn.BaseUrl);
    }

    /// <summary>
    /// xUnit calls this after the last test of the class, which stops the server.
    /// </summary>
    public void Dispose() => StandIn.Dispose();
}

/// <summary>
/// Version list, server download, Purpur and Modrinth against the stand-in. All in one class, so the
/// tests run one after another and never race on the shared versions.json cache.
/// </summary>
public class WebServicesTests(WebServicesFixture fx) : IClassFixture<WebServicesFixture>
{
    /// <summary>
    /// ConfigStore.AppDir sits under the temp folder that TestSupport.Init sets as XDG_CONFIG_HOME,
    /// so deleting or writing this file leaves the user's own cache alone.
    /// </summary>
    static string CachePath => Path.Combine(ConfigStore.AppDir, "versions.json");

    /// <summary>A service that has to fetch the manifest, because no cache file is left.</summary>
    static VersionService FreshVersions()
    {
        File.Delete(CachePath);
        return new VersionService();
    }

    /// <summary>
    /// Reused by the Modrinth version tests so that they all query with the Fabric loader.
    /// </summary>
    static readonly ServerTypeInfo Fabric = new() { Kind = ServerKind.Fabric };

    // ---------- versions ----------
    [Fact]
    public async Task Versions_ReleasesNewestFirst_SnapshotsOnlyWhenAsked()
    {
        var releases = await FreshVersions().GetVersionsAsync(false);
        // Without snapshots, 25w02a and 24w46a drop out, and the other ids keep the newest-first
        // order of the full list.
        Assert.Equal(["1.21.4", "1.21.3", "1.21.1", "1.20.1"], releases.Select(v => v.Id));
        var all = await new VersionService().GetVersionsAsync(true);
        Assert.Equal(["25w02a", "1.21.4", "24w46a", "1.21.3", "1.21.1", "1.20.1"], all.Select(v => v.Id));
    }

    [Fact]
    public async Task Versions_FreshCacheFileIsUsedInsteadOfTheNetwork()
    {
        // FetchedAt set to now makes the cache fresh. 0.0-cached is not in the served manifest, so
        // a single 0.0-cached result proves the file was used.
        var cache = new VersionManifestCache { FetchedAt = DateTime.Now };
        cache.Versions.Add(new VersionEntry { Id = "0.0-cached", Type = "release" });
        File.WriteAllText(CachePath, JsonSerializer.Serialize(cache));

        var versions = await new VersionService().GetVersionsAsync(false);

        Assert.Equal("0.0-cached", Assert.Single(versions).Id);
    }

    // ---------- server download ----------
    [Fact]
    public async Task Download_WritesTheServerJarWithProgressTo100()
    {
        var url = await FreshVersions().GetServerUrlAsync("1.21.4");
        // The manifest must point downloads back at the local server, so nothing leaves the
        // machine.
        Assert.StartsWith(fx.StandIn.BaseUrl + "/", url);
        var dest = Path.Combine(TestSupport.NewTempDir(), "server.jar");
        var progress = new Collect<DownloadProgress>();

        await new ServerInstaller().DownloadServerAsync(url, dest, progress, CancellationToken.None);

        Assert.Equal(File.ReadAllBytes(TestSupport.StandInJar), File.ReadAllBytes(dest));
        // Collect stores every report before DownloadServerAsync returns, so the last item is the
        // final report.
        Assert.Equal(100, progress.Items[^1].Percent);
        // After a successful download, no .downloading file is left beside the jar.
        Assert.False(File.Exists(dest + ".downloading"));
    }

    [Fact]
    public async Task Download_UnknownVersionThrowsNamingIt()
    {
        // 9.9.9 is not in the manifest, and the error message has to name it.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => FreshVersions().GetServerUrlAsync("9.9.9"));
        Assert.Contains("9.9.9", ex.Message);
    }

    // ---------- Purpur ----------
    [Fact]
    public async Task Purpur_LatestBuildUrl_NullWithoutBuilds()
    {
        Assert.Equal($"{fx.StandIn.BaseUrl}/v2/purpur/1.21.4/2383/download", await PurpurService.GetLatestDownloadUrlAsync("1.21.4"));
        // 1.21.3 has no builds, so the result is null rather than a URL.
        Assert.Null(await PurpurService.GetLatestDownloadUrlAsync("1.21.3"));
    }

    // ---------- Modrinth ----------
    [Fact]
    public async Task Modrinth_SearchHonoursLoaderAndGameVersion()
    {
        static async Task<string[]> Slugs(ServerKind kind, string gameVersion, string query = "")
            => (await ModrinthService.SearchAsync(query, new ServerTypeInfo { Kind = kind }, gameVersion)).Select(r => r.Slug).ToArray();

        // Fabric on 1.21.4 yields only tidy-sort, while on 1.20.1 it yields lantern-lights. Forge
        // with an empty game version yields lantern-lights.
        Assert.Equal(["tidy-sort"], await Slugs(ServerKind.Fabric, "1.21.4"));
        Assert.Equal(["lantern-lights"], await Slugs(ServerKind.Fabric, "1.20.1"));
        Assert.Equal(["lantern-lights"], await Slugs(ServerKind.Forge, ""));
        Assert.Equal(["chat-stamps"], await Slugs(ServerKind.Paper, "1.21.4"));
        // Purpur also finds quiet-spawns, which Paper does not, and the query "mobs" narrows
        // Purpur to quiet-spawns.
        Assert.Equal(["chat-stamps", "quiet-spawns"], await Slugs(ServerKind.Purpur, "1.21.4"));
        Assert.Equal(["quiet-spawns"], await Slugs(ServerKind.Purpur, "1.21.4", "mobs"));
    }

    [Fact]
    public async Task Modrinth_VersionsPickThePrimaryFile()
    {
        var version = Assert.Single(await ModrinthService.GetVersionsAsync("tdysrt01", Fabric, "1.21.4"));
        Assert.Equal("tidy-sort-2.1.0.jar", version.FileName);
        Assert.StartsWith(fx.StandIn.BaseUrl + "/", version.DownloadUrl);
        // The same project has no version for 1.21.1, so the list is empty rather than null.
        Assert.Empty(await ModrinthService.GetVersionsAsync("tdysrt01", Fabric, "1.21.1"));
    }

    [Fact]
    public async Task Modrinth_DownloadStaysInTheModsFolder()
    {
        var version = (await ModrinthService.GetVersionsAsync("tdysrt01", Fabric, "1.21.4"))[0];
        var mods = Path.Combine(TestSupport.NewTempDir(), "mods");

        var path = await ModrinthService.DownloadAsync(version, mods);
        Assert.Equal(Path.Combine(mods, "tidy-sort-2.1.0.jar"), path);
        // The written length must equal version.Size.
        Assert.Equal(version.Size, new FileInfo(path).Length);

        // A path in the name is cut down to its last part; a name that is only ".." is refused.
        var climbing = new ModVersionResult { DownloadUrl = version.DownloadUrl, FileName = "../evil.jar" };
        Assert.Equal(Path.Combine(mods, "evil.jar"), await ModrinthService.DownloadAsync(climbing, mods));
        var parent = new ModVersionResult { DownloadUrl = version.DownloadUrl, FileName = ".." };
        await Assert.ThrowsAsync<InvalidDataException>(() => ModrinthService.DownloadAsync(parent, mods));
    }

    [Fact]
    public async Task Modrinth_DownloadCutOffPartwayLeavesNoJar()
    {
        // A server that promises 100000 bytes and closes after 1000, like a connection lost partway.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = "";
            var buffer = new byte[4096];
            int n;
            while (!request.Contains("\r\n\r\n") && (n = await stream.ReadAsync(buffer)) > 0) request += Encoding.ASCII.GetString(buffer, 0, n);
            // The whole request up to its blank line is read first. Then 1000 bytes are sent
            // against a Content-Length of 100000, and disposing the client closes the connection.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new string('x', 1000)));
        });
        var mods = Path.Combine(TestSupport.NewTempDir(), "mods");
        var version = new ModVersionResult { DownloadUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/cut.jar", FileName = "cut.jar" };

        await Assert.ThrowsAnyAsync<IOException>(() => ModrinthService.DownloadAsync(version, mods));
        // Awaiting the server task makes any error in it fail the test.
        await serve;
        listener.Stop();
        // After the failed download, no partial cut.jar may remain in the mods folder.
        Assert.False(File.Exists(Path.Combine(mods, "cut.jar")));
    }
}
