using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using MCStudio.Models;

namespace MCStudio.Services;

/// <summary>
/// Runs the server process of one profile: start / stop, console commands, classified log lines
/// and the online players. Events fire on background threads; the window marshals them.
/// </summary>
public class ServerRunner
{
    private static readonly Regex JoinRx = new(@"^(\S+) joined the game$");
    private static readonly Regex LeaveRx = new(@"^(\S+) left the game$");
    private static readonly Regex ListRx = new(@"^There are (\d+) of a max of (\d+) players online:(.*)$");

    // Guards State and the player set; events are always raised outside it.
    private readonly object _lock = new();
    private readonly HashSet<string> _online = new(StringComparer.OrdinalIgnoreCase);
    private Process? _proc;
    private Task _watch = Task.CompletedTask;

    public ServerRunner(string profileId) => ProfileId = profileId;

    public string ProfileId { get; }
    public ServerState State { get; private set; }
    /// <summary>Local time the process was started; null while stopped.</summary>
    public DateTime? StartedAt { get; private set; }
    /// <summary>Working set of the process in bytes, as of the last <see cref="RefreshStats"/>.</summary>
    public long MemoryBytes { get; private set; }
    public int Players { get { lock (_lock) return _online.Count; } }
    /// <summary>A snapshot of the online names; Contains ignores case like the game does.</summary>
    public IReadOnlySet<string> OnlinePlayers { get { lock (_lock) return new HashSet<string>(_online, StringComparer.OrdinalIgnoreCase); } }

    public event Action<string, LogKind>? LogReceived;
    public event Action? Changed;
    public event Action<int>? PlayersChanged;
    public event Action? OnlinePlayersChanged;

    // ---------------- Start / stop ----------------
    public async Task StartAsync(string javaExe, string dir, int memoryMb, string mainJar, string argsFile)
    {
        if (State != ServerState.Stopped) return;
        var psi = new ProcessStartInfo(javaExe)
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            // No BOM: it would reach the server as part of the first command.
            StandardInputEncoding = new UTF8Encoding(false),
        };
        psi.ArgumentList.Add($"-Xms{Math.Min(1024, memoryMb)}M");
        psi.ArgumentList.Add($"-Xmx{memoryMb}M");
        // Java writes stdout in the platform code page unless told otherwise (file.encoding for
        // Java 17, stdout.encoding from Java 19 on); the pipes are read as UTF-8.
        psi.ArgumentList.Add("-Dfile.encoding=UTF-8");
        psi.ArgumentList.Add("-Dstdout.encoding=UTF-8");
        psi.ArgumentList.Add("-Dstderr.encoding=UTF-8");
        // Forge / NeoForge servers start from an @args file instead of a jar.
        if (!string.IsNullOrWhiteSpace(argsFile))
            psi.ArgumentList.Add("@" + argsFile);
        else
        {
            psi.ArgumentList.Add("-jar");
            psi.ArgumentList.Add(string.IsNullOrWhiteSpace(mainJar) ? "server.jar" : mainJar);
        }
        psi.ArgumentList.Add("nogui");

