using GarbeTra.Core;
using GarbeTra.Core.Net;

namespace GarbeTra.Tests;

public class SettingsAndAlertTests
{
    [Fact]
    public async Task RemoteSettingsAreFetchedAndKept()
    {
        Backend.Write([]);

        var settings = await new SettingsApiClient().FetchAsync(CancellationToken.None);
        new RemoteSettingsStore().Set(settings!);

        // 900 is the alertCheckInterval that Backend.Write always puts into settings.
        Assert.Equal(new RemoteSettings(900), settings);
        Assert.Equal(settings, new RemoteSettingsStore().Get());
    }

    [Fact]
    public async Task AnAlertIsShownOnlyBelowItsVersion()
    {
        Backend.Write([], new { en = new { message = "Update available", version = "1.10.0", title = "GarbeTra 1.10", link = "https://www.product.example/download", linkText = "Download", action = "update", manifestUrl = "" } });
        var alerts = new AlertApiClient();

        var alert = await alerts.FetchAsync("en", "1.9.5", CancellationToken.None);

        // The empty manifestUrl comes back as null, and the alert's version is not part of the
        // result.
        Assert.Equal(new AlertData("GarbeTra 1.10", "Update available", "https://www.product.example/download", "Download", "update", null), alert);
        // A version equal to the alert's own 1.10.0 gets no alert, so only older versions see it.
        Assert.Null(await alerts.FetchAsync("en", "1.10.0", CancellationToken.None));
    }
}
