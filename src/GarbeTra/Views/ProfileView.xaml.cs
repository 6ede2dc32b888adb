/*
 * Shows the current key's profile and lets the user act on it. When the view loads, it shows the
 * logo and version, then RefreshAsync gets key info from ProfileInfoService and copies it into
 * private fields. Those fields decide which cards are visible and what the titles, key id and
 * support subtitle say, and the button handlers read the same fields. Reset stops the local
 * tunnel, tries to deactivate the key on the server, clears the token store, invalidates the
 * profile service and refreshes. ShowToastAsync shares one notification element among callers, and
 * _copiedCts records which call currently owns it.
 */
using GarbeTra.Infrastructure;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace GarbeTra.Views;

public partial class ProfileView : UserControl
{
    /// <summary>
    /// Blank means no active key; it hides AccountHeader, KeyCard and ProviderCard and disables the
    /// copy button.
    /// </summary>
    private string _keyId = "";
    private string _keyName = "";
    private string _providerName = "";
    /// <summary>
    /// Decides whether the account hint and PersonalAccountButton are shown; it only matters when
    /// ProviderCard itself is visible.
    /// </summary>
    private bool _providerAccessAccount;
    /// <summary>
    /// When not blank, TelegramButton opens this link instead of the built-in fallback and the
    /// subtitle switches to the support text.
    /// </summary>
    private string _providerTelegram = "";
    /// <summary>
    /// Belongs to the most recent toast; an older toast compares its own source against this field
    /// before hiding the notification.
    /// </summary>
    private System.Threading.CancellationTokenSource? _copiedCts;

    public ProfileView()
    {
        InitializeComponent();
        // The logo and version are set before the await, so they appear even while the profile
        // fetch is still running; each Loaded event triggers another refresh.
        Loaded += async (_, __) =>
        {
            TryLoadLogo();
            VersionText.Text = LocalizationHelper.GetString("version_label") + " " + AppVersion.GetVersionString();
            await RefreshAsync();
        };
    }

    /// <summary>
    /// Looks in the application directory first, then in its Assets subfolder; if neither file
    /// exists the image is left unchanged.
    /// </summary>
    private void TryLoadLogo()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var root = System.IO.Path.Combine(baseDir, "info_logo.png");
            var inAssets = System.IO.Path.Combine(baseDir, "Assets", "info_logo.png");
            var path = System.IO.File.Exists(root) ? root : (System.IO.File.Exists(inAssets) ? inAssets : null);
            if (string.IsNullOrWhiteSpace(path)) return;

            using var fs = System.IO.File.OpenRead(path);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the using scope ends without the bitmap later reading a closed stream.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = fs;
            bmp.EndInit();
            InfoLogoImage.Source = bmp;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Refreshes the key, provider and support UI from the profile service; a failed fetch is
    /// treated the same as having no key.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            StatusText.Text = "";

            Core.Keys.KeyInfo? info;
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
            // updates below require.
            try { info = await App.Services.ProfileInfoService.GetOrFetchAsync().ConfigureAwait(true); } catch { info = null; }

            // Если ключа нет или info неизвестен — показываем пустое состояние и выходим.
            if (info == null)
            {
                // The fields are cleared so the copy, support and personal-account handlers no
                // longer act on a previous key's data after a reset.
                _keyId = "";
                _keyName = "";
                _providerName = "";
                _providerAccessAccount = false;
                _providerTelegram = "";
                try
                {
                    if (AccountHeader != null) AccountHeader.Visibility = Visibility.Collapsed;
                    if (ProviderCard != null) ProviderCard.Visibility = Visibility.Collapsed;
                    if (KeyCard != null) KeyCard.Visibility = Visibility.Collapsed;
                }
                catch { }
                return;
            }

            _keyId = info.KeyId ?? "";
            _keyName = info.KeyName ?? "";
            _providerName = info.ProviderName ?? "";
            _providerAccessAccount = info.ProviderAccessAccount;
            _providerTelegram = info.ProviderTelegram ?? "";

            // Спрячем карточку ключа, если KeyId пустой (токен есть, но ключ не активирован/нет в профиле)
            try
            {
                // A key with an empty KeyId hides the header and key card; ApplyProviderCard also
                // checks _keyId, so the provider card is hidden as well.
                bool hasKey = !string.IsNullOrWhiteSpace(_keyId);
                if (AccountHeader != null) AccountHeader.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
                if (KeyCard != null) KeyCard.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }

