/*
 * Runs the service classes on temporary folders and checks each one through its own reader.
 * Configs from ServerInstaller are read back with ServerPropertiesDocument. Backups are opened as
 * zips, then listed and pruned. Player names come from usercache.json and ops.json, and op,
 * whitelist and ban entries are set and undone. The app config is saved and reloaded.
 * TextureVersion and DownloadProgress.Percent are checked on sample inputs.
 */
using System.IO.Compression;
using MCStudio.Models;
using MCStudio.Services;
using Xunit;

namespace Tests;

/// <summary>Create, backups, players and settings through the service classes the window calls.</summary>
public class ServiceTests
{
    [Fact]
    public void WriteConfigs_ThenLoadAndApplyTo_GivesBackTheProfile()
    {
        // The motd mixes a section sign, Chinese text, =, :, # and a backslash with spaces at both
        // ends, and all of it must read back unchanged.
        var p = new ServerProfile
        {
            Dir = TestSupport.NewTempDir(), Port = 25577, MaxPlayers = 7, Gamemode = "creative", Difficulty = "hard",
            OnlineMode = false, Pvp = false, Motd = "  §a方块 = 服务器: 欢迎!#1 \\ end", Seed = "-42", LevelName = "my world", ViewDistance = 12,
        };
        // WriteConfigs writes server.properties and an eula.txt with eula=true into Dir.
        ServerInstaller.WriteConfigs(p);

        var back = new ServerProfile();
        ServerPropertiesDocument.Load(Path.Combine(p.Dir, "server.properties")).ApplyTo(back);

        Assert.Equal((25577, 7, "creative", "hard", false, false), (back.Port, back.MaxPlayers, back.Gamemode, back.Difficulty, back.OnlineMode, back.Pvp));
        // Seed stays the string "-42", and HasProperties becomes true once a file has been read.
        Assert.Equal((p.Motd, "-42", "my world", 12, true), (back.Motd, back.Seed, back.LevelName, back.ViewDistance, back.HasProperties));
        Assert.Contains("eula=true", File.ReadAllText(Path.Combine(p.Dir, "eula.txt")));
    }

    [Fact]
    public void PropertiesDocument_MissingFileIsEmpty_AndApplyToKeepsValuesForMissingKeys()
    {
        // The file does not exist, and Load still returns an empty document.
        var doc = ServerPropertiesDocument.Load(Path.Combine(TestSupport.NewTempDir(), "server.properties"));
        var p = new ServerProfile { Port = 30000 };
        doc.ApplyTo(p);
        // Get and GetInt return the given defaults for absent keys, and ApplyTo leaves Port at
        // 30000.
        Assert.Equal(("x", 5, 30000), (doc.Get("motd", "x"), doc.GetInt("server-port", 5), p.Port));
    }

    [Fact]
    public async Task Backup_ZipsWorldWithoutSessionLock_PrunesOldest_ListsNewestFirst()
    {
        var dir = TestSupport.NewTempDir();
        // The parent of world/region is the world folder, which is created along with it.
        var world = Directory.CreateDirectory(Path.Combine(dir, "world", "region")).Parent!.FullName;
        File.WriteAllText(Path.Combine(world, "level.dat"), "level");
        File.WriteAllText(Path.Combine(world, "region", "r.0.0.mca"), "chunks");
        // session.lock must stay out of the zip, as the entry list checks.
        File.WriteAllText(Path.Combine(world, "session.lock"), "lock");
        var reports = new Collect<double>();

        var first = await BackupService.CreateAsync(dir, "world", reports);

        using (var zip = ZipFile.OpenRead(first.Path))
            Assert.Equal(new[] { "world/level.dat", "world/region/r.0.0.mca" }, zip.Entries.Select(e => e.FullName).Order());
        // The last progress report is 100.
        Assert.Equal(100, reports.Items.Last());
        // The world is tiny, so its size is shown in KB.
        Assert.EndsWith("KB", first.SizeText);

        // Three more backups, given distinct times so the order does not hang on the clock.
        Directory.CreateDirectory(Path.Combine(dir, "backups", "players"));
        // A player export under backups/players must survive Prune.
        File.WriteAllText(Path.Combine(dir, "backups", "players", "Steve.dat"), "player");
        var all = new List<BackupEntry> { first };
        for (int i = 0; i < 3; i++) all.Add(await BackupService.CreateAsync(dir, "world"));
        // Write times become 10, 9, 8 and 7 minutes ago, so the first backup is the oldest and the
        // last is the newest.
        for (int i = 0; i < all.Count; i++) File.SetLastWriteTime(all[i].Path, DateTime.Now.AddMinutes(i - 10));

        // List puts the newest first, the reverse of creation order.
        Assert.Equal(all.Select(b => b.Name).Reverse(), BackupService.List(dir).Select(b => b.Name));
        // Keeping 2 of the 4 backups removes the two oldest and returns 2.
        Assert.Equal(2, BackupService.Prune(dir, 2));
        Assert.Equal(new[] { all[3].Name, all[2].Name }, BackupService.List(dir).Select(b => b.Name));
        Assert.True(File.Exists(Path.Combine(dir, "backups", "players", "Steve.dat")));
    }

