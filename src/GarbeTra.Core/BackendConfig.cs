namespace GarbeTra.Core;

/// <summary>
/// Backend address and app secret; the environment variables GARBETRA_API_URL and GARBETRA_API_SECRET set them.
/// </summary>
public static class BackendConfig
{
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("GARBETRA_API_URL") is { Length: > 0 } url ? url : "https://api.product.example/api/mobile/";

    public static string ApiSecret => Environment.GetEnvironmentVariable("GARBETRA_API_SECRET") ?? "";
}
