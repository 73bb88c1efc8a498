/*
 * Builds live-view URLs that carry a requested phone content width, clamped differently for tiles
 * and detached views, and converts zoom percentages or viewport widths into such widths.
 */
using System.Web;

namespace calveLor.Services;

/// <summary>
/// 为直播 HTML 生成带请求宽度的 URL。
/// </summary>
internal static class BrateBexLiveViewUriBuilder
{
    internal const int TileResizeDebounceMilliseconds = 260;

    internal const int DetachedResizeDebounceMilliseconds = 220;

    public static int PhoneWidthForZoom(double zoomPercent)
    {
        // This is a linear map: zoom 20 gives 120, and zoom 100 gives 120 + round(80 × 2.6) = 328.
        return 120 + (int)Math.Round((zoomPercent - 20) * 2.6);
    }

    public static Uri BuildTileUri(Uri sourceUri, int phoneContentWidth)
    {
        // Tile widths are clamped to 110–720, so a zoom of 20 (width 120) passes through
        // unchanged.
        var requestedWidth = Math.Max(110, Math.Min(720, phoneContentWidth));
        return RebuildUri(sourceUri, requestedWidth);
    }

    public static Uri BuildDetachedUri(Uri sourceUri, int phoneContentWidth)
    {
        // Detached views use the same upper bound of 720 but a higher floor of 220.
        var requestedWidth = Math.Max(
            220, Math.Min(720, phoneContentWidth));
        return RebuildUri(sourceUri, requestedWidth);
    }

    public static int EstimatePhoneWidthFromViewport(double viewportWidth)
    {
        // A 300-wide viewport gives 258, and any viewport under 262, including a negative one,
        // gives 220.
        return Math.Max(220, (int)Math.Round(Math.Max(0, viewportWidth) - 42));
    }

    private static Uri RebuildUri(Uri sourceUri, int requestedWidth)
    {
        var builder = new UriBuilder(sourceUri);
        var query = HttpUtility.ParseQueryString(builder.Query);
        // Setting the keys replaces any earlier w, _cw and _ts values and keeps the other query
        // parameters. _ts holds the current Unix time in milliseconds, so rebuilds made in
        // different milliseconds yield different URIs.
        query["w"] = requestedWidth.ToString();
        query["_cw"] = requestedWidth.ToString();
        query["_ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        builder.Query = query.ToString() ?? string.Empty;
        return builder.Uri;
    }
}
