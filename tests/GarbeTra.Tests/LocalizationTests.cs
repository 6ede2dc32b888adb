/*
 * Checks that an error's text comes from its code when a text exists for it, and otherwise from
 * the exception's own message, even for exceptions other than GartatraApiException.
 */
using GarbeTra.Core;
using GarbeTra.Infrastructure;

namespace GarbeTra.Tests;

public class LocalizationTests
{
    [Fact]
    public void ErrorMessageIsTheCodesTextElseTheExceptionsMessage()
    {
        Assert.Equal("Key not found.", LocalizationHelper.GetErrorMessage(new GartatraApiException("key_not_found", "Key not found (HTTP 404)")));
        Assert.Equal("Activation error (HTTP 500)", LocalizationHelper.GetErrorMessage(new GartatraApiException("activation_failed", "Activation error (HTTP 500)")));
        Assert.Equal("Connection refused", LocalizationHelper.GetErrorMessage(new HttpRequestException("Connection refused")));
    }
}