        ClearPlayers();
        SetState(ServerState.Starting);
        Process proc;
        try
        {
            // Started off the caller's thread, so the window does not hitch while java spawns.
            proc = await Task.Run(() => Process.Start(psi) ?? throw new InvalidOperationException("进程没有启动"));
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            SetState(ServerState.Stopped);
            throw new InvalidOperationException("无法启动 Java：" + ex.Message, ex);
        }
        // Both are set before the watcher runs, so a process that dies at once still ends with
        // StartedAt cleared.
        StartedAt = DateTime.Now;
        _proc = proc;
        _watch = Task.Run(() => WatchAsync(proc));
    }

    public async Task StopAsync()
    {
        var proc = _proc;
        if (proc == null || State is ServerState.Stopped or ServerState.Stopping) { await _watch; return; }
        SetState(ServerState.Stopping);
        SendCommand("stop");
        try
        {
            await _watch.WaitAsync(TimeSpan.FromSeconds(30));
        }
        catch (TimeoutException)
        {
            Log("服务器 30 秒内没有退出，强制结束进程", LogKind.System);
            try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await _watch;
        }
    }

    public void SendCommand(string line)
    {
        var proc = _proc;
        if (proc == null || State == ServerState.Stopped) return;
        // The process may exit between the check and the write; the command is then dropped.
        try { proc.StandardInput.WriteLine(line); proc.StandardInput.Flush(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
    }

    public void RefreshStats()
    {
        var proc = _proc;
        try
        {
            if (proc != null && !proc.HasExited) { proc.Refresh(); MemoryBytes = proc.WorkingSet64; return; }
        }
        catch (InvalidOperationException) { }
        MemoryBytes = 0;
    }

    // Reads both pipes to the end, then reports the exit. Reading (rather than the Exited event)
    // makes sure every line is out before the Stopped state.
    private async Task WatchAsync(Process proc)
    {
        await Task.WhenAll(PumpAsync(proc.StandardOutput), PumpAsync(proc.StandardError));
        await proc.WaitForExitAsync();
        Log($"服务器进程已退出，退出码 {proc.ExitCode}", LogKind.System);
        _proc = null;
        StartedAt = null;
        MemoryBytes = 0;
        proc.Dispose();
        ClearPlayers();
        SetState(ServerState.Stopped);
    }

    private async Task PumpAsync(StreamReader reader)
    {
        while (await reader.ReadLineAsync() is { } line) OnLine(line);
    }

    // ---------------- Output lines ----------------
    private void OnLine(string line)
    {
        // The level sits in the prefix "[12:00:00] [Server thread/INFO]: ", the message after it.
        // Lines without that prefix (java's own errors, stack traces) are their own message.
        int cut = line.IndexOf("]: ", StringComparison.Ordinal);
        var head = cut >= 0 ? line[..cut] : line;
        var msg = cut >= 0 ? line[(cut + 3)..] : line;
        var chat = msg.StartsWith('<') && msg.Contains("> ");
        var done = msg.StartsWith("Done (", StringComparison.Ordinal);

        var kind = done ? LogKind.Success
            : head.Contains("WARN") ? LogKind.Warn
            : head.Contains("ERROR") || head.Contains("FATAL") ? LogKind.Error
            : chat ? LogKind.Chat
            : line.Contains("Exception") || line.StartsWith("Error:") || line.StartsWith("\tat ") ? LogKind.Error
            : LogKind.Info;
        LogReceived?.Invoke(line, kind);

        // Chat is skipped, so a player cannot fake a join or a list reply by typing one.
        if (chat) return;
        if (done)
        {
            bool changed;
            lock (_lock) { changed = State == ServerState.Starting; if (changed) State = ServerState.Running; }
            if (changed) Changed?.Invoke();
        }
        else if (JoinRx.Match(msg) is { Success: true } join) UpdatePlayers(set => set.Add(join.Groups[1].Value));
        else if (LeaveRx.Match(msg) is { Success: true } leave) UpdatePlayers(set => set.Remove(leave.Groups[1].Value));
        else if (ListRx.Match(msg) is { Success: true } list)
        {
            // The reply replaces the whole set, and is reported even when nothing changed.
            var names = list.Groups[3].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            UpdatePlayers(set => { set.Clear(); set.UnionWith(names); return true; });
        }
    }

    // ---------------- Helpers ----------------
    private void UpdatePlayers(Func<HashSet<string>, bool> change)
    {
        int count;
        lock (_lock)
        {
            if (!change(_online)) return;
            count = _online.Count;
        }
        PlayersChanged?.Invoke(count);
        OnlinePlayersChanged?.Invoke();
    }

    private void ClearPlayers() => UpdatePlayers(set => { var any = set.Count > 0; set.Clear(); return any; });

    private void SetState(ServerState state)
    {
        lock (_lock)
        {
            if (State == state) return;
            State = state;
        }
        Changed?.Invoke();
    }

    private void Log(string text, LogKind kind) => LogReceived?.Invoke(text, kind);
}
