namespace GarbeTra.Core;

/// <summary>
/// Backend or activation error with a stable code (see LocalizationHelper's error_* texts).
/// </summary>
public sealed class GartatraApiException : Exception
{
    public string Code { get; }

    public GartatraApiException(string code, string message) : base(message)
    {
        Code = code;
    }

    public GartatraApiException(string code, string message, Exception inner) : base(message, inner)
    {
        Code = code;
    }
}
