/*
 * Fetches the backend configuration as an unparsed response body, authorizing with the caller's
 * token as a Key header and mapping failures to GartatraApiException codes.
 */
using System.Net;
using System.Net.Http;

namespace GarbeTra.Core.Net;

/// <summary>
/// Fetches full configuration from the backend (/configuration with Key auth).
/// </summary>
public sealed class ConfigApiClient : BaseApiClient
{
    public async Task<string> FetchConfigurationRawAsync(string decryptedToken, CancellationToken ct)
    {
        var req = CreateJsonRequest(HttpMethod.Get, "configuration");
        AddKeyAuthorization(req, decryptedToken);

        var (status, body) = await SendAsync(req, ct).ConfigureAwait(false);
        // Both 401 and 403 become invalid_key; any other non-200 status, such as 500, yields
        // configuration_failed with the text "HTTP 500".
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new GartatraApiException("invalid_key", "Invalid key");
        if (status != HttpStatusCode.OK)
            throw new GartatraApiException("configuration_failed", $"Configuration fetch failed (HTTP {(int)status})");

        return body;
    }
}
