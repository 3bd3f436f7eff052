// A local stand-in for the web services the app calls: the game's version manifest, the Purpur API
// and the Modrinth API. It is NOT the real services. It answers only the requests the app makes,
// from the small JSON files in its catalogue folder, and every URL it hands out points back at it.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebServices;

/// <summary>
/// Only the fields the app reads are kept: versions carry an id, type and release time, and mod
/// files carry their text content in place of real file bytes.
/// </summary>
record GameVersion(string Id, string Type, [property: JsonPropertyName("releaseTime")] DateTimeOffset ReleaseTime);
record ModFile(string Filename, bool Primary, string Content);
record ModVersion(string Id, string Name, string VersionNumber, string[] GameVersions, string[] Loaders, ModFile[] Files);
record ModProject(string Id, string Slug, string Title, string Author, string Description, long Downloads,
                  string ProjectType, string[] Categories, ModVersion[] Versions);
readonly record struct Reply(int Status, byte[] Body, string ContentType);

/// <summary>Serves the catalogue on http://127.0.0.1:{port}; port 0 picks a free one.</summary>
public sealed class WebServicesStandIn : IDisposable
{
    static readonly JsonSerializerOptions ReadOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    static readonly JsonSerializerOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly string[] FacetKeys = ["project_type", "categories", "versions"];

    readonly HttpListener _listener = new();
    readonly string _catalogueDir;
    readonly List<GameVersion> _versions;
    readonly Dictionary<string, string[]> _purpurBuilds;
    readonly List<ModProject> _projects;

    public string BaseUrl { get; }
    /// <summary>The value for VERSION_MANIFEST_URL; PURPUR_API_URL and MODRINTH_API_URL are BaseUrl.</summary>
    public string ManifestUrl => BaseUrl + "/mc/game/version_manifest_v2.json";

