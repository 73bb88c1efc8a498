/*
 * Pins API access to a single base URL. RequireApiBase accepts a base only when it equals the
 * constant after trailing slashes are normalized. ResolveApiUri joins a relative "api/" path to it
 * and then rechecks the joined result. ApiRoute turns an absolute API URI back into a lowercase
 * route string.
 */
namespace calveLor.Services;

internal static class ClientEnvironment
{
    internal const string ApiBaseUrl = "https://api.service.example/";

    internal static bool IsInternalPreview => false;

    internal static string RequireApiBase(string value)
    {
        // A value that lacks the trailing slash or repeats it still matches; the comparison is
        // ordinal, so a difference in case fails.
        if (!string.Equals(
            value.TrimEnd('/') + "/",
            ApiBaseUrl,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException("客户端不能连接其他服务环境。");
        }

        return ApiBaseUrl;
    }

    internal static Uri ResolveApiUri(string baseUrl, string relativePath)
    {
        Uri baseUri = new(RequireApiBase(baseUrl));
        // Empty segments are rejected, so "api//x" and a trailing slash both fail, and '%' blocks
        // encoded dot segments.
        if (string.IsNullOrWhiteSpace(relativePath) ||
            !relativePath.StartsWith("api/", StringComparison.Ordinal) ||
            relativePath.Any(char.IsWhiteSpace) ||
            relativePath.IndexOfAny(['\\', '%', '?', '#']) >= 0 ||
            relativePath.Split('/').Any(part =>
                part is "." or ".." or ""))
        {
            throw new InvalidOperationException("不允许离开 RalteVel 接口路径。");
        }

        Uri result = new(baseUri, relativePath);
        // The joined URI is rechecked so that it keeps the base authority and stays under the api/
        // prefix.
        if (!string.Equals(
                result.GetLeftPart(UriPartial.Authority),
                baseUri.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase) ||
            !result.AbsolutePath.StartsWith(
                baseUri.AbsolutePath + "api/",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("不允许离开 RalteVel 接口路径。");
        }

        return result;
    }

    internal static string ApiRoute(Uri uri)
    {
        Uri baseUri = new(ApiBaseUrl);
        if (!string.Equals(
                uri.GetLeftPart(UriPartial.Authority),
                baseUri.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.StartsWith(
                baseUri.AbsolutePath + "api/",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("不允许离开 RalteVel 接口路径。");
        }

        // With the base path "/", ".../api/Client/Announcement/" becomes
        // "/api/client/announcement".
        return "/" +
            uri.AbsolutePath[baseUri.AbsolutePath.Length..]
                .TrimEnd('/')
                .ToLowerInvariant();
    }
}
