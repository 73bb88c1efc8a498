/*
 * Computes window sizes for a device viewer whose viewport is a toolbar strip plus a phone area
 * with a fixed height-to-width ratio. FitViewport finds the largest integer phone width that fits
 * both the available width minus the toolbar and the available height, then clamps it to the given
 * bounds. OuterSize scales that viewport by Chrome.Scale and adds the frame's Width and Height,
 * and FitOuterToWorkArea caps the result at the work area. MinimumOuterSize, InitialOuterSize and
 * ResizeFromEdge chain these steps to give the smallest window, the first window, and the window
 * during an edge drag.
 */
namespace calveLor.Services;

/// <summary>
/// BrateBex 预览在 WebView 视口中按完整设备舞台渲染。外框尺寸只由
/// 适配于当前工作区和给定视口宽度的原生 WebView 视口推导。
/// </summary>
internal static class DeviceViewerGeometry
{
    internal readonly record struct Size(int Width, int Height);

    internal readonly record struct Bounds(int Left, int Top, int Right, int Bottom);

    /// <summary>
    /// 给定原生 WebView 视口内的可用空间，计算工具栏加手机组件的视口尺寸。
    /// 此转换假设手机组件填满整个视口。
    /// </summary>
    internal static Size FitViewport(
        double availableWidth,
        double availableHeight,
        int toolbarWidth,
        double heightRatio,
        int minimumPhoneWidth,
        int maximumPhoneWidth)
    {
        var widthLimitedPhoneWidth = Math.Max(0, availableWidth - toolbarWidth);
        var heightLimitedPhoneWidth = Math.Max(0, availableHeight / heightRatio);
        // The 0.0001 nudge stops a value such as 399.99999 from floating-point division flooring
        // to 399. For example, available 500×900 with toolbar 60 and ratio 2 gives min(440, 450) =
        // 440, so the viewport is 500×880.
        var phoneWidth = (int)Math.Floor(Math.Min(widthLimitedPhoneWidth, heightLimitedPhoneWidth) + 0.0001);
        // Clamping after fitting lets the minimum win even when it exceeds the available space.
        // Math.Clamp throws if minimumPhoneWidth is greater than maximumPhoneWidth.
        phoneWidth = Math.Clamp(
            phoneWidth,
            minimumPhoneWidth,
            maximumPhoneWidth);
        return new Size(phoneWidth + toolbarWidth, (int)Math.Ceiling(phoneWidth * heightRatio));
    }

    internal static Size MinimumOuterSize(
        Chrome chrome,
        int toolbarWidth,
        double heightRatio,
        int minimumPhoneWidth)
    {
        var viewport = new Size(
            minimumPhoneWidth + toolbarWidth,
            (int)Math.Ceiling(minimumPhoneWidth * heightRatio));
        return OuterSize(viewport, chrome);
    }

    internal static Size InitialOuterSize(
        int preferredViewportWidth,
        Size workArea,
        Chrome chrome,
        int toolbarWidth,
        double heightRatio,
        int minimumPhoneWidth,
        int maximumPhoneWidth)
    {
        // The available space is the work area minus the frame, divided by Scale to turn outer
        // pixels into viewport units. The width is also capped at preferredViewportWidth.
        var workAreaViewport = FitViewport(
            Math.Min(
                preferredViewportWidth,
                Math.Max(0, workArea.Width - chrome.Width) / chrome.Scale),
            Math.Max(0, workArea.Height - chrome.Height) / chrome.Scale,
            toolbarWidth,
            heightRatio,
            minimumPhoneWidth,
            maximumPhoneWidth);
        return FitOuterToWorkArea(OuterSize(workAreaViewport, chrome), workArea);
    }

    /// <summary>
    /// 按拖动的边缘调整工具栏加手机组件的整数外框，保持对边不动，并限制在工作区内。
    /// </summary>
    internal static Bounds ResizeFromEdge(
        Bounds proposed,
        int edge,
        Size workArea,
        Chrome chrome,
        int toolbarWidth,
        double heightRatio,
        int minimumPhoneWidth,
        int maximumPhoneWidth)
    {
        // Edges are coded 1–8. Any other code, and any empty or inverted rectangle, is returned
        // unchanged.
        if (edge is < 1 or > 8 ||
            proposed.Right <= proposed.Left ||
            proposed.Bottom <= proposed.Top)
        {
            return proposed;
        }

        // Edges 3 and 6 derive the phone width from the dragged height, and the others from the
        // width. For example, Scale 1.5, frame height 40 and ratio 2 turn a 940-pixel-tall
        // rectangle into (900 / 1.5) / 2 = 300.
        var sourcePhoneWidth = edge is 3 or 6
            ? (proposed.Bottom - proposed.Top - chrome.Height) / chrome.Scale / heightRatio
            : (proposed.Right - proposed.Left - chrome.Width) / chrome.Scale - toolbarWidth;
        // This is the largest phone width whose viewport still fits the work area in both
        // directions, so a drag cannot grow the window past it.
        var phoneWidthLimit = Math.Min(
            (workArea.Width - chrome.Width) / chrome.Scale - toolbarWidth,
            (workArea.Height - chrome.Height) / chrome.Scale / heightRatio);
        var phoneWidth = (int)Math.Floor(
            Math.Min(sourcePhoneWidth, phoneWidthLimit) + 0.0001);
        phoneWidth = Math.Clamp(phoneWidth, minimumPhoneWidth, maximumPhoneWidth);
        var outer = FitOuterToWorkArea(
            OuterSize(
                new Size(phoneWidth + toolbarWidth, (int)Math.Ceiling(phoneWidth * heightRatio)),
                chrome),
            workArea);
        // Edges 1, 4 and 7 move the left side and keep Right fixed; edges 3, 4 and 5 move the top
        // and keep Bottom fixed. All other edges anchor Left and Top.
        var left = edge is 1 or 4 or 7 ? proposed.Right - outer.Width : proposed.Left;
        var top = edge is 3 or 4 or 5 ? proposed.Bottom - outer.Height : proposed.Top;
        return new Bounds(left, top, left + outer.Width, top + outer.Height);
    }

    private static Size OuterSize(Size viewport, Chrome chrome)
    {
        return new Size(
            (int)Math.Ceiling(viewport.Width * chrome.Scale) + chrome.Width,
            (int)Math.Ceiling(viewport.Height * chrome.Scale) + chrome.Height);
    }

    private static Size FitOuterToWorkArea(Size size, Size workArea)
    {
        return new Size(
            Math.Min(size.Width, Math.Max(1, workArea.Width)),
            Math.Min(size.Height, Math.Max(1, workArea.Height)));
    }

    internal readonly record struct Chrome(double Scale, int Width, int Height);
}
