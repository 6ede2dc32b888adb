using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace GarbeTra.Core.Net;

/// <summary>
/// Message is always non-empty and trimmed. Every other field is null when it is absent or
/// whitespace in the response.
/// </summary>
public sealed record AlertData(
    string? Title,
    string Message,
    string? Link,
    string? LinkText,
    string? Action,
    string? ManifestUrl);

/// <summary>
/// Fetches the latest optional alert for the app:
/// GET /api/mobile/alert/windows?lang={lang}
/// Alert is shown only when message is non-empty and (payload version is empty/'null' or current &lt; version).
/// </summary>
public sealed class AlertApiClient : BaseApiClient
{
    /// <summary>GET /api/mobile/alert/windows. Returns null if endpoint not available (404) or no alert applies.</summary>
    public async Task<AlertData?> FetchAsync(string lang, string currentVersion, CancellationToken ct)
    {
        // A blank language falls back to "en". Escaping keeps a value containing '&' or '=' from
        // adding query parameters.
        if (string.IsNullOrWhiteSpace(lang)) lang = "en";
        var path = "alert/windows?lang=" + Uri.EscapeDataString(lang);
        var req = CreateJsonRequest(HttpMethod.Get, path);
        AddSecretAuthorization(req);

        var (status, body) = await SendAsync(req, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.NotFound)
            return null; // endpoint not available or no alert configured
        // Every non-200 status gives null rather than an exception. Only a 200 whose body is not
        // JSON throws.
        if (status != HttpStatusCode.OK)
            return null;

        using var doc = ParseJsonOrThrow(body, "invalid_response", "Invalid alert response body");
        var root = doc.RootElement;
        // A missing "message" property counts as empty, so there is no alert.
        var message = root.TryGetProperty("message", out var msgEl) ? (msgEl.GetString() ?? "") : "";
        if (string.IsNullOrWhiteSpace(message)) return null; // no alert if message is empty

        // With no "version" property at all, the alert is shown to every app version.
        if (root.TryGetProperty("version", out var versionEl))
        {
            var alertVersion = (versionEl.GetString() ?? "").Trim();
            // An empty version or the literal "null" (any case) means "all versions".
            var isNullVersion = string.IsNullOrWhiteSpace(alertVersion) || alertVersion.Equals("null", StringComparison.OrdinalIgnoreCase);
            // Current "1.0.13" with alert "1.0.14" is shown. Current "1.0.14" or "1.1" with the
            // same alert returns null.
            if (!isNullVersion && !IsVersionLessThan(currentVersion, alertVersion))
                return null; // only show when current < version (or version is empty/'null')
        }

        var title = root.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
        var link = root.TryGetProperty("link", out var linkEl) ? linkEl.GetString() : null;
        var linkText = root.TryGetProperty("linkText", out var linkTextEl) ? linkTextEl.GetString() : null;
        var action = root.TryGetProperty("action", out var actionEl) ? actionEl.GetString() : null;
        var manifestUrl = root.TryGetProperty("manifestUrl", out var manifestUrlEl) ? manifestUrlEl.GetString() : null;
        // Blank optional fields become null, so callers only need to test for null.
        title = string.IsNullOrWhiteSpace(title) ? null : title;
        link = string.IsNullOrWhiteSpace(link) ? null : link;
        linkText = string.IsNullOrWhiteSpace(linkText) ? null : linkText;
        action = string.IsNullOrWhiteSpace(action) ? null : action;
        manifestUrl = string.IsNullOrWhiteSpace(manifestUrl) ? null : manifestUrl;
        return new AlertData(title, message.Trim(), link, linkText, action, manifestUrl);
    }

    /// <summary>Returns true if <paramref name="a"/> is strictly less than <paramref name="b"/> (e.g. 1.0.13 &lt; 1.0.14).</summary>
    private static bool IsVersionLessThan(string a, string b)
    {
        // Non-numeric or empty segments count as 0, so "1.x" equals "1.0". A null version parses
        // as "0".
        static int[] Parse(string? v) => (v ?? "0").Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
        var pa = Parse(a);
        var pb = Parse(b);
        // The shorter version is padded with zeros: "1.2" equals "1.2.0", and "1.2" is less than
        // "1.2.1".
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var va = i < pa.Length ? pa[i] : 0;
            var vb = i < pb.Length ? pb[i] : 0;
            if (va != vb) return va < vb;
        }
        // Equal versions are not less, so an alert stops once the app reaches its version.
        return false;
    }
}
