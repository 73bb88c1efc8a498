/*
 * Build-time constants for the displayed version and the update feed address.
 */
namespace calveLor;

internal static class WindowsClientVersion
{
    public const string DisplayVersion = "v0.1.105-preview-zh-cn";
    public const string UpdateFeedUrl = "https://downloads.example/RalteVel-Windows-latest.json";
}
