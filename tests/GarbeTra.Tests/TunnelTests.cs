using GarbeTra.Core;
using GarbeTra.Services.Tunnel;

namespace GarbeTra.Tests;

public class TunnelTests
{
    private const string Key = "KEY-TUNNEL-000001";
    private static readonly string ConfigPath = Path.Combine(TokenStore.StateDirectory, "tunnel.conf");

    /// <summary>
    /// Reading a process's cmdline can fail when the process ends or the file is unreadable, so
    /// such entries count as not running.
    /// </summary>
    private static bool EngineRuns() =>
        Directory.EnumerateDirectories("/proc").Any(d =>
        {
            try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(ConfigPath); }
            catch { return false; }
        });

    private static async Task<TunnelStatus> StartWithAsync(LocalTunnelService tunnel, object account)
    {
        Backend.Write([account]);
        await Backend.ActivateAsync(Key);
        await tunnel.StartAsync();
        return tunnel.GetStatus();
    }

    [Fact]
    public async Task ConnectsWithTheKeysConfigurationAndDisconnects()
    {
        using var tunnel = new LocalTunnelService();

        var started = await StartWithAsync(tunnel, Backend.Account(Key, configuration: "[Peer]\nEndpoint = vpn.acme.example:51820\n"));

        Assert.Equal(TunnelState.Running, started.State);
        Assert.True(started.ConnectedSinceUtcSeconds > 0);
        Assert.Equal("[Peer]\nEndpoint = vpn.acme.example:51820\n", File.ReadAllText(ConfigPath));
        Assert.True(EngineRuns());

        await tunnel.StopAsync();

        Assert.Equal(new TunnelStatus(TunnelState.Stopped, null, null, 0), tunnel.GetStatus());
        Assert.False(EngineRuns());
    }

    [Fact]
    public async Task AStopOrAnExitWhileTheConfigurationIsFetchedEndsTheStart()
    {
        using var tunnel = new LocalTunnelService();
        Backend.Write([Backend.Account(Key)]);
        await Backend.ActivateAsync(Key);

        // The start is not awaited: it returns at its first await on the backend, so the stop runs
        // while the configuration is still being fetched.
        var start = tunnel.StartAsync();
        await tunnel.StopAsync();
        await start;

        Assert.Equal(new TunnelStatus(TunnelState.Stopped, null, null, 0), tunnel.GetStatus());
        Assert.False(EngineRuns());

        start = tunnel.StartAsync();
        tunnel.Dispose();
        await start;

        Assert.False(EngineRuns());
    }

    [Fact]
    public async Task AnEngineThatEndsOnItsOwnIsAnError()
    {
        using var tunnel = new LocalTunnelService();

        // An empty configuration is expected to make the engine exit by itself. The loop polls up
        // to 100 times at 50 ms, about five seconds, for the Error status.
        await StartWithAsync(tunnel, Backend.Account(Key, configuration: ""));
        for (var i = 0; i < 100 && tunnel.GetStatus().State != TunnelState.Error; i++)
            await Task.Delay(50);

        var status = tunnel.GetStatus();
        Assert.Equal(TunnelState.Error, status.State);
        Assert.Contains("tunnel engine stopped", status.LastError);
    }

    [Fact]
    public async Task AKeyTheBackendRefusesIsAnErrorWithNoEngine()
    {
        using var tunnel = new LocalTunnelService();
        Backend.Write([Backend.Account(Key)]);
        await Backend.ActivateAsync(Key);
        Backend.Write([]);

        await tunnel.StartAsync();

        Assert.Equal(new TunnelStatus(TunnelState.Error, null, "Invalid key.", 0), tunnel.GetStatus());
        Assert.False(EngineRuns());
    }
}
