/*
 * Checks the two URL shapes IOSRemoteUri recognises: an https session URL under ios-remote/session
 * ending in rtc, and an https launch URL under ios-remote/launch. The checks are refused for plain
 * http, for another first path segment, and for one shape tested as the other.
 */
using calveLor.Services;

namespace calveLor.Tests;

public sealed class IOSRemoteUriTests
{
    [Fact]
    public void OnlyHttpsIOSRemoteShapesCount()
    {
        Assert.True(IOSRemoteUri.IsSessionRtc(new Uri("https://api.device-remote.example/ios-remote/session/offline-smoke-07/rtc")));
        Assert.True(IOSRemoteUri.IsLaunchTicket(new Uri("https://api.device-remote.example/ios-remote/launch/ticket-1")));

        Assert.False(IOSRemoteUri.IsSessionRtc(new Uri("http://api.device-remote.example/ios-remote/session/offline-smoke-07/rtc")));
        Assert.False(IOSRemoteUri.IsLaunchTicket(new Uri("http://api.device-remote.example/ios-remote/launch/ticket-1")));
        Assert.False(IOSRemoteUri.IsSessionRtc(new Uri("https://api.device-remote.example/other/session/offline-smoke-07/rtc")));
        Assert.False(IOSRemoteUri.IsLaunchTicket(new Uri("https://api.device-remote.example/ios-remote/session/offline-smoke-07/rtc")));
    }
}
