using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace GarbeTra.Core.Net;

/// <summary>
/// Shared base for backend API clients: single HttpClient, common JSON/auth headers, and error handling.
/// </summary>
public abstract class BaseApiClient
{
    /// <summary>
    /// Handler and Http are read and replaced together, only while HttpGate is held.
    /// </summary>
    private static readonly object HttpGate = new();
    private static SocketsHttpHandler? Handler;
    private static HttpClient? Http;

    /// <summary>
    /// Recreates the shared HTTP handler/client so new requests don't get stuck on a dead pooled connection.
    /// </summary>
    public static void RefreshConnections()
    {
        // The next GetHttp call builds a fresh handler and client. Http is disposed before the
        // handler it wraps.
        lock (HttpGate)
        {
            try { Http?.Dispose(); } catch { /* ignore */ }
            try { Handler?.Dispose(); } catch { /* ignore */ }
            Http = null;
            Handler = null;
        }
    }

    protected static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private static HttpClient GetHttp()
    {
        lock (HttpGate)
        {
            // The client is created lazily, once per refresh.
            return Http ??= CreateHttp();
        }
    }

    private static HttpClient CreateHttp()
    {
        // This is only called under HttpGate, because it assigns the shared Handler.
        Handler = new SocketsHttpHandler
        {
            // All platforms support gzip/deflate/brotli.
            AutomaticDecompression = DecompressionMethods.All,
            // Prevent "stuck on first request" when a pooled keep-alive connection is closed by server/NAT.
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            ConnectTimeout = TimeSpan.FromSeconds(8),
        };
        // The handler is not owned by the client, because RefreshConnections disposes it
        // separately.
        return new HttpClient(Handler, disposeHandler: false)
        {
            BaseAddress = new Uri(BackendConfig.ApiBaseUrl.TrimEnd('/') + "/"),
            // Must be > 8s because server may delay invalid-key responses to mitigate brute force.
            Timeout = TimeSpan.FromSeconds(10),
            DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
        };
    }

    protected static HttpRequestMessage CreateJsonRequest(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, path);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        if (body != null)
        {
            var json = JsonSerializer.Serialize(body, JsonOptions);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        return req;
    }

    protected static void AddJsonContentTypeHeader(HttpRequestMessage req)
    {
        req.Headers.TryAddWithoutValidation("Content-Type", "application/json");
    }

    protected static void AddKeyAuthorization(HttpRequestMessage req, string decryptedToken)
    {
        req.Headers.TryAddWithoutValidation("Authorization", $"Key {decryptedToken}");
    }

    protected static void AddSecretAuthorization(HttpRequestMessage req)
    {
        req.Headers.TryAddWithoutValidation("Authorization", $"Secret {BackendConfig.ApiSecret}");
    }

    protected static async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // Non-success status codes are returned, not thrown, and each caller decides. The response
        // is disposed after its body is read into a string.
        using var resp = await GetHttp().SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (resp.StatusCode, body);
    }

    protected static JsonDocument ParseJsonOrThrow(string body, string code, string message)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (Exception ex)
        {
            // Any parse failure surfaces as GartatraApiException carrying the caller's code, with
            // the original exception as the inner one.
            throw new GartatraApiException(code, message, ex);
        }
    }
}
