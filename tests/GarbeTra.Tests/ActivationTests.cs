using GarbeTra.Core;
using GarbeTra.Core.Keys;
using GarbeTra.Core.Net;

namespace GarbeTra.Tests;

public class ActivationTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ActivatesALinkOrARawKeyAndKeepsItsEncryptedToken(bool asLink)
    {
        const string key = "KEY-ACTIVATE-0001";
        Backend.Write([Backend.Account(key)]);
        // Clearing the store first ensures that the stored token can only come from this
        // activation.
        new TokenStore().Clear();

        await Backend.ActivateAsync(asLink ? "gartatra://" + KeyTokenCodec.EncryptToBase64(key) : key);

        var stored = new TokenStore().GetEncryptedToken();
        Assert.NotNull(stored);
        Assert.Equal(key, KeyTokenCodec.DecryptFromBase64(stored));
        Assert.True(Backend.IsActivated(key));
    }

    [Theory]
    [InlineData("")]
    [InlineData("gartatra://QUJD")]
    [InlineData("gartatra://QUJDREVGR0hJSktMTU5PUFFS")]
    [InlineData("KEY-TOO-SHORT")]
    public void EmptyShortOrForeignInputIsAnInvalidLink(string input)
    {
        var ex = Assert.Throws<GartatraApiException>(() => ActivationTokenParser.Parse(input));
        Assert.Equal("activation_invalid_link", ex.Code);
    }

    [Fact]
    public async Task UnknownKeyIsNotFoundAndASecondActivationIsRefused()
    {
        const string key = "KEY-ACTIVATE-0002";
        Backend.Write([Backend.Account(key)]);
        var api = new KeyApiClient();

        var unknown = await Assert.ThrowsAsync<GartatraApiException>(() => api.ActivateKeyAsync("KEY-NOBODY-KNOWS-THIS"));
        Assert.Equal("key_not_found", unknown.Code);

        await api.ActivateKeyAsync(key);
        var again = await Assert.ThrowsAsync<GartatraApiException>(() => api.ActivateKeyAsync(key));
        Assert.Equal("key_already_activated", again.Code);
    }
}
