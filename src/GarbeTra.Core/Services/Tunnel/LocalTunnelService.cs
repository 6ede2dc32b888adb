/*
 * Runs one tunnel engine process through the states Stopped, Starting, Running, Stopping and
 * Error. StartAsync reads and decrypts the stored key, downloads that key's configuration into the
 * state folder, then launches the engine with the file's path as its only argument. Every change
 * to the status or the engine handle happens under one lock. StopAsync, Dispose and the exit
 * handler each take the engine out of _engine before acting on it, so a start still waiting on the
 * backend notices a stop and gives up. A successful start, a stop and an unexpected exit all
 * refresh the shared HTTP connections.
 */
using System.Diagnostics;
using GarbeTra.Core;
using GarbeTra.Core.Keys;
using GarbeTra.Core.Net;
using GarbeTra.Infrastructure;

namespace GarbeTra.Services.Tunnel;

/// <summary>
/// Runs the tunnel on this machine: fetches the key's configuration and starts the tunnel engine with it.
/// The engine's path is set by GARBETRA_TUNNEL_ENGINE (default: tunnel-engine.exe beside the program).
/// </summary>
public sealed class LocalTunnelService : IDisposable
{
    private const string ConfigFileName = "tunnel.conf";

    private readonly object _gate = new();
    /// <summary>
    /// Each change assigns a new value under _gate. The last field is the connect time in Unix
    /// seconds, and it is 0 while not running.
    /// </summary>
    private TunnelStatus _status = new(TunnelState.Stopped, null, null, 0);
    /// <summary>
    /// Whichever of stop, dispose or the exit handler clears this first also disposes the process.
    /// </summary>
    private Process? _engine;

    private static string EnginePath =>
        Environment.GetEnvironmentVariable("GARBETRA_TUNNEL_ENGINE") is { Length: > 0 } path
            ? path
            : Path.Combine(AppContext.BaseDirectory, "tunnel-engine.exe");

    public TunnelStatus GetStatus()
    {
        lock (_gate) return _status;
    }

    public async Task StartAsync()
    {
        lock (_gate)
        {
            // A second start while one is under way or running does nothing; Error and Stopping
            // let a new start through.
            if (_status.State is TunnelState.Starting or TunnelState.Running) return;
            if (!AdminElevation.IsRunningAsAdmin())
            {
                _status = new TunnelStatus(TunnelState.Error, null, "ADMIN_REQUIRED", 0);
                return;
            }
            // A concurrent stop overwrites this Starting state, and the later steps check for it
            // to learn whether they may go on.
            _status = new TunnelStatus(TunnelState.Starting, "Reading the key…", null, 0);
        }

        try
        {
            var encrypted = new TokenStore().GetEncryptedToken() ?? throw new GartatraApiException("invalid_key", "No activated key");
            // A missing token and one that fails to decrypt both become invalid_key, which the
            // catch below turns into an Error status.
            var token = KeyTokenCodec.DecryptFromBase64(encrypted) ?? throw new GartatraApiException("invalid_key", "Invalid key");

            SetProgress("Fetching the configuration…");
            var config = await new ConfigApiClient().FetchConfigurationRawAsync(token, CancellationToken.None).ConfigureAwait(false);
            var configPath = Path.Combine(TokenStore.StateDirectory, ConfigFileName);
            await File.WriteAllTextAsync(configPath, config).ConfigureAwait(false);

            SetProgress("Starting the tunnel…");
            var engine = new Process { StartInfo = new ProcessStartInfo(EnginePath) { UseShellExecute = false, CreateNoWindow = true }, EnableRaisingEvents = true };
            engine.StartInfo.ArgumentList.Add(configPath);
            // The handler gets this exact Process, so it can tell whether that process is still
            // the current engine when it fires.
            engine.Exited += (_, _) => OnEngineExited(engine);
            lock (_gate)
            {
                // A stop while the configuration was fetched ends this start.
                if (_status.State != TunnelState.Starting)
                {
                    engine.Dispose();
                    return;
                }
                _engine = engine;
                // Starting the engine inside the lock makes an immediate exit wait until _engine
                // and Running are set, and the exit then turns them into Error. If Start throws,
                // the catch still sees Starting and records the error.
                engine.Start();
                _status = new TunnelStatus(TunnelState.Running, null, null, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                // A stop or dispose during the start has already set the final status, so a
                // failure at that point is dropped.
                if (_status.State != TunnelState.Starting) return;
                _engine = null;
                _status = new TunnelStatus(TunnelState.Error, null, LocalizationHelper.GetErrorMessage(ex), 0);
            }
            return;
        }

        // Routes change once the tunnel is up: pooled connections would hang.
        BaseApiClient.RefreshConnections();
    }

    public async Task StopAsync()
    {
        Process? engine;
        lock (_gate)
        {
            engine = _engine;
            _engine = null;
            // Stopping is set even when no engine runs, which makes a pending start give up at its
            // next check.
            _status = new TunnelStatus(TunnelState.Stopping, "Stopping the tunnel…", null, 0);
        }

        if (engine != null)
        {
            try
            {
                // The tree kill also ends processes the engine started; Kill or the wait failing
                // on an ended process is absorbed below.
                engine.Kill(entireProcessTree: true);
                await engine.WaitForExitAsync().ConfigureAwait(false);
            }
            catch
            {
                // already ended
            }
            engine.Dispose();
        }

        lock (_gate) _status = new TunnelStatus(TunnelState.Stopped, null, null, 0);
        BaseApiClient.RefreshConnections();
    }

    public void Dispose()
    {
        Process? engine;
        lock (_gate)
        {
            engine = _engine;
            _engine = null;
            // Like a stop, this ends a start that is still fetching the configuration.
            _status = new TunnelStatus(TunnelState.Stopped, null, null, 0);
        }

        try { engine?.Kill(entireProcessTree: true); } catch { }
        engine?.Dispose();
    }

    private void SetProgress(string progress)
    {
        lock (_gate)
        {
            if (_status.State == TunnelState.Starting) _status = _status with { Progress = progress };
        }
    }

    private void OnEngineExited(Process engine)
    {
        lock (_gate)
        {
            // An engine that stop or dispose already claimed is ignored here, because those paths
            // dispose it themselves.
            if (!ReferenceEquals(_engine, engine)) return;
            _engine = null;
            _status = new TunnelStatus(TunnelState.Error, null, $"The tunnel engine stopped unexpectedly (exit code {engine.ExitCode}).", 0);
        }
        engine.Dispose();
        BaseApiClient.RefreshConnections();
    }
}
