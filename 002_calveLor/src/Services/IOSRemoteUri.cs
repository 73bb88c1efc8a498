namespace calveLor.Services;

/// <summary>
/// Shapes of the iPhone live-view addresses: a launch ticket <c>/ios-remote/launch/&lt;ticket&gt;</c>
/// redirects once to the session page <c>/ios-remote/session/&lt;id&gt;/rtc</c>. Only https counts.
/// </summary>
internal static class IOSRemoteUri
{
    internal static bool IsSessionRtc(Uri? uri) =>
        Segments(uri) is ["ios-remote", "session", { Length: > 0 }, "rtc"];

    internal static bool IsLaunchTicket(Uri? uri) =>
        Segments(uri) is ["ios-remote", "launch", { Length: > 0 }];

    private static string[]? Segments(Uri? uri) =>
        uri is { IsAbsoluteUri: true } && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
            ? uri.AbsolutePath.TrimStart('/').Split('/')
            : null;
}