    [Fact]
    public void ListPlayers_NamesFromUsercache_MarksOps()
    {
        var dir = TestSupport.NewTempDir();
        var data = Directory.CreateDirectory(Path.Combine(dir, "world", "playerdata")).FullName;
        const string steve = "0123456789abcdef0123456789abcdef", alex = "11111111-2222-3333-4444-555555555555";
        File.WriteAllText(Path.Combine(data, steve + ".dat"), "");
        File.WriteAllText(Path.Combine(data, alex + ".dat"), "");
        // The _old.dat file is not counted, so only the two plain .dat files become players.
        File.WriteAllText(Path.Combine(data, alex + "_old.dat"), "");
        File.WriteAllText(Path.Combine(dir, "usercache.json"), $"[{{\"name\":\"Steve\",\"uuid\":\"{steve}\"}}]");
        // ops.json gives Steve's id with dashes while the file name has none; IsOp true shows that
        // the two forms are matched.
        File.WriteAllText(Path.Combine(dir, "ops.json"), "[{\"uuid\":\"01234567-89ab-cdef-0123-456789abcdef\",\"name\":\"Steve\"}]");

        var players = PlayerDataService.ListPlayers(dir, "world").ToDictionary(p => p.Uuid);

        Assert.Equal(2, players.Count);
        Assert.Equal(("Steve", true), (players[steve].Name, players[steve].IsOp));
        // Alex is not in usercache.json, so the name falls back to the word for player followed by
        // the first eight characters of the id.
        Assert.Equal(("玩家 11111111", false), (players[alex].Name, players[alex].IsOp));
    }

    [Fact]
    public void PlayerAdmin_SetReadBackUndo_AndExport()
    {
        var dir = TestSupport.NewTempDir();
        PlayerAdminService.SetOp(dir, "Steve", "u-1", true);
        PlayerAdminService.SetWhitelist(dir, "Steve", "u-1", true);
        PlayerAdminService.SetBanned(dir, "Steve", "u-1", true, "griefing");
        // The lookup "steve", with no uuid, finds the entries written as "Steve", so names match
        // without regard to case.
        var on = PlayerAdminService.GetState(dir, "steve", "");
        Assert.True(on.IsOp && on.IsWhitelisted && on.IsBanned);
        Assert.Contains("griefing", File.ReadAllText(Path.Combine(dir, "banned-players.json")));

        PlayerAdminService.SetOp(dir, "Steve", "u-1", false);
        // With an empty name the entry is removed by uuid, and "U-1" matches "u-1".
        PlayerAdminService.SetWhitelist(dir, "", "U-1", false);
        PlayerAdminService.SetBanned(dir, "Steve", "u-1", false);
        var off = PlayerAdminService.GetState(dir, "Steve", "u-1");
        Assert.False(off.IsOp || off.IsWhitelisted || off.IsBanned);

        // A file the running server is halfway through writing is left as it is, not replaced.
        var ops = Path.Combine(dir, "ops.json");
        // The truncated JSON stands for a file that is only partly written.
        File.WriteAllText(ops, "[{\"uuid\":\"u-2\",\"name\":\"Alex\",\"level\":4},{\"uu");
        // SetOp throws on the unreadable file, and the file keeps its truncated end.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => PlayerAdminService.SetOp(dir, "Steve", "u-1", true));
        Assert.EndsWith("{\"uu", File.ReadAllText(ops));

        var file = Path.Combine(dir, "u-1.dat");
        File.WriteAllText(file, "nbt");
        // ExportPlayer copies the file into backups/players under dir and returns the new path.
        var saved = PlayerAdminService.ExportPlayer(dir, new PlayerEntry { Name = "Steve", FilePath = file });
        Assert.Equal(Path.Combine(dir, "backups", "players"), Path.GetDirectoryName(saved));
        Assert.Equal("nbt", File.ReadAllText(saved));
    }

    [Fact]
    public void ConfigStore_SaveThenLoad_KeepsProfilesAndLastIds()
    {
        var store = new ConfigStore();
        var config = new AppConfig { ShowSnapshots = true, LastVersion = "1.21.4" };
        config.Profiles.Add(new ServerProfile { Name = "生存服", Dir = "D:\\mc", AutoBackup = true, LastBackupAt = new DateTime(2026, 1, 2, 3, 4, 5) });
        config.LastProfileId = config.Profiles[0].Id;
        store.Save(config);

        var back = store.Load();

        // The assertion needs XDG_CONFIG_HOME to be set, and it checks that the store's folder
        // lies beneath it.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, ConfigStore.AppDir);
        Assert.Equal((true, "1.21.4", config.LastProfileId), (back.ShowSnapshots, back.LastVersion, back.LastProfileId));
        Assert.Equal(("生存服", "D:\\mc", true, config.Profiles[0].LastBackupAt), (back.Profiles[0].Name, back.Profiles[0].Dir, back.Profiles[0].AutoBackup, back.Profiles[0].LastBackupAt));
    }

    /// <summary>
    /// Loader names and build suffixes are dropped. A three-part 26.x version such as 26.1.1 is cut
    /// to 26.1, while 1.20.1 keeps three parts. paper-abc gives abc once the prefix is removed.
    /// </summary>
    [Theory]
    [InlineData("neoforge-26.1.1-all", "26.1")]
    [InlineData("1.20.1-forge-47.4.10", "1.20.1")]
    [InlineData("26.1.1", "26.1")]
    [InlineData("1.21", "1.21")]
    [InlineData("paper-abc", "abc")]
    public void TextureVersion_KeepsOnlyTheGameVersion(string version, string expected)
        => Assert.Equal(expected, new ServerProfile { Version = version }.TextureVersion);

    /// <summary>
    /// Percent is received over total times 100, capped at 100, and a total of 0 or below gives 0.
    /// For example, 512 of 2048 gives 25, and 3000 of 2048 gives 100.
    /// </summary>
    [Theory]
    [InlineData(512, 2048, 25)]
    [InlineData(10, 0, 0)]
    [InlineData(10, -1, 0)]
    [InlineData(3000, 2048, 100)]
    public void DownloadProgress_Percent(long received, long total, double expected)
        => Assert.Equal(expected, new DownloadProgress(received, total).Percent);
}