            // Both helpers read the fields assigned above, so they must run after those
            // assignments.
            ApplyProviderCard();
            ApplyKeyTitle();
            KeyIdText.Text = _keyId;
            CopyKeyButton.IsEnabled = !string.IsNullOrWhiteSpace(_keyId);

            if (TelegramSubtitleText != null)
            {
                TelegramSubtitleText.Text = !string.IsNullOrWhiteSpace(_providerTelegram)
                    ? LocalizationHelper.GetString("telegram_support_description")
                    : LocalizationHelper.GetString("telegram_description");
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalizationHelper.GetErrorMessage(ex);
        }
    }

    /// <summary>
    /// Builds the title from three runs: a prefix in the brand brush, a space, and the trimmed key
    /// name, or "-" when the name is blank. The runs are cleared first so repeated refreshes do not
    /// append to the old title. If the brush resource is not found, green is used instead.
    /// </summary>
    private void ApplyKeyTitle()
    {
        try
        {
            if (KeyTitleText == null) return;
            KeyTitleText.Inlines.Clear();

            var brand = (System.Windows.Media.Brush)(TryFindResource("GartatraBrandPrimaryBrush")
                        ?? System.Windows.Media.Brushes.Green);

            var name = string.IsNullOrWhiteSpace(_keyName) ? "-" : _keyName.Trim();

            KeyTitleText.Inlines.Add(new System.Windows.Documents.Run(LocalizationHelper.GetString("key_activated_prefix")) { Foreground = brand });
            KeyTitleText.Inlines.Add(new System.Windows.Documents.Run(" "));
            KeyTitleText.Inlines.Add(new System.Windows.Documents.Run(name));
        }
        catch { }
    }

    private void ApplyProviderCard()
    {
        try
        {
            if (ProviderCard == null) return;
            // Both values are needed; for example, KeyId "A1" with a blank provider name collapses
            // the card and leaves the hint and button as they were.
            bool hasData = !string.IsNullOrWhiteSpace(_keyId) && !string.IsNullOrWhiteSpace(_providerName);
            ProviderCard.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
            if (!hasData) return;

            if (ProviderTitleText != null)
            {
                ProviderTitleText.Inlines.Clear();
                var brand = (System.Windows.Media.Brush)(TryFindResource("GartatraBrandPrimaryBrush")
                            ?? System.Windows.Media.Brushes.Green);
                ProviderTitleText.Inlines.Add(new System.Windows.Documents.Run(LocalizationHelper.GetString("provider_card_title_prefix")) { Foreground = brand });
                ProviderTitleText.Inlines.Add(new System.Windows.Documents.Run(" "));
                ProviderTitleText.Inlines.Add(new System.Windows.Documents.Run(_providerName));
            }

            var enabled = _providerAccessAccount;

            if (ProviderAccountHintText != null)
            {
                ProviderAccountHintText.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            }
            if (PersonalAccountButton != null)
            {
                PersonalAccountButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch { }
    }

    private void CopyKeyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the key id and shows the localized "copied" toast.
            if (string.IsNullOrWhiteSpace(_keyId)) return;
            Clipboard.SetText(_keyId);
            StatusText.Text = "";
            // Show notification
            _ = ShowToastAsync(LocalizationHelper.GetString("copied"));
        }
        catch { }
    }

    /// <summary>
    /// Shows the message for 1500 ms and then hides it unless a newer toast has taken over. For
    /// example, copying at 0 s and again at 1 s cancels the first delay; its finally block sees
    /// that _copiedCts now holds the second source and leaves the notification visible, and the
    /// second call hides it at 2.5 s.
    /// </summary>
    private async System.Threading.Tasks.Task ShowToastAsync(string message)
    {
        System.Threading.CancellationTokenSource? cts = null;
        try
        {
            if (CopiedNotification == null) return;
            if (ToastText != null) ToastText.Text = message;
            // cancel previous toast if any
            try { _copiedCts?.Cancel(); _copiedCts?.Dispose(); } catch { }
            // Stored before the await so that any later call can cancel this delay.
            cts = new System.Threading.CancellationTokenSource();
            _copiedCts = cts;
            CopiedNotification.Visibility = Visibility.Visible;

            await System.Threading.Tasks.Task.Delay(1500, cts.Token).ConfigureAwait(true);
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
            // индикатор перезапущен новым копированием — не скрываем
        }
        catch { }
        finally
        {
            try
            {
                // Hides the notification only if this call is still the latest toast; a toast that
                // has been replaced leaves it visible.
                if (CopiedNotification != null && ReferenceEquals(_copiedCts, cts))
                    CopiedNotification.Visibility = Visibility.Collapsed;
            }
            catch { }
        }
    }

    /// <summary>
    /// Reset asks for confirmation, with the host window as dialog owner or the main window if
    /// there is no host; any answer other than OK leaves everything unchanged.
    /// </summary>
    private async void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = "";

            var title = LocalizationHelper.GetString("reset_settings");
            var msg = LocalizationHelper.GetString("reset_settings_confirm");
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            var confirm = owner != null ? MessageBox.Show(owner, msg, title, MessageBoxButton.OKCancel) : MessageBox.Show(msg, title, MessageBoxButton.OKCancel);
            if (confirm != MessageBoxResult.OK) return;

            try
            {
                if (sender is Button reset)
                {
                    // Disabled for the rest of the operation so the reset cannot run again during
                    // the awaits; the finally block re-enables it on every exit path.
                    reset.IsEnabled = false;
                }
            }
            catch { }

            _ = ShowToastAsync(LocalizationHelper.GetString("resetting_settings"));

            // The tunnel is stopped before the token is removed; a failure to stop does not halt
            // the reset.
            try { await App.Services.LocalTunnelService.StopAsync(); } catch { }

            // Only an exception sets this to false; a missing or blank token skips the server call
            // and counts as success.
            bool deactivationOk = true;
            try
            {
                var store = new Core.TokenStore();
                var encrypted = store.GetEncryptedToken();
                if (!string.IsNullOrWhiteSpace(encrypted))
                {
                    var token = Core.Keys.KeyTokenCodec.DecryptFromBase64(encrypted);
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        await new Core.Net.KeyApiClient().DeactivateAsync(token);
                    }
                }
            }
            catch
            {
                deactivationOk = false;
            }

            if (!deactivationOk)
            {
                var failText = LocalizationHelper.GetString("error_key_deactivation_failed");
                var confirmText = LocalizationHelper.GetString("reset_deactivation_failed_confirm");
                var result = owner != null
                    ? MessageBox.Show(owner, failText + Environment.NewLine + Environment.NewLine + confirmText, title, MessageBoxButton.OKCancel)
                    : MessageBox.Show(failText + Environment.NewLine + Environment.NewLine + confirmText, title, MessageBoxButton.OKCancel);

                if (result != MessageBoxResult.OK)
                {
                    // Cancelling here keeps the stored token and the current UI as they are.
                    return;
                }
            }

            // The token is cleared first and the profile service invalidated next, so the refresh
            // that follows runs only after the token is gone.
            new Core.TokenStore().Clear();
            try { App.Services.ProfileInfoService.Invalidate(); } catch { }
            await RefreshAsync();
            // Clears any status text left by RefreshAsync before the completion toast is shown.
            StatusText.Text = "";
            _ = ShowToastAsync(LocalizationHelper.GetString("reset_done"));
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalizationHelper.GetErrorMessage(ex);
        }
        finally
        {
            try
            {
                if (sender is Button reset)
                {
                    reset.IsEnabled = true;
                }
            }
            catch { }
        }
    }

    private void TelegramButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A blank provider link falls back to the built-in link; either one must pass IsWebUrl
            // before the shell opens it.
            var url = !string.IsNullOrWhiteSpace(_providerTelegram) ? _providerTelegram : "https://t.me/example_channel";
            if (!IsWebUrl(url)) return;
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Asks the key API for a profile sign-in link and opens it. If no token is stored, nothing
    /// happens; a token that decrypts to null or a link that is not http(s) produces an error
    /// message in StatusText.
    /// </summary>
    private async void PersonalAccountButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = "";
            var store = new Core.TokenStore();
            var enc = store.GetEncryptedToken();
            if (string.IsNullOrWhiteSpace(enc)) return;
            var token = Core.Keys.KeyTokenCodec.DecryptFromBase64(enc) ?? throw new InvalidOperationException("invalid token");

            var api = new Core.Net.KeyApiClient();
            var link = await api.FetchProfileAuthLinkAsync(token);
            if (!IsWebUrl(link)) throw new InvalidOperationException("invalid link");
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalizationHelper.GetErrorMessage(ex);
        }
    }

    /// <summary>
    /// True only for absolute URIs with the http or https scheme; null, relative text such as
    /// "profile", and schemes such as "mailto" all return false.
    /// </summary>
    private static bool IsWebUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private void WebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the fixed product website through the shell; any failure leaves the view as it
            // is.
            Process.Start(new ProcessStartInfo("https://www.product.example") { UseShellExecute = true });
        }
        catch { }
    }
}
