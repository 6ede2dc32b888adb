/*
 * Takes pasted activation text, parses it, and sends the decrypted token to the key API. Only
 * after that call succeeds does it store the encrypted form and raise ActivationSucceeded. The
 * button is disabled and a progress indicator shown during the request, and both are restored in
 * finally whatever the outcome. On each Loaded the logo is looked up beside the executable or in
 * an Assets folder, and the form is cleared.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GarbeTra.Core;
using GarbeTra.Core.Keys;
using GarbeTra.Core.Net;
using GarbeTra.Infrastructure;

namespace GarbeTra.Views;

public partial class ActivationView : UserControl
{
    /// <summary>
    /// Raised only after both the API activation and the token store write succeed.
    /// </summary>
    public event EventHandler? ActivationSucceeded;

    public ActivationView()
    {
        InitializeComponent();
        // Loaded fires again whenever MainWindow puts this view back into its content host, so the
        // input and error text are reset on each visit.
        Loaded += (_, _) =>
        {
            TryLoadLogo();
            ClearForm();
        };
    }

    private void TryLoadLogo()
    {
        try
        {
            var appDir = AppContext.BaseDirectory;
            var candidateRoot = Path.Combine(appDir, "info_logo.png");
            var candidateAssets = Path.Combine(appDir, "Assets", "info_logo.png");
            // The root-folder file wins over the Assets copy; if neither exists the logo is left
            // empty.
            var logoPath = File.Exists(candidateRoot) ? candidateRoot : (File.Exists(candidateAssets) ? candidateAssets : null);

            if (string.IsNullOrWhiteSpace(logoPath))
                return;

            using var stream = File.OpenRead(logoPath);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, which lets the using declaration
            // dispose the file stream when the method ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();

            InfoLogoImage.Source = bitmap;
        }
        catch
        {
            // Ignore logo failures to avoid blocking activation flow.
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        await ActivateAsync();
    }

    private async Task ActivateAsync()
    {
        ActivationError.Text = "";
        ActivateButton.IsEnabled = false;
        ActivateProgress.Visibility = Visibility.Visible;
        try
        {
            ActivateButtonText.Text = LocalizationHelper.GetString("activating_button");
        }
        catch
        {
            // Ignore localization errors - use existing text
        }

        try
        {
            // Null input becomes an empty string before trimming.
            var raw = (ActivationInput.Text ?? "").Trim();
            var parsed = ActivationTokenParser.Parse(raw);
            var api = new KeyApiClient();
            // Activating before saving means a rejected key leaves any stored token untouched. A
            // failure in parsing, the API call or the store lands in the catch and is shown as a
            // localized message.
            await api.ActivateKeyAsync(parsed.DecryptedToken);

            var store = new TokenStore();
            // Only the base64 encrypted form is persisted, not the decrypted token.
            store.SetEncryptedToken(parsed.EncryptedTokenBase64);

            ClearForm();
            ActivationSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ActivationError.Text = LocalizationHelper.GetErrorMessage(ex);
        }
        finally
        {
            ActivateProgress.Visibility = Visibility.Collapsed;
            try
            {
                ActivateButtonText.Text = LocalizationHelper.GetString("activate_button");
            }
            catch
            {
                // Ignore localization errors - use existing text
            }
            ActivateButton.IsEnabled = true;
        }
    }

    private void ClearForm()
    {
        try
        {
            ActivationInput.Text = "";
            ActivationError.Text = "";
        }
        catch
        {
            // Ignore clear errors
        }
    }
}
