/*
 * Maps fixed text keys to English UI strings and turns exceptions into messages for the user.
 * GetString looks a key up in one shared, read-only dictionary, and GetErrorMessage reuses that
 * dictionary by putting "error_" in front of a GartatraApiException's Code. An unknown key or code
 * falls back to the key itself or to the exception's own message, so a missing entry does not
 * throw.
 */
using GarbeTra.Core;

namespace GarbeTra.Infrastructure;

public static class LocalizationHelper
{
    /// <summary>
    /// Keys are case-sensitive. Entries starting with "error_" also serve GetErrorMessage, so
    /// error_admin_required is reached by an exception whose Code is "admin_required".
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["activate_button"] = "Activate",
        ["activating_button"] = "Activating…",
        ["copied"] = "Copied",
        ["error_admin_required"] = "Administrator rights are required to connect.",
        ["error_key_deactivation_failed"] = "The key could not be deactivated.",
        ["key_activated_prefix"] = "Key activated:",
        ["provider_card_title_prefix"] = "Provider:",
        ["reset_deactivation_failed_confirm"] = "Reset the settings anyway?",
        ["reset_done"] = "Settings reset",
        ["reset_settings"] = "Reset settings",
        ["reset_settings_confirm"] = "Reset the settings? The key will be deactivated on this device.",
        ["resetting_settings"] = "Resetting settings…",
        ["status_connected"] = "Connected",
        ["status_connecting"] = "Connecting…",
        ["status_disconnected"] = "Disconnected",
        ["status_disconnecting"] = "Disconnecting…",
        ["status_error"] = "Error",
        ["telegram_description"] = "News and updates",
        ["telegram_support_description"] = "Your provider's support",
        ["tray_connect"] = "Connect",
        ["tray_disconnect"] = "Disconnect",
        ["tray_exit"] = "Exit",
        ["tray_show"] = "Show",
        ["tray_tooltip"] = "GarbeTra",
        ["version_label"] = "Version",
        ["error_activation_invalid_link"] = "Invalid activation link or key.",
        ["error_key_not_found"] = "Key not found.",
        ["error_key_already_activated"] = "This key is already activated.",
        ["error_invalid_key"] = "Invalid key.",
        ["error_invalid_response"] = "Unexpected response from the server.",
        ["error_key_deleted"] = "This key was deleted.",
        ["error_profile_link_failed"] = "Could not open the personal account.",
        ["error_deactivation_failed"] = "The key could not be deactivated.",
        ["error_configuration_failed"] = "Could not get the connection configuration.",
    };

    /// <summary>
    /// A missing key returns the key itself, so GetString("unknown") yields "unknown".
    /// </summary>
    public static string GetString(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Code "key_not_found" looks up "error_key_not_found" and gives "Key not found."; any other
    /// exception type, or a code without an entry, falls back to ex.Message.
    /// </summary>
    public static string GetErrorMessage(Exception ex) =>
        ex is GartatraApiException api && Texts.TryGetValue("error_" + api.Code, out var text) ? text : ex.Message;
}
