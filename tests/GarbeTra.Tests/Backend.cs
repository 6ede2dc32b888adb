using System.Text.Json;
using System.Text.Json.Nodes;
using GarbeTra.Core;
using GarbeTra.Core.Keys;
using GarbeTra.Core.Net;

// The tests share TokenStore's file, the state folder and the clients' HttpClient.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeTra.Tests;

/// <summary>
/// Writes the data file that the backend stand-in answers from (its path: GARBETRA_BACKEND_DATA, set by tests/run.sh).
/// </summary>
internal static class Backend
{
    /// <summary>
    /// Only tests/run.sh sets this, so a run without it fails here.
    /// </summary>
    private static string DataPath =>
        Environment.GetEnvironmentVariable("GARBETRA_BACKEND_DATA") ?? throw new InvalidOperationException("Run the tests with tests/run.sh");

    /// <summary>
    /// Defaults: active and not yet activated; the derived ids and link are what ProfileTests
    /// expects.
    /// </summary>
    public static object Account(string key, string status = "active", bool activated = false, string configuration = "[Interface]\nAddress = 10.8.0.2/32\n") => new
    {
        id = "user-" + key,
        key,
        keyId = "id-" + key,
        keyName = "Home",
        status,
        activated,
        provider = new { name = "Acme Tunnels", telegram = "https://t.me/acme_support", accessAccount = true },
        authLink = "https://account.acme.example/login?for=" + key,
        configuration,
    };

    /// <summary>
    /// alertCheckInterval 900 is what SettingsAndAlertTests expects; an empty alerts object gives
    /// 404 for every language.
    /// </summary>
    public static void Write(object[] accounts, object? alerts = null) =>
        File.WriteAllText(DataPath, JsonSerializer.Serialize(new { settings = new { alertCheckInterval = 900 }, alerts = alerts ?? new { }, accounts }));

    /// <summary>
    /// Single throws when the key is absent or listed twice.
    /// </summary>
    public static bool IsActivated(string key) =>
        JsonNode.Parse(File.ReadAllText(DataPath))!["accounts"]!.AsArray().Single(a => (string?)a!["key"] == key)!["activated"]!.GetValue<bool>();

    /// <summary>What ActivationView does with the user's input.</summary>
    public static async Task ActivateAsync(string input)
    {
        var parsed = ActivationTokenParser.Parse(input);
        await new KeyApiClient().ActivateKeyAsync(parsed.DecryptedToken);
        // Stored only after the backend accepts the key, so a refused activation leaves the store
        // as it was.
        new TokenStore().SetEncryptedToken(parsed.EncryptedTokenBase64);
    }
}
