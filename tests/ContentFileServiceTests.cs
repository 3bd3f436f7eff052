/*
 * Checks that ContentFileService lists jar and .jar.disabled files newest first, renames them to
 * switch them on or off, and deletes them. Each test creates its files with Touch in a fresh
 * temporary folder.
 */
using MCStudio.Services;
using Xunit;

namespace Tests;

public class ContentFileServiceTests
{
    /// <summary>
    /// Sets the write time because the expected list order follows it. Returns the full path so the
    /// tests can compare it with the paths Toggle returns.
    /// </summary>
    static string Touch(string dir, string name, DateTime modified, int size = 10)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[size]);
        File.SetLastWriteTime(path, modified);
        return path;
    }

    [Fact]
    public void List_ShowsJarsAndDisabledJarsNewestFirst_IgnoresOtherFiles()
    {
        var dir = TestSupport.NewTempDir();
        var now = DateTime.Now;
        Touch(dir, "old.jar", now.AddDays(-2));
        Touch(dir, "off.jar.disabled", now.AddDays(-1));
        Touch(dir, "new.jar", now);
        // These files are newer than every jar, so if List showed them they would come first. The
        // expected names show they are left out.
        Touch(dir, "readme.txt", now.AddDays(1));
        Touch(dir, "config.json", now.AddDays(1));

        var files = ContentFileService.List(dir);

        Assert.Equal(new[] { "new.jar", "off.jar.disabled", "old.jar" }, files.Select(f => f.Name));
        Assert.Equal(new[] { true, false, true }, files.Select(f => f.Enabled));
        Assert.Equal(10, files[0].SizeBytes);
        // A folder that does not exist gives an empty list, not an exception.
        Assert.Empty(ContentFileService.List(Path.Combine(dir, "missing")));
    }

    [Fact]
    public void Toggle_RenamesBothWays_AndReturnsNewPath()
    {
        var dir = TestSupport.NewTempDir();
        var jar = Touch(dir, "mod.jar", DateTime.Now);

        var disabled = ContentFileService.Toggle(ContentFileService.List(dir).Single());
        // Disabling appends .disabled to the full path, and toggling again strips it off.
        Assert.Equal(jar + ".disabled", disabled);
        Assert.True(File.Exists(disabled));
        Assert.False(File.Exists(jar));
        Assert.False(ContentFileService.List(dir).Single().Enabled);

        var enabled = ContentFileService.Toggle(ContentFileService.List(dir).Single());
        Assert.Equal(jar, enabled);
        Assert.True(File.Exists(jar));
        Assert.False(File.Exists(disabled));
    }

    [Fact]
    public void Delete_RemovesFile()
    {
        var dir = TestSupport.NewTempDir();
        var jar = Touch(dir, "gone.jar", DateTime.Now);

        ContentFileService.Delete(ContentFileService.List(dir).Single());

        Assert.False(File.Exists(jar));
        Assert.Empty(ContentFileService.List(dir));
    }
}
