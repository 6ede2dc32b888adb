/*
 * Hosts one content area that shows an activation screen, a connection screen or a profile screen.
 * The first two are chosen by whether TokenStore holds a non-blank encrypted token. Each view is
 * built on first use and then reused, and the two views' events drive switching between them.
 * _currentTab only decides which tab label and icon are highlighted. Closing the window hides it
 * instead of ending the app, and the tray toggle starts or stops the tunnel directly, relaunching
 * elevated when the process is not running as admin.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using GarbeTra.Core;
using GarbeTra.Infrastructure;
using GarbeTra.Services.Tunnel;
using GarbeTra.Views;

namespace GarbeTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Filled lazily by the Ensure methods and kept for the window's lifetime, so each view's event
    /// handlers are attached once and the view is reused on later visits.
    /// </summary>
    private ActivationView? _activationView;
    private ConnectionView? _connectionView;
    private ProfileView? _profileView;

    private readonly LocalTunnelService _tunnel = App.Services.LocalTunnelService;

    /// <summary>
    /// Holds only "connection" or "profile"; the activation screen also sets "connection", so it
    /// highlights the connection tab.
    /// </summary>
    private string _currentTab = "connection";

    public MainWindow()
    {
        InitializeComponent();
        NavigateToInitial();
        UpdateTabSelection();
        
        // Pre-fetch profile info in background so it's ready when user switches tabs
        try
        {
            App.Services.ProfileInfoService.Prefetch();
        }
        catch
        {
            // Ignore prefetch errors - will retry when user switches to profile tab
        }
    }

    /// <summary>
    /// Because Cancel is set, the window object and its cached views survive, so a later Show
    /// brings back the same state.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Keep the background tray app running when the UI is closed.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    /// <summary>
    /// A Running tunnel is stopped; any other state, including Error or Stopping, leads to a start
    /// attempt. Without admin rights it relaunches elevated and shuts this process down only if the
    /// relaunch reports success; otherwise it returns without starting. Exceptions are swallowed,
    /// so no error reaches the UI from here.
    /// </summary>
    internal async Task ToggleConnectionFromTrayAsync()
    {
        try
        {
            if (_tunnel.GetStatus().State == TunnelState.Running)
            {
                await _tunnel.StopAsync();
                return;
            }

            if (!AdminElevation.IsRunningAsAdmin())
            {
                if (AdminElevation.TryRelaunchAsAdmin())
                    Application.Current.Shutdown();
                return;
            }

            await _tunnel.StartAsync();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// A missing, empty or whitespace-only token all count as not activated.
    /// </summary>
    private void NavigateToInitial()
    {
        var store = new TokenStore();
        var encryptedToken = store.GetEncryptedToken();
        if (string.IsNullOrWhiteSpace(encryptedToken))
            ShowActivation();
        else
            ShowConnection();
    }

    private void EnsureActivationView()
    {
        if (_activationView is not null) return;
        _activationView = new ActivationView();
        // Cached profile info is dropped and fetched again before the connection view appears, so
        // the profile tab reflects the newly stored token.
        _activationView.ActivationSucceeded += (_, _) =>
        {
            // Invalidate cache and prefetch new profile info
            try
            {
                App.Services.ProfileInfoService.Invalidate();
                App.Services.ProfileInfoService.Prefetch();
            }
            catch
            {
                // Ignore prefetch errors
            }
            ShowConnection();
        };
    }

    private void EnsureConnectionView()
    {
        if (_connectionView is not null) return;
        _connectionView = new ConnectionView();
        // ConnectionView raises this when a refresh finds the stored token gone.
        _connectionView.ActivationRequested += (_, _) => ShowActivation();
    }

    private void EnsureProfileView()
    {
        if (_profileView is not null) return;
        _profileView = new ProfileView();
    }

    private void ShowActivation()
    {
        _currentTab = "connection";
        EnsureActivationView();
        ContentHost.Content = _activationView;
        UpdateTabSelection();
    }

    private void ShowConnection()
    {
        _currentTab = "connection";
        EnsureConnectionView();
        ContentHost.Content = _connectionView;
        UpdateTabSelection();
    }

    private void ShowProfile()
    {
        _currentTab = "profile";
        EnsureProfileView();
        ContentHost.Content = _profileView;
        UpdateTabSelection();
    }

    /// <summary>
    /// active is true for both the activation and connection screens; the profile tab uses the
    /// inverse, so exactly one tab is highlighted. Missing theme resources fall back to green and
    /// gray.
    /// </summary>
    private void UpdateTabSelection()
    {
        var active = _currentTab == "connection";
        
        // Find resources for colors
        var primaryBrush = (System.Windows.Media.Brush?)TryFindResource("GartatraBrandPrimaryBrush") 
            ?? System.Windows.Media.Brushes.Green;
        var subtleBrush = (System.Windows.Media.Brush?)TryFindResource("GartatraSubtleTextBrush") 
            ?? System.Windows.Media.Brushes.Gray;
        
        TabConnectionIcon.Foreground = active ? primaryBrush : subtleBrush;
        TabConnectionLabel.Foreground = active ? primaryBrush : subtleBrush;
        TabProfileIcon.Foreground = !active ? primaryBrush : subtleBrush;
        TabProfileLabel.Foreground = !active ? primaryBrush : subtleBrush;
    }

    /// <summary>
    /// The token is read again on every click, so a token removed since startup sends the user to
    /// activation instead of the connection view.
    /// </summary>
    private void TabConnection_Click(object sender, RoutedEventArgs e)
    {
        var store = new TokenStore();
        var encryptedToken = store.GetEncryptedToken();
        if (string.IsNullOrWhiteSpace(encryptedToken))
            ShowActivation();
        else
            ShowConnection();
    }

    private void TabProfile_Click(object sender, RoutedEventArgs e)
    {
        // Ensure profile info is loaded
        try
        {
            App.Services.ProfileInfoService.Prefetch();
        }
        catch
        {
            // Ignore prefetch errors - profile view will retry
        }
        
        // Prefetch runs before the view is shown so the profile data load is already under way.
        ShowProfile();
    }
}
