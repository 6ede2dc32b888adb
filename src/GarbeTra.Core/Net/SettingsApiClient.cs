/*
 * Fetches remote settings with secret authorization and returns null when the server does not
 * answer 200.
 */
using System.Net;
using System.Text.Json;

namespace GarbeTra.Core.Net;

public sealed record RemoteSettings(int? AlertCheckIntervalSeconds);

public sealed class SettingsApiClient : BaseApiClient
{
    public async Task<RemoteSettings?> FetchAsync(CancellationToken ct)
    {
        var req = CreateJsonRequest(HttpMethod.Get, "settings");
        AddSecretAuthorization(req);

        var (status, body) = await SendAsync(req, ct).ConfigureAwait(false);
        if (status != HttpStatusCode.OK)
            return null;

        using var doc = ParseJsonOrThrow(body, "invalid_response", "Invalid settings response body");
        int? interval = null;
        // Only a positive whole number is kept; a missing field, 0, -5 or 2.5 leaves the interval
        // null.
        if (doc.RootElement.TryGetProperty("alertCheckInterval", out var v) && v.TryGetInt32(out var sec) && sec > 0)
            interval = sec;

        return new RemoteSettings(interval);
    }
}
