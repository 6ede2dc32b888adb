/*
 * Calls the key backend with the decrypted token: activating it for a Windows device, reading key
 * and provider details, fetching a profile sign-in link and deactivating. Activation sends the
 * token in the JSON body, while the other calls put it in an authorization header. Each call maps
 * HTTP outcomes onto GartatraApiException codes, so callers branch on the code rather than on
 * status numbers; a non-200 response never returns normally.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarbeTra.Core.Keys;

namespace GarbeTra.Core.Net;

public sealed class KeyApiClient : BaseApiClient
{
    /// <summary>
    /// The JsonPropertyName attributes fix the body's field names to value and device.
    /// </summary>
    private sealed class ActivateKeyRequest
    {
        [JsonPropertyName("value")]
        public string Value { get; init; } = "";

        [JsonPropertyName("device")]
        public string Device { get; init; } = "";
    }

    public async Task ActivateKeyAsync(string decryptedToken, CancellationToken ct = default)
    {
        var req = CreateJsonRequest(HttpMethod.Put, "keys/activate", new ActivateKeyRequest
        {
            Value = decryptedToken,
            Device = "windows"
        });

        var (status, body) = await SendAsync(req, ct).ConfigureAwait(false);

        if (status == HttpStatusCode.NotFound)
            throw new GartatraApiException("key_not_found", "Key not found");
        if (status == HttpStatusCode.Conflict)
            throw new GartatraApiException("key_already_activated", "Key already activated");
        // Any other failure includes the trimmed body, cut to 512 characters plus an ellipsis;
        // e.g. HTTP 500 with an empty body gives "Activation error (HTTP 500)".
        if (status != HttpStatusCode.OK)
        {
            var detail = (body ?? "").Trim();
            if (detail.Length > 512) detail = detail[..512] + "…";
            throw new GartatraApiException("activation_failed", $"Activation error (HTTP {(int)status}){(detail.Length > 0 ? ": " + detail : "")}");
        }
    }

    public async Task<KeyInfo?> FetchKeyInfoAsync(string decryptedToken, CancellationToken ct = default)
    {
        var req = CreateJsonRequest(HttpMethod.Get, "info/v2");
        AddKeyAuthorization(req, decryptedToken);
        AddJsonContentTypeHeader(req);

        var (status, body) = await SendAsync(req, ct).ConfigureAwait(false);
        // 401 and 403 both mean the token itself is rejected.
        if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
            throw new GartatraApiException("invalid_key", "Invalid key");
        if (status != HttpStatusCode.OK)
            throw new GartatraApiException("invalid_response", $"Invalid response (HTTP {(int)status})");

        // The document is disposed in the finally block, so it is released on success and on every
        // validation throw below.
        var doc = ParseJsonOrThrow(body, "invalid_response", "Invalid response body");
        try
        {
            var root = doc.RootElement;
            // User id and key id are required; the key name, status and provider block are
            // optional and default to empty, Unknown and no access.
            var userId = root.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(userId))
                throw new GartatraApiException("invalid_response", "No user id");

            if (!root.TryGetProperty("key", out var keyObj))
                throw new GartatraApiException("invalid_response", "No key field");

            var keyId = keyObj.TryGetProperty("id", out var keyIdEl) ? keyIdEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(keyId))
                throw new GartatraApiException("invalid_response", "No key id");

            var keyName = keyObj.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
            var keyStatus = ParseStatus(keyObj.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null);

            var providerName = "";
            string? providerTelegram = null;
            var providerAccess = false;
            if (root.TryGetProperty("provider", out var prov) && prov.ValueKind == JsonValueKind.Object)
            {
                if (prov.TryGetProperty("name", out var pn)) providerName = pn.GetString() ?? "";
                if (prov.TryGetProperty("telegram", out var pt)) providerTelegram = pt.GetString();
                // accessAccount counts only when it is a JSON boolean; a string such as "true"
                // leaves it false.
                if (prov.TryGetProperty("accessAccount", out var aa) && (aa.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    providerAccess = aa.GetBoolean();
            }

            // A deleted key is rejected only after the whole body is read, and its status comes
            // from ParseStatus in any letter case.
            if (keyStatus == KeyStatus.Deleted)
                throw new GartatraApiException("key_deleted", "Key was deleted");

            return new KeyInfo(userId, keyId, keyName, keyStatus, providerName, providerTelegram, providerAccess);
        }
        finally
        {
            doc.Dispose();
        }
    }

    public async Task<string> FetchProfileAuthLinkAsync(string decryptedToken, CancellationToken ct = default)
    {
        var req = CreateJsonRequest(HttpMethod.Get, "profile-link");
        AddKeyAuthorization(req, decryptedToken);
        AddJsonContentTypeHeader(req);

        var (status, body) = await SendAsync(req, ct).ConfigureAwait(false);
        if (status != HttpStatusCode.OK)
            throw new GartatraApiException("profile_link_failed", "profile-link failed");

        using var doc = ParseJsonOrThrow(body, "profile_link_failed", "Invalid profile-link response body");
        if (!doc.RootElement.TryGetProperty("authLink", out var authLinkEl))
            throw new GartatraApiException("profile_link_failed", "Missing authLink");

        // Surrounding whitespace is trimmed, and a null or blank authLink fails the same way as a
        // missing one.
        var link = authLinkEl.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(link))
            throw new GartatraApiException("profile_link_failed", "Missing authLink");
        return link;
    }

    public async Task DeactivateAsync(string decryptedToken, CancellationToken ct = default)
    {
        // The PUT carries an empty body labelled application/json; the token goes only in the
        // authorization header.
        var req = new HttpRequestMessage(HttpMethod.Put, "keys/deactivate")
        {
            Content = new StringContent(string.Empty, Encoding.UTF8, "application/json")
        };
        AddKeyAuthorization(req, decryptedToken);

        // The response body is ignored; only a 200 status counts as success.
        var (status, _) = await SendAsync(req, ct).ConfigureAwait(false);
        if (status != HttpStatusCode.OK)
            throw new GartatraApiException("deactivation_failed", "Deactivation failed");
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Active " maps to Active; null, blank or
    /// any other word maps to Unknown.
    /// </summary>
    private static KeyStatus ParseStatus(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return KeyStatus.Unknown;
        return raw.Trim().ToLowerInvariant() switch
        {
            "active" => KeyStatus.Active,
            "expired" => KeyStatus.Expired,
            "inactive" => KeyStatus.Inactive,
            "deleted" => KeyStatus.Deleted,
            _ => KeyStatus.Unknown
        };
    }
}
