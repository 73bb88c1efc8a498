/*
 * GetConfiguredHome always returns null, so callers never receive a URI.
 */
namespace calveLor.Services;

internal static class CommerceLaunchService
{
    internal static Uri? GetConfiguredHome()
    {
        return null;
    }
}
