/*
 * Builds server folders in temporary directories and checks three things. ServerImporter scans a
 * tree and imports a folder. ServerTypeDetector gets the kind and version from a jar's manifest
 * and version.json, from a Forge args file under libraries, or from a lone mods or plugins folder.
 */
using System.IO.Compression;
using MCStudio.Services;
using Xunit;

namespace Tests;

/// <summary>Import and scan of existing server folders, and the detector branches they rest on.</summary>
public class ServerImporterTests
{
    /// <summary>A jar over the detector's 200 KB floor, with a manifest and an optional version.json.</summary>
    static void WriteJar(string path, string manifest, string? versionId = null)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("META-INF/MANIFEST.MF").Open())) w.Write(manifest);
        if (versionId != null)
            using (var w = new StreamWriter(zip.CreateEntry("version.json").Open())) w.Write($"{{\"id\":\"{versionId}\"}}");
        // 250 KB of random bytes, stored without compression, keeps the jar above the size floor.
        // Seed 1 makes the bytes the same on every run.
        var filler = new byte[250 * 1024];
        new Random(1).NextBytes(filler);
        using var s = zip.CreateEntry("filler.bin", CompressionLevel.NoCompression).Open();
        s.Write(filler);
    }

    [Fact]
    public void Scan_FindsServerTwoLevelsDown_AndImportReadsIt()
    {
        var root = TestSupport.NewTempDir();
        var dir = Directory.CreateDirectory(Path.Combine(root, "servers", "survival")).FullName;
        File.WriteAllText(Path.Combine(dir, "server.properties"), "#comment\nserver-port=25601\nlevel-name=realm\nmotd=Hi\\u4F60\n");
        // The jar name says nothing about its kind, so Purpur and 1.21.4 can only come from the
        // manifest title and version.json.
        WriteJar(Path.Combine(dir, "launcher.jar"), "Manifest-Version: 1.0\nImplementation-Title: Purpur\n", "1.21.4");
        Directory.CreateDirectory(Path.Combine(dir, "realm"));
        // The empty sibling folder is not reported, so Scan yields exactly one server.
        Directory.CreateDirectory(Path.Combine(root, "servers", "empty"));

        // root itself holds no server; the only hit is two levels down, under servers/survival.
        var found = Assert.Single(ServerImporter.Scan(root));
        Assert.Equal((dir, "survival", "Purpur", "1.21.4", 25601, "realm", true),
            (found.Dir, found.Name, found.KindLabel, found.Version, found.Port, found.LevelName, found.HasWorld));

        var p = ServerImporter.Import(dir);
        Assert.Equal((true, true, "Purpur", "launcher.jar", "1.21.4"), (p.Imported, p.Created, p.Kind, p.MainJar, p.Version));
        Assert.Equal((25601, "realm", "Hi你", true), (p.Port, p.LevelName, p.Motd, p.HasProperties));
    }

    [Fact]
    public void Detect_ForgeFindsArgsFileUnderLibraries()
    {
        var dir = TestSupport.NewTempDir();
        // The folder name joins the game version and the Forge build; Detect keeps the part before
        // the dash, 1.20.1, as the version.
        var lib = Directory.CreateDirectory(Path.Combine(dir, "libraries", "net", "minecraftforge", "forge", "1.20.1-47.4.10")).FullName;
        File.WriteAllText(Path.Combine(lib, "unix_args.txt"), "-cp x");

        var info = ServerTypeDetector.Detect(dir);

        Assert.Equal((ServerKind.Forge, "1.20.1", true), (info.Kind, info.Version, info.UsesMods));
        // ArgsFile is given relative to the server folder.
        Assert.Equal(Path.Combine("libraries", "net", "minecraftforge", "forge", "1.20.1-47.4.10", "unix_args.txt"), info.ArgsFile);
    }

    [Theory]
    [InlineData("mods", ServerKind.Fabric, "未知（模组服）")]
    [InlineData("plugins", ServerKind.Spigot, "未知（插件服）")]
    public void Detect_ContentFolderOnly_GuessesTheKind(string folder, ServerKind kind, string label)
    {
        var dir = TestSupport.NewTempDir();
        Directory.CreateDirectory(Path.Combine(dir, folder));
        // An empty x.jar is enough. With no server jar, the kind is guessed from the folder name,
        // and the label marks it as unknown, for a mod server or a plugin server.
        File.WriteAllText(Path.Combine(dir, folder, "x.jar"), "");

        var info = ServerTypeDetector.Detect(dir);

        Assert.Equal((kind, label), (info.Kind, info.Label));
    }
}
