/*
 * Polls the tunnel service once a second while the view is loaded and maps its status onto the
 * headline, the toggle flags, the sphere, an elapsed-time clock and an error line. If the stored
 * token disappears, each refresh raises ActivationRequested and skips the rest. Toggle events
 * check for admin rights, start or stop the tunnel, and then refresh at once.
 */
using System;
using System.Threading.Tasks;
using GarbeTra.Core;
using GarbeTra.Core.Keys;
using GarbeTra.Infrastructure;
using GarbeTra.Services.Tunnel;
using App = GarbeTra.App;
using GarbeTraWpf.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GarbeTra.Views;

public partial class ConnectionView : UserControl
{
    public event EventHandler? ActivationRequested;

    private readonly LocalTunnelService _tunnel = App.Services.LocalTunnelService;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Zero means no connection start recorded; it is set on the first Running refresh and reset
    /// whenever the state leaves Running.
    /// </summary>
    private long _connectedSinceUtcSeconds = 0;

    public ConnectionView()
    {
        InitializeComponent();
        // A DispatcherTimer ticks on the UI thread, so Refresh can update controls directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            _timer.Start();
            Refresh();
        };
        // Stopping on unload keeps a swapped-out view from polling; Loaded restarts it.
        Unloaded += (_, _) => _timer.Stop();
    }

    private void Refresh()
    {
        var store = new TokenStore();
        var encryptedToken = store.GetEncryptedToken();
        if (string.IsNullOrWhiteSpace(encryptedToken))
        {
            // While the token stays absent and the view stays loaded, this event fires on every
            // tick.
            ActivationRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        var status = _tunnel.GetStatus();

        // Starting and Stopping show the service's progress text when it supplies one, and a
        // generic message otherwise.
        var headline = status.State switch
        {
            TunnelState.Running => LocalizationHelper.GetString("status_connected"),
            TunnelState.Starting => !string.IsNullOrWhiteSpace(status.Progress) ? status.Progress : LocalizationHelper.GetString("status_connecting"),
            TunnelState.Stopping => !string.IsNullOrWhiteSpace(status.Progress) ? status.Progress : LocalizationHelper.GetString("status_disconnecting"),
            TunnelState.Error => LocalizationHelper.GetString("status_error"),
            _ => LocalizationHelper.GetString("status_disconnected")
        };

        StatusText.Text = headline;

        // Starting and Stopping keep the toggle shown as on but disabled, so it cannot be flipped
        // mid-transition.
        var pending = status.State is TunnelState.Starting or TunnelState.Stopping;
        var connected = status.State == TunnelState.Running;
        var isOn = pending || connected;
        
        Toggle.IsOn = isOn;
        Toggle.IsConnected = connected;
        Toggle.IsPending = pending;
        Toggle.IsConnecting = (status.State == TunnelState.Starting);
        Toggle.IsToggleEnabled = !pending;
        
        Sphere.State = connected ? SphereState.Connected : pending ? SphereState.Connecting : SphereState.Disconnected;

        if (connected)
        {
            if (_connectedSinceUtcSeconds == 0)
                _connectedSinceUtcSeconds = status.ConnectedSinceUtcSeconds > 0 ? status.ConnectedSinceUtcSeconds : DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Negative gaps clamp to zero. For example, 3725 seconds formats as 01:02:05; hours do
            // not wrap, so 90000 seconds shows 25:00:00.
            var duration = (int)Math.Max(0, now - _connectedSinceUtcSeconds);
            DurationText.Text = $"{duration / 3600:00}:{(duration % 3600) / 60:00}:{duration % 60:00}";
        }
        else
        {
            _connectedSinceUtcSeconds = 0;
            DurationText.Text = "";
        }

        if (!string.IsNullOrWhiteSpace(status.LastError))
        {
            ErrorText.Visibility = Visibility.Visible;
            // The ADMIN_REQUIRED code is swapped for a localized message; any other error text is
            // shown as given.
            ErrorText.Text = status.LastError == "ADMIN_REQUIRED" 
                ? LocalizationHelper.GetString("error_admin_required") 
                : status.LastError;
        }
        else
        {
            ErrorText.Visibility = Visibility.Collapsed;
            ErrorText.Text = "";
        }
    }

    private async void Toggle_Toggled(object sender, bool next)
    {
        await ToggleAsync(next);
    }

    private async Task ToggleAsync(bool next)
    {
        try
        {
            // A successful elevated relaunch shuts this process down. If the relaunch fails, the
            // exception thrown is swallowed by the empty catch, so the only visible effect is the
            // refresh.
            if (!Infrastructure.AdminElevation.IsRunningAsAdmin())
            {
                if (Infrastructure.AdminElevation.TryRelaunchAsAdmin())
                {
                    Application.Current.Shutdown();
                    return;
                }

                throw new InvalidOperationException(LocalizationHelper.GetString("error_admin_required"));
            }

            if (next)
                await _tunnel.StartAsync();
            else
                await _tunnel.StopAsync();
        }
        catch
        {
            // swallow errors - the tunnel service will update status
        }
        finally
        {
            // Refresh runs after success or failure, so the toggle returns to whatever state the
            // service actually reports.
            Refresh();
        }
    }
}
