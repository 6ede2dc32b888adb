namespace GarbeTra.Core.Keys;

public sealed record ParsedActivationToken(string EncryptedTokenBase64, string DecryptedToken);

public static class ActivationTokenParser
{
    public static ParsedActivationToken Parse(string input)
    {
        var raw = (input ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw))
            throw new GartatraApiException("activation_invalid_link", "Invalid activation link");

        if (raw.StartsWith("gartatra://", StringComparison.OrdinalIgnoreCase))
        {
            // At least 16 characters must follow the scheme before the native decrypt is tried.
            if (raw.Length < "gartatra://".Length + 16)
                throw new GartatraApiException("activation_invalid_link", "Invalid activation link");

            var encrypted = raw["gartatra://".Length..].Trim().TrimStart('/');
            var decrypted = KeyTokenCodec.DecryptFromBase64(encrypted)
                             ?? throw new GartatraApiException("activation_invalid_link", "Invalid activation link");
            return new ParsedActivationToken(encrypted, decrypted);
        }

        // A bare token also needs 16 or more characters after trimming.
        if (raw.Length < 16)
            throw new GartatraApiException("activation_invalid_link", "Invalid activation link");

        var enc = KeyTokenCodec.EncryptToBase64(raw)
                   ?? throw new GartatraApiException("activation_invalid_link", "Invalid activation link");
        return new ParsedActivationToken(enc, raw);
    }
}
