using System.Runtime.CompilerServices;

namespace Tests;

/// <summary>Temp folders and repo paths for the tests; keeps them away from the real user's folders.</summary>
static class TestSupport
{
    /// <summary>Points the application-data folder (XDG_CONFIG_HOME on Linux) at a temp folder before any test runs.</summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempDir());

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "server-manager-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("repo root with stubs/ not found");
        }
    }

    /// <summary>The stand-in game server jar, built by the test project.</summary>
    public static string StandInJar => Path.Combine(RepoRoot, "stubs", "game-server", "out", "server.jar");
}

/// <summary>Keeps every report on the calling thread, unlike Progress&lt;T&gt;, so the list is complete when the call returns.</summary>
sealed class Collect<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) => Items.Add(value);
}
