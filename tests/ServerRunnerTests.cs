using System.Net;
using System.Net.Sockets;
using MCStudio.Models;
using MCStudio.Services;
using Xunit;

namespace Tests;

/// <summary>ServerRunner against the stand-in game server (stubs/game-server), started with the real java; and the port check the start button uses.</summary>
public class ServerRunnerTests
{
    // Generous: the machine may be busy, and a JVM start can take several seconds there.
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task Start_runs_until_done_and_stop_ends_stopped()
    {
        var (dir, _) = NewServerDir();
        var runner = new ServerRunner("p1");
        var states = new List<ServerState>();
        runner.Changed += () => { lock (states) states.Add(runner.State); };
        // Subscribed before StartAsync, so the change to Running cannot happen before anyone is
        // listening.
        var running = Until(runner, () => runner.State == ServerState.Running);

        await runner.StartAsync("java", dir, 256, "server.jar", "");
        await running;
        await runner.StopAsync();

        Assert.Equal(ServerState.Stopped, runner.State);
        // StartedAt is cleared once the server has stopped.
        Assert.Null(runner.StartedAt);
        // Each state is reported exactly once, in this order. The lock guards the list because
        // Changed may fire on another thread.
        lock (states) Assert.Equal(new[] { ServerState.Starting, ServerState.Running, ServerState.Stopping, ServerState.Stopped }, states);
        // The server created the world folder named by level-name in server.properties.
        Assert.True(Directory.Exists(Path.Combine(dir, "world")));
    }

    [Fact]
    public async Task Joins_leaves_and_list_reply_update_the_players()
    {
        var (dir, port) = NewServerDir();
        var runner = new ServerRunner("p2");
        try
        {
            var running = Until(runner, () => runner.State == ServerState.Running);
            await runner.StartAsync("java", dir, 256, "server.jar", "");
            await running;

            // Subscribed before the client connects, so the join is not missed.
            var joined = Until(runner, () => runner.OnlinePlayers.Contains("Steve"));
            Task left;
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                await using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                // The client sends its name as a single line.
                await writer.WriteLineAsync("Steve");
                await joined;
                Assert.Equal(1, runner.Players);

                // Only the list reply can raise PlayersChanged from here on.
                var listed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                runner.PlayersChanged += n => listed.TrySetResult(n);
                runner.SendCommand("list");
                Assert.Equal(1, await listed.Task.WaitAsync(Timeout));
                // The join added "Steve", so STEVE in capitals can only have come from the list
                // reply.
                Assert.Contains("STEVE", runner.OnlinePlayers);
                // Subscribed before the client closes, so a quick leave is not missed.
                left = Until(runner, () => runner.Players == 0);
            }

            await left;
            Assert.DoesNotContain("Steve", runner.OnlinePlayers);
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the java process running.
            await runner.StopAsync();
        }
    }

    [Fact]
    public async Task A_jar_that_is_not_a_server_ends_stopped_with_an_error_line()
    {
        var (dir, _) = NewServerDir();
        File.WriteAllText(Path.Combine(dir, "server.jar"), "not a jar");
        var runner = new ServerRunner("p3");
        var errors = new List<string>();
        runner.LogReceived += (text, kind) => { if (kind == LogKind.Error) lock (errors) errors.Add(text); };
        // Only Stopped is awaited, so the runner has to reach Stopped by itself once java exits.
        var stopped = Until(runner, () => runner.State == ServerState.Stopped);

        await runner.StartAsync("java", dir, 256, "server.jar", "");
        await stopped;

        lock (errors) Assert.NotEmpty(errors);
    }

    [Fact]
    public async Task A_missing_java_throws_a_readable_message()
    {
        var (dir, _) = NewServerDir();
        var runner = new ServerRunner("p4");

        // A command that cannot be started makes StartAsync throw InvalidOperationException. Its
        // message begins with the Chinese for "unable to start Java:", and the runner stays
        // Stopped.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => runner.StartAsync("no-such-java-here", dir, 256, "server.jar", ""));

        Assert.StartsWith("无法启动 Java：", ex.Message);
        Assert.Equal(ServerState.Stopped, runner.State);
    }

    [Fact]
    public void IsPortListening_follows_a_listener_on_the_port()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        Assert.True(NetworkService.IsPortListening(port));
        // After Stop, the same port is no longer reported as listening.
        listener.Stop();
        Assert.False(NetworkService.IsPortListening(port));
    }

    // ---------------- Helpers ----------------
    // A server folder with the stand-in as server.jar and a free port in server.properties.
    static (string Dir, int Port) NewServerDir()
    {
        var dir = TestSupport.NewTempDir();
        File.Copy(TestSupport.StandInJar, Path.Combine(dir, "server.jar"));
        // Binding port 0 lets the system choose a port, which is read and released before the
        // server is configured to use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(dir, "server.properties"), $"server-port={port}\nlevel-name=world\nmax-players=5\n");
        return (dir, port);
    }

    // Completes once cond holds after one of the runner's events; subscribe before acting.
    static Task Until(ServerRunner runner, Func<bool> cond)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // cond is checked only when one of the events fires, not when Until is called. A condition
        // that is already true still waits for the next event, which is why each test subscribes
        // before acting.
        void Check() { if (cond()) tcs.TrySetResult(); }
        runner.Changed += Check;
        runner.OnlinePlayersChanged += Check;
        // WaitAsync throws TimeoutException if no event makes cond true within 60 seconds.
        return tcs.Task.WaitAsync(Timeout);
    }
}
