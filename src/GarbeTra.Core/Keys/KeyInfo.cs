namespace GarbeTra.Core.Keys;

/// <summary>
/// Unknown is used for a missing status or any string that ParseStatus does not recognise.
/// </summary>
public enum KeyStatus
{
    Active,
    Expired,
    Inactive,
    Deleted,
    Unknown
}

/// <summary>
/// Snapshot of backend GET /info/v2 response.
/// </summary>
public sealed record KeyInfo(
    string UserId,
    string KeyId,
    string KeyName,
    KeyStatus Status,
    string ProviderName,
    string? ProviderTelegram,
    bool ProviderAccessAccount);
