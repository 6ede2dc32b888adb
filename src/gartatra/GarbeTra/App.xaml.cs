/*
 * Runs the WPF app as a single instance. The first process to create the named mutex shows the
 * main window, starts a named-pipe listener and builds a tray icon. A later process finds the
 * mutex already there, sends "show" over the pipe so the running instance comes forward, and shuts
 * itself down. The tray menu reads the shared tunnel service's status each time it opens. On exit,
 * the tunnel service and tray are disposed, the listener is cancelled and the mutex is released.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GarbeTra.Infrastructure;
using GarbeTraWpf.WpfServices;
using H.NotifyIcon;
using GarbeTra.Services.Tunnel;

namespace GarbeTra;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Static, so the tray menu and other code reach the same tunnel and profile services; it is
    /// created once per process.
    /// </summary>
    internal static AppServices Services { get; } = new();
    private TaskbarIcon? _tray;
    private MainWindow? _window;

    // Single-instance support:
    // - If already running, signal it to show itself and exit the new instance.
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Cancelled in OnExit to end the pipe listener loop.
    /// </summary>
    private CancellationTokenSource? _ipcCts;
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current Windows session, so instances in other
    /// sessions don't block each other.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\GarbeTra_SingleInstance";
    private const string SingleInstancePipeName = "GarbeTra_SingleInstancePipe";

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // With initiallyOwned true, createdNew comes back false when another process already
            // created the mutex, and this process then does not own it.
            _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
            if (!createdNew)
            {
                // This must run before Shutdown so the running instance receives the message; the
                // connect waits at most 250 ms.
                TrySignalExistingInstanceShow();
                Shutdown();
                return;
            }
        }
        catch
        {
            // If mutex cannot be created (permissions, etc.), fall back to normal startup.
        }

        // Only the first instance reaches base startup and window creation.
        base.OnStartup(e);

        _window = new MainWindow();
        _window.Show();
        // The listener starts after the window exists, so a "show" request has something to bring
        // forward.
        StartIpcServer();

        // Setup tray icon
        SetupTray();
    }

    private void SetupTray()
    {
        _tray = new TaskbarIcon();
        _tray.ToolTipText = LocalizationHelper.GetString("tray_tooltip");
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // Publish layout: icon next to exe
            var rootIcon = Path.Combine(baseDir, "GarbeTra.ico");
            // Dev layout: icon under Assets
            var assetsIcon = Path.Combine(baseDir, "Assets", "GarbeTra.ico");

            // Lookup order is the exe folder, then the Assets subfolder, then the icon embedded in
            // the exe; any exception leaves the library's default icon.
            if (File.Exists(rootIcon))
                _tray.Icon = new System.Drawing.Icon(rootIcon);
            else if (File.Exists(assetsIcon))
                _tray.Icon = new System.Drawing.Icon(assetsIcon);
            else
            {
                // Fallback: use the running exe icon
                var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(exePath))
                    _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            }
        }
        catch
        {
            // Ignore icon load errors - use default
        }

        var menu = new System.Windows.Controls.ContextMenu();
        var show = new System.Windows.Controls.MenuItem();
        // Items are created without headers; RefreshTrayMenu fills them in below.
        show.Click += (_, _) => ShowWindow();
        menu.Items.Add(show);

        var toggle = new System.Windows.Controls.MenuItem();
        // An async void handler, so exceptions are caught here rather than escaping to the
        // dispatcher; ConfigureAwait(true) keeps the continuation on the UI thread.
        toggle.Click += async (_, _) =>
        {
            try
            {
                if (_window != null)
                    await _window.ToggleConnectionFromTrayAsync().ConfigureAwait(true);
            }
            catch
            {
                // ignore tray errors
            }
        };
        menu.Items.Add(toggle);
        menu.Items.Add(new System.Windows.Controls.Separator());
        var exit = new System.Windows.Controls.MenuItem();
        exit.Click += (_, _) => ExitApp();
        menu.Items.Add(exit);

        // Dynamic texts + state
        void RefreshTrayMenu()
        {
            // Titles
            try { show.Header = LocalizationHelper.GetString("tray_show"); } catch { show.Header = "Show"; }
            // Fixed English text is the fallback if a localization lookup throws.
            try { exit.Header = LocalizationHelper.GetString("tray_exit"); } catch { exit.Header = "Exit"; }

            // Toggle state + label
            try
            {
                var svc = Services.LocalTunnelService;
                var st = svc.GetStatus();
                var label = st.State == Core.TunnelState.Running
                    ? LocalizationHelper.GetString("tray_disconnect")
                    : LocalizationHelper.GetString("tray_connect");
                toggle.Header = label;
                // Running gives the "disconnect" label and every other state gives "connect"; the
                // item is disabled while Starting or Stopping, so no second toggle is sent
                // mid-transition.
                toggle.IsEnabled = st.State != Core.TunnelState.Starting && st.State != Core.TunnelState.Stopping;
            }
            catch
            {
                toggle.Header = "Connect/Disconnect";
                toggle.IsEnabled = true;
            }
        }

        // Refreshing on every open keeps the labels in step with the tunnel state, and the direct
        // call sets the headers before the first open.
        menu.Opened += (_, _) => RefreshTrayMenu();
        RefreshTrayMenu();

        _tray.ContextMenu = menu;
        _tray.TrayMouseDoubleClick += (_, _) => ShowWindow();
        // Creates the notification-area icon now; the false argument leaves efficiency mode off.
        _tray.ForceCreate(false);
    }

    internal void ShowWindow()
    {
        if (_window == null) return;
        _window.Show();
        // Restores a minimized window; switching Topmost on and then off raises it above other
        // windows without leaving it pinned there.
        _window.WindowState = WindowState.Normal;
        _window.Activate();
        try
        {
            _window.Topmost = true;
            _window.Topmost = false;
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Shutdown raises OnExit, which does the remaining cleanup.
    /// </summary>
    internal void ExitApp()
    {
        try { _tray?.Dispose(); } catch { }
        try { _window?.Close(); } catch { }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each step has its own try, so one failure doesn't skip the rest; cancelling the token
        // ends the listener's pending wait.
        try { Services.LocalTunnelService.Dispose(); } catch { }
        try { _tray?.Dispose(); } catch { }
        try { _ipcCts?.Cancel(); } catch { }
        try { _ipcCts?.Dispose(); } catch { }
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        try { _singleInstanceMutex?.Dispose(); } catch { }
        base.OnExit(e);
    }

    private void StartIpcServer()
    {
        try
        {
            _ipcCts = new CancellationTokenSource();
            var ct = _ipcCts.Token;

            // Background loop: each pass creates a single-instance server, reads one line from one
            // client, disposes the pipe and starts over for the next client.
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        using var server = new NamedPipeServerStream(
                            SingleInstancePipeName,
                            PipeDirection.In,
                            maxNumberOfServerInstances: 1,
                            transmissionMode: PipeTransmissionMode.Message,
                            options: PipeOptions.Asynchronous);

                        // Throws OperationCanceledException once the token is cancelled, which
                        // breaks the loop.
                        await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                        using var reader = new StreamReader(server);
                        var msg = await reader.ReadLineAsync().ConfigureAwait(false);
                        // The comparison ignores case; any other message is ignored.
                        if (string.Equals(msg, "show", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // The loop runs on a pool thread, so Invoke marshals to the UI
                                // thread and blocks until ShowWindow returns.
                                Dispatcher.Invoke(() => ShowWindow());
                            }
                            catch
                            {
                                // ignore UI errors
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch
                    {
                        // Keep server alive; short delay to avoid tight loop on unexpected exceptions.
                        try { await Task.Delay(250, ct).ConfigureAwait(false); } catch { }
                    }
                }
            }, ct);
        }
        catch
        {
            // If IPC cannot start, app can still run.
        }
    }

    private static void TrySignalExistingInstanceShow()
    {
        try
        {
            // "." means the local machine; the Out direction matches the server's In.
            using var client = new NamedPipeClientStream(".", SingleInstancePipeName, PipeDirection.Out);
            client.Connect(timeout: 250);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            // WriteLine adds the newline that completes the server's ReadLineAsync, and AutoFlush
            // sends it immediately.
            writer.WriteLine("show");
        }
        catch
        {
            // If the other instance is busy or unreachable, just exit silently.
        }
    }
}