    public WebServicesStandIn(string catalogueDir, int port = 0)
    {
        _catalogueDir = Path.GetFullPath(catalogueDir);
        _versions = Load<List<GameVersion>>("versions.json");
        _purpurBuilds = Load<Dictionary<string, string[]>>("purpur.json");
        _projects = Load<List<ModProject>>("modrinth.json");
        BaseUrl = $"http://127.0.0.1:{(port > 0 ? port : FreePort())}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose() => _listener.Close();

    T Load<T>(string name)
        => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(_catalogueDir, name)), ReadOptions)
           ?? throw new InvalidDataException(name + " is empty");

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        Reply reply;
        try
        {
            var seg = ctx.Request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var q = ctx.Request.QueryString;
            reply = ctx.Request.HttpMethod is not ("GET" or "HEAD") ? Error(405, "only GET is served") : seg switch
            {
                ["mc", "game", "version_manifest_v2.json"] => Json(Manifest()),
                ["mc", "game", var id, "meta.json"] => VersionMeta(id),
                ["mc", "game", var id, "server.jar"] => _versions.Any(v => v.Id == id) ? Jar(ServerJar(id)) : Error(404, "no such version"),
                ["v2", "purpur", var mc] => PurpurVersion(mc),
                ["v2", "purpur", var mc, var build, "download"] =>
                    _purpurBuilds.TryGetValue(mc, out var builds) && builds.Contains(build) ? Jar(ServerJar($"purpur {mc} build {build}")) : Error(404, "no such build"),
                ["v2", "search"] => Search(q),
                ["v2", "project", var id, "version"] => ProjectVersions(id, q),
                ["data", var pid, "versions", var vid, var file] => ModFileBytes(pid, vid, file),
                _ => Error(404, "not found"),
            };
        }
        catch (Exception ex) { reply = Error(500, ex.Message); }

        ctx.Response.StatusCode = reply.Status;
        ctx.Response.ContentType = reply.ContentType;
        ctx.Response.ContentLength64 = reply.Body.Length;
        if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(reply.Body);
        ctx.Response.Close();
    }

    static Reply Json(object value, int status = 200) => new(status, JsonSerializer.SerializeToUtf8Bytes(value, WriteOptions), "application/json");
    static Reply Error(int status, string message) => Json(new { error = message }, status);
    static Reply Jar(byte[] body) => new(200, body, "application/java-archive");
    static string Esc(string s) => Uri.EscapeDataString(s);

    // ---------- version manifest ----------
    object Manifest() => new
    {
        versions = _versions.Select(v => new { id = v.Id, type = v.Type, url = $"{BaseUrl}/mc/game/{Esc(v.Id)}/meta.json", releaseTime = v.ReleaseTime }),
    };

    /// <summary>
    /// The real version metadata also gives a sha1 and size for the server download, along with
    /// client, library and asset entries; here downloads.server has only a url.
    /// </summary>
    Reply VersionMeta(string id) => _versions.FirstOrDefault(v => v.Id == id) is { } v
        ? Json(new { id = v.Id, type = v.Type, releaseTime = v.ReleaseTime, downloads = new { server = new { url = $"{BaseUrl}/mc/game/{Esc(v.Id)}/server.jar" } } })
        : Error(404, "no such version");

    /// <summary>The game-server stand-in's jar when it has been built (looked up on every request), else a placeholder.</summary>
    byte[] ServerJar(string label)
    {
        var jar = new[] { _catalogueDir, AppContext.BaseDirectory }.SelectMany(Ancestors)
            .Select(d => Path.Combine(d, "stubs", "game-server", "out", "server.jar")).FirstOrDefault(File.Exists);
        // Until the game-server stub has been built, every server or Purpur download is this short
        // text file, not a runnable jar as from the real services.
        return jar != null ? File.ReadAllBytes(jar)
            : Encoding.UTF8.GetBytes($"placeholder server jar for {label}; build stubs/game-server for a runnable one\n");
    }

    static IEnumerable<string> Ancestors(string dir)
    {
        for (var d = new DirectoryInfo(dir); d != null; d = d.Parent) yield return d.FullName;
    }

    // ---------- Purpur ----------
    Reply PurpurVersion(string mc) => _purpurBuilds.TryGetValue(mc, out var builds) && builds.Length > 0
        ? Json(new { project = "purpur", version = mc, builds = new { latest = builds[^1], all = builds } })
        : Error(404, "no builds for " + mc);

    // ---------- Modrinth ----------
    Reply Search(NameValueCollection q)
    {
        string[][] facets;
        try { facets = JsonSerializer.Deserialize<string[][]>(q["facets"] ?? "[]") ?? []; }
        catch (JsonException) { return Error(400, "facets must be a JSON array of arrays of \"key:value\" strings"); }
        // Only these three facet keys are accepted; other keys the real Modrinth search takes,
        // such as client_side or license, get a 400 here.
        var bad = facets.SelectMany(f => f).FirstOrDefault(f => !f.Contains(':') || !FacetKeys.Contains(f[..f.IndexOf(':')]));
        if (bad != null) return Error(400, "unsupported facet " + bad);
        // Unlike the real search, the offset and index parameters are ignored: results always
        // start at the first match and are sorted by downloads, not by relevance.
        int limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 0, 100) : 10;
        var words = (q["query"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Words must all occur in the title, slug or description; facet groups are ANDed, the
        // values inside a group ORed. Most downloaded first.
        var matches = _projects
            .Where(p => words.All(w => $"{p.Title} {p.Slug} {p.Description}".Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Where(p => facets.All(group => group.Any(f => FacetMatches(p, f))))
            .OrderByDescending(p => p.Downloads).ToList();
        var hits = matches.Take(limit).Select(p => new
        {
            project_id = p.Id, slug = p.Slug, title = p.Title, description = p.Description,
            icon_url = (string?)null, downloads = p.Downloads, author = p.Author,
        });
        // Offset is always reported as 0.
        return Json(new { hits, offset = 0, limit, total_hits = matches.Count });
    }

    /// <summary>Categories include the loaders of any version, as on the real search.</summary>
    static bool FacetMatches(ModProject p, string facet)
    {
        string key = facet[..facet.IndexOf(':')], value = facet[(facet.IndexOf(':') + 1)..];
        return key switch
        {
            "project_type" => p.ProjectType == value,
            "categories" => p.Categories.Contains(value) || p.Versions.Any(v => v.Loaders.Contains(value)),
            _ => p.Versions.Any(v => v.GameVersions.Contains(value)),
        };
    }

    ModProject? FindProject(string idOrSlug) => _projects.FirstOrDefault(p => p.Id == idOrSlug || p.Slug == idOrSlug);

    Reply ProjectVersions(string idOrSlug, NameValueCollection q)
    {
        if (FindProject(idOrSlug) is not { } p) return Error(404, "no such project");
        string[]? loaders, gameVersions;
        try
        {
            loaders = q["loaders"] is { } lo ? JsonSerializer.Deserialize<string[]>(lo) : null;
            gameVersions = q["game_versions"] is { } gv ? JsonSerializer.Deserialize<string[]>(gv) : null;
        }
        catch (JsonException) { return Error(400, "loaders and game_versions must be JSON arrays of strings"); }

        // File entries have no hashes, which real Modrinth version files include.
        var list = p.Versions
            .Where(v => loaders == null || v.Loaders.Intersect(loaders).Any())
            .Where(v => gameVersions == null || v.GameVersions.Intersect(gameVersions).Any())
            .Select(v => new
            {
                id = v.Id, project_id = p.Id, name = v.Name, version_number = v.VersionNumber,
                game_versions = v.GameVersions, loaders = v.Loaders,
                files = v.Files.Select(f => new
                {
                    url = $"{BaseUrl}/data/{Esc(p.Id)}/versions/{Esc(v.Id)}/{Esc(f.Filename)}",
                    filename = f.Filename, size = Encoding.UTF8.GetByteCount(f.Content), primary = f.Primary,
                }),
            });
        return Json(list);
    }

    Reply ModFileBytes(string projectId, string versionId, string fileName)
    {
        var file = _projects.FirstOrDefault(p => p.Id == projectId)?.Versions.FirstOrDefault(v => v.Id == versionId)
            ?.Files.FirstOrDefault(f => f.Filename == fileName);
        return file != null ? Jar(Encoding.UTF8.GetBytes(file.Content)) : Error(404, "no such file");
    }
}
