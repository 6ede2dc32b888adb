using GarbeTra.Core;
using GarbeTra.Core.Keys;
using GarbeTra.Core.Net;

namespace GarbeTra.Tests;

public class ProfileTests
{
    private const string Key = "KEY-PROFILE-00001";

    [Fact]
    public async Task KeyInfoGivesTheAccountsFields()
    {
        Backend.Write([Backend.Account(Key, activated: true)]);

        var info = await new KeyApiClient().FetchKeyInfoAsync(Key);

        // The expected values come from Backend.Account's defaults for this key, with the status
        // text "active" mapped to KeyStatus.Active.
        Assert.Equal(new KeyInfo("user-" + Key, "id-" + Key, "Home", KeyStatus.Active, "Acme Tunnels", "https://t.me/acme_support", true), info);
    }

    [Fact]
    public async Task DeletedAndUnknownKeysAreRefused()
    {
        Backend.Write([Backend.Account(Key, status: "deleted", activated: true)]);
        var api = new KeyApiClient();

        Assert.Equal("key_deleted", (await Assert.ThrowsAsync<GartatraApiException>(() => api.FetchKeyInfoAsync(Key))).Code);
        Assert.Equal("invalid_key", (await Assert.ThrowsAsync<GartatraApiException>(() => api.FetchKeyInfoAsync("KEY-NOBODY-KNOWS-THIS"))).Code);
    }

    [Fact]
    public async Task PersonalAccountGivesTheAccountsLink()
    {
        Backend.Write([Backend.Account(Key, activated: true)]);

        Assert.Equal("https://account.acme.example/login?for=" + Key, await new KeyApiClient().FetchProfileAuthLinkAsync(Key));
    }

    [Fact]
    public async Task ResetDeactivatesTheKeyAndLeavesNoToken()
    {
        Backend.Write([Backend.Account(Key)]);
        await Backend.ActivateAsync(Key);

        var token = KeyTokenCodec.DecryptFromBase64(new TokenStore().GetEncryptedToken()!);
        await new KeyApiClient().DeactivateAsync(token!);
        new TokenStore().Clear();

        Assert.Null(new TokenStore().GetEncryptedToken());
        Assert.False(Backend.IsActivated(Key));
    }
}
