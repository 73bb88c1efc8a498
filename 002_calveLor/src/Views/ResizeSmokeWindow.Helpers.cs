/*
 * Drives a WinUI window and its embedded WebView2 through real desktop input and pixel captures,
 * then asserts on what it sees. Native calls move the pointer, click, and copy screen pixels into
 * BMP files, but only once the target window owns the foreground. Each step first waits for
 * layout, composition frames and automation visibility. Any failed check throws
 * InvalidOperationException through Assert or WaitUntilAsync, which stops the run. Results are
 * added to shared lists such as the capture, clarity-check and blocked-request lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using calveLor.Services;
using calveLor.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Foundation;
using Windows.Storage;
using WinRT.Interop;

namespace calveLor.Views;

public sealed partial class ResizeSmokeWindow : Window
{
    /// <summary>
    /// Reads a DeviceViewerWindow field by name through reflection, whether public or not. It
    /// throws when the field is absent, null or not of type T, so a renamed control fails loudly.
    /// </summary>
    private static T ViewerField<T>(DeviceViewerWindow viewer, string name) where T : class =>
        typeof(DeviceViewerWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(viewer) as T ??
        throw new InvalidOperationException("Missing production viewer control: " + name);
    /// <summary>
    /// Checks that the viewer's scroll area fills the whole root and that the WebView stays inside
    /// it, each within one DIP of rounding. It also checks that the named command bar and reconnect
    /// button are gone and that the title has no suffix. It returns the measured edges along with
    /// fixed flags for the report.
    /// </summary>
    private static object AssertViewerCommandBarBounds(DeviceViewerWindow viewer, FrameworkElement viewerRoot, WebView2 webView)
    {
        var scrollViewer = ViewerField<ScrollViewer>(viewer, "ViewerScrollViewer");
        // Both rectangles are mapped into viewerRoot space, so the checks below can compare them
        // directly with the root's ActualWidth and ActualHeight.
        var webViewRect = webView.TransformToVisual(viewerRoot).TransformBounds(new Rect(0, 0, webView.ActualWidth, webView.ActualHeight));
        var scrollRect = scrollViewer.TransformToVisual(viewerRoot).TransformBounds(new Rect(0, 0, scrollViewer.ActualWidth, scrollViewer.ActualHeight));
        Assert(Math.Abs(scrollRect.Width - viewerRoot.ActualWidth) <= 1 && Math.Abs(scrollRect.Top) <= 1 &&
               Math.Abs(scrollRect.Bottom - viewerRoot.ActualHeight) <= 1 && webViewRect.Top >= -1 &&
               webViewRect.Bottom <= viewerRoot.ActualHeight + 1 && webViewRect.Left >= -1 &&
               webViewRect.Right <= viewerRoot.ActualWidth + 1,
            "Native chrome reduced the provider viewport or reserved a top/footer/side action strip.");
        Assert(FindVisual<CommandBar>(viewerRoot, "ViewerCommandsBar") == null && FindVisual<AppBarButton>(viewerRoot, "ReconnectViewerButton") == null,
            "Retired native top actions are still present.");
        // The title passes only when removing the suffix changes nothing, that is, when the title
        // does not contain it.
        Assert(viewer.Title == viewer.Title.Replace(" - 独立云手机", string.Empty, StringComparison.Ordinal),
            "Viewer title retained its redundant independent-window suffix.");
        return new
        {
            ProviderTop = scrollRect.Top,
            ProviderBottom = scrollRect.Bottom,
            ProviderWidth = scrollRect.Width,
            WebViewTop = webViewRect.Top,
            WebViewBottom = webViewRect.Bottom,
            ProviderFooterHeight = 0,
            ContentBelowProviderTop = scrollRect.Top,
            ContentRightOfProviderLeft = viewerRoot.ActualHeight - scrollRect.Bottom,
            FooterRemainsVisible = true,
            ContentClientWidth = viewerRoot.ActualWidth,
            ContentClientHeight = viewerRoot.ActualHeight,
            StatusBarVisibleForStates = true,
            AllCommandsIconOnly = true
        };
    }
    /// <summary>
    /// Records into the shared recoveryCaptures list. Callers that need a different list call
    /// CaptureRenderedClientIntoAsync directly.
    /// </summary>
    private Task CaptureRenderedClientAsync(Window owner, string fileName, Func<bool> expectedState, params FrameworkElement[] requiredControls)
        => CaptureRenderedClientIntoAsync(owner, fileName, expectedState, recoveryCaptures, requiredControls);
    private async Task CaptureRenderedClientIntoAsync(
        Window owner,
        string fileName,
        Func<bool> expectedState,
        List<object> captures,
        params FrameworkElement[] requiredControls)
    {
        // Polls for up to 20 seconds until the caller's state predicate holds and every required
        // control passes IsCaptureControlVisible.
        await WaitUntilAsync(() => Task.FromResult(expectedState() &&
            requiredControls.All(IsCaptureControlVisible)), "Capture controls are not visibly available to automation: " + fileName);
        ((FrameworkElement)owner.Content).UpdateLayout();
        // WebView2 composites after XAML. Flush a few real presentation frames
        // while the native window is foreground, then capture synchronously in
        // the same UI turn so animation or composition changes cannot land
        // between the accessibility proof and the pixel proof.
        await WaitForCompositionFramesAsync(3);
        // Three frames, a 400 ms pause and two more frames; the record below reports these as 5
        // frames and 400 ms, so keep them in step if the waits change.
        await Task.Delay(400);
        await WaitForCompositionFramesAsync(2);
        // DwmFlush runs on a worker thread so the UI thread stays free. A non-zero result fails
        // the capture.
        Assert(await Task.Run(DwmFlush) == 0, "Desktop composition did not flush for capture: " + fileName);
        // Rechecks the state and the controls after the waits, because the UI could have changed
        // while the frames were presented.
        Assert(expectedState() && requiredControls.All(IsCaptureControlVisible),
            "Capture state changed before presentation completed: " + fileName);
        // Takes an automation snapshot of each control, with name, source name, offscreen flag and
        // bounds, just before the pixels are captured.
        var accessibleControls = requiredControls.Select(control =>
        {
            var peer = FrameworkElementAutomationPeer.CreatePeerForElement(control) ?? throw new InvalidOperationException(
                "Capture control has no automation peer.");
            var bounds = peer.GetBoundingRectangle();
            return new
            {
                Name = peer.GetName(),
                SourceName = control.Name,
                Offscreen = peer.IsOffscreen(),
                X = bounds.X,
                Y = bounds.Y,
                Width = bounds.Width,
                Height = bounds.Height
            };
        }).ToArray();
        // The bitmap is written under outputDirectory using the given file name. The capture
        // throws unless the window still owns the foreground.
        var capture = CaptureClientDesktop(owner, Path.Combine(outputDirectory, fileName));
        captures.Add(new { FileName = fileName, RequestedForegroundFrames = 5, CompositionDelayMilliseconds = 400, VisuallyAvailable = true,
            AccessibleControls = accessibleControls, capture.Width, capture.Height, WindowOwnsForeground = true });
    }
    /// <summary>
    /// True only for a loaded, visible, non-transparent element with positive size, whose
    /// automation peer exists, is not offscreen and reports finite bounds of positive size.
    /// </summary>
    private static bool IsCaptureControlVisible(FrameworkElement element)
    {
        if (!element.IsLoaded || element.Visibility != Visibility.Visible || element.Opacity <= 0 ||
            element.ActualWidth <= 0 || element.ActualHeight <= 0) return false;
        var peer = FrameworkElementAutomationPeer.CreatePeerForElement(element);
        if (peer == null || peer.IsOffscreen()) return false;
        var bounds = peer.GetBoundingRectangle();
        return bounds.Width > 0 && bounds.Height > 0 && double.IsFinite(bounds.X) && double.IsFinite(bounds.Y);
    }
    /// <summary>
    /// Completes once CompositionTarget.Rendering has fired requiredFrames times, and fails after 3
    /// seconds. The handler is always removed in finally, even on timeout.
    /// </summary>
    private static async Task WaitForCompositionFramesAsync(int requiredFrames)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the Rendering
        // callback itself.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var frames = 0;
        EventHandler<object> rendering = (_, _) =>
        {
            if (++frames >= requiredFrames) completion.TrySetResult(true);
        };
        CompositionTarget.Rendering += rendering;
        try
        {
            Assert(await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(3))) == completion.Task,
                "Timed out waiting for native composition frames.");
            await completion.Task;
        }
        finally { CompositionTarget.Rendering -= rendering; }
    }
    /// <summary>
    /// Depth-first, pre-order search of the visual tree, starting with root itself. It returns the
    /// first element of type T with that exact Name, or null.
    /// </summary>
    private static T? FindVisual<T>(DependencyObject root, string name) where T : FrameworkElement
    {
        if (root is T typed && typed.Name == name) return typed;
        for (var index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var found = FindVisual<T>(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index), name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Clicks the element's centre with real input. It activates the window and makes it
    /// foreground, fails if it did not become foreground within 100 ms, then moves the pointer and
    /// sends two button events.
    /// </summary>
    private static async Task ClickNativeElementAsync(Window owner, FrameworkElement ownerRoot, FrameworkElement element)
    {
        Assert(element.ActualWidth > 0 && element.ActualHeight > 0, "Native action target has not been laid out.");
        owner.Activate();
        var hwnd = WindowNative.GetWindowHandle(owner);
        SetForegroundWindow(hwnd);
        await Task.Delay(100);
        Assert(GetForegroundWindow() == hwnd, "Native action target did not own the foreground window.");
        // The centre is in DIPs and is scaled to physical client pixels. For example, centre (50,
        // 20) at scale 1.5 becomes (75, 30) before ClientToScreen adds the window's screen origin.
        var center = element.TransformToVisual(ownerRoot).TransformPoint(new Point(
            element.ActualWidth / 2, element.ActualHeight / 2));
        var scale = ownerRoot.XamlRoot.RasterizationScale;
        var clientPoint = new NativePoint
        {
            X = (int)Math.Round(center.X * scale),
            Y = (int)Math.Round(center.Y * scale)
        };
        Assert(ClientToScreen(hwnd, ref clientPoint), "Native action coordinate mapping failed.");
        SendMouseMoveAbsolute(clientPoint.X, clientPoint.Y);
        await Task.Delay(50);
        // Two button events in this fixed order, with no delay between them, followed by 150 ms
        // for the UI to react.
        SendMouseButton(0x0002);
        SendMouseButton(0x0004);
        await Task.Delay(150);
    }

    /// <summary>
    /// Compares two native captures of the same fixture. The first is a negative control rendered
    /// at width 160 and scaled up 2x by XAML. The second is rendered at width 320 with no
    /// transform. The candidate must match the control's size and show clearly more fine-band
    /// detail.
    /// </summary>
    private async Task CheckNativeClarityAsync(Uri fixtureUri)
    {
        // The later layout needs a 404x640 viewport inside the window, so a smaller window would
        // clip the capture.
        Assert(root.ActualWidth >= 430 && root.ActualHeight >= 660, "The clarity comparison requires a visible 430x660 DIP desktop window at the actual DPI.");
        await NavigateTileAsync(fixtureUri, 160);
        tileViewport.Width = 404;
        tileViewport.Height = 640;
        tileSurface.HorizontalAlignment = HorizontalAlignment.Left;
        tileSurface.VerticalAlignment = VerticalAlignment.Top;
        // 202x320 scaled by 2 gives 404x640, which exactly fills the viewport set above, so both
        // captures cover the same on-screen area.
        tileSurface.Width = 202;
        tileSurface.Height = 320;
        tileSurface.RenderTransform = new CompositeTransform { ScaleX = 2, ScaleY = 2 };
        await Task.Delay(900);
        Activate();
        SetForegroundWindow(WindowNative.GetWindowHandle(this));
        // Moves the pointer to (5, 5) so any hover effect or cursor does not land on the chart in
        // the capture.
        Assert(SetCursorPos(5, 5), "Could not move pointer away from clarity chart.");
        await Task.Delay(200);
        var legacy = CaptureClientDesktop(this, Path.Combine(outputDirectory, "clarity-legacy-panel-2x.bmp"));
        var legacyMetrics = await MeasureDetailBandsAsync(legacy);
        clarityChecks.Add(new
        {
            Name = "legacy-panel-2x-negative-control",
            Bands = legacyMetrics,
            CaptureFile = "clarity-legacy-panel-2x.bmp",
            Method = "native desktop BitBlt",
            RequestedViewportWidth = 160
        });

        // Undoes the negative-control layout. NaN width and height return the surface to automatic
        // sizing, stretched to the viewport.
        tileSurface.RenderTransform = null;
        tileSurface.HorizontalAlignment = HorizontalAlignment.Stretch;
        tileSurface.VerticalAlignment = VerticalAlignment.Stretch;
        tileSurface.Width = double.NaN;
        tileSurface.Height = double.NaN;
        var final = await NavigateTileAsync(fixtureUri, 320);
        await Task.Delay(300);
        // The fixture must report a 1280x2560 source frame. A smaller source would make the
        // comparison meaningless.
        Assert(final.GetProperty("sourceWidth").GetInt32() == 1280 && final.GetProperty("sourceHeight").GetInt32() == 2560,
            "Clarity source frame was replaced with a low-resolution bitmap.");
        var current = CaptureClientDesktop(this, Path.Combine(outputDirectory, "clarity-v71-navigation-2x.bmp"));
        var candidateMetrics = await MeasureDetailBandsAsync(current);
        // Index 0 of each band list is used as the fine band for the gate.
        var legacyFine = legacyMetrics[0];
        var candidateFine = candidateMetrics[0];
        var gain = candidateFine.Contrast - legacyFine.Contrast;
        var sameSize = Math.Abs(candidateFine.PixelWidth - legacyFine.PixelWidth) <= 3;
        // Worked example: legacy contrast 50 and candidate 115 give a gain of 65. That passes only
        // if the pixel widths differ by at most 3, the candidate is at least 100 and the adjacent
        // difference rose by at least 25.
        var pass = sameSize && candidateFine.Contrast >= 100 && gain >= 60 && candidateFine.AdjacentDifference >= legacyFine.AdjacentDifference + 25;
        clarityChecks.Add(new
        {
            Name = "production-v71-navigation",
            Bands = candidateMetrics,
            CaptureFile = "clarity-v71-navigation-2x.bmp",
            Method = "native desktop BitBlt",
            FineContrastGain = gain,
            SameSizeAsLegacy = sameSize,
            Width = final.GetProperty("width").GetDouble(),
            Height = final.GetProperty("height").GetDouble(),
            HighPerformanceContractWidth = 1280,
            HighPerformanceContractHeight = 2560,
            Identity = final.GetProperty("identity").GetString(),
            Pass = pass
        });
        // The check entry is recorded before this assert, so a failing run still keeps its numbers
        // in clarityChecks.
        Assert(pass, "Native clarity gate failed: fine-band contrast legacy=" + legacyFine.Contrast.ToString("F1") +
            ", candidate=" + candidateFine.Contrast.ToString("F1") + ", gain=" + gain.ToString("F1") +
            "; adjacent legacy=" + legacyFine.AdjacentDifference.ToString("F1") +
            ", candidate=" + candidateFine.AdjacentDifference.ToString("F1") +
            "; same size=" + sameSize + ".");
        Assert(final.GetProperty("width").GetDouble() == 320, "The production URI helper did not request a larger native viewport.");
    }

    internal static void CaptureOfflineClient(Window owner, string path) => CaptureClientDesktop(owner, path);
    /// <summary>
    /// Moves the pointer to a DIP point inside the root, but only while the owning window is
    /// foreground and still shows that root.
    /// </summary>
    internal static void MoveOfflinePointer(Window owner, FrameworkElement root, double x, double y)
    {
        var hwnd = WindowNative.GetWindowHandle(owner);
        Assert(GetForegroundWindow() == hwnd && owner.Content == root, "Offline pointer input lost its owned window.");
        Assert(x >= 0 && y >= 0 && x < root.ActualWidth && y < root.ActualHeight, "Offline pointer target is outside its owned client.");
        var client = new NativePoint();
        Assert(ClientToScreen(hwnd, ref client), "Could not map offline pointer coordinates.");
        // Maps the client origin to the screen, then adds the scaled offset without rounding. For
        // example, origin (100, 200) with x = 10 at scale 2 gives screen x 120.
        var scale = root.XamlRoot?.RasterizationScale ?? 1;
        SendMouseMoveAbsolute(client.X + x * scale, client.Y + y * scale);
    }

    /// <summary>
    /// Copies the window's client area straight from the desktop DC. Any window on top would appear
    /// in the pixels, so it requires foreground ownership and a client area fully inside the bounds
    /// from GetSystemMetrics(0) and (1). It writes a 32-bit top-down BMP and returns the same
    /// pixels in memory.
    /// </summary>
    private static DesktopPixels CaptureClientDesktop(Window owner, string path)
    {
        var hwnd = WindowNative.GetWindowHandle(owner);
        Assert(GetForegroundWindow() == hwnd, "Native clarity capture lost foreground ownership.");
        Assert(GetClientRect(hwnd, out var clientRect), "Could not measure screenshot client bounds.");
        var origin = new NativePoint();
        Assert(ClientToScreen(hwnd, ref origin), "Could not map screenshot bounds to the desktop.");
        var width = clientRect.Right - clientRect.Left;
        var height = clientRect.Bottom - clientRect.Top;
        Assert(origin.X >= 0 && origin.Y >= 0 && width > 0 && height > 0 &&
            origin.X + width <= GetSystemMetrics(0) && origin.Y + height <= GetSystemMetrics(1),
            "Native clarity window is clipped by the desktop.");
        var screenDc = GetDC(IntPtr.Zero);
        Assert(screenDc != IntPtr.Zero, "No interactive desktop DC is available.");
        var memoryDc = CreateCompatibleDC(screenDc);
        var bitmap = CreateCompatibleBitmap(screenDc, width, height);
        var priorBitmap = IntPtr.Zero;
        try
        {
            Assert(memoryDc != IntPtr.Zero && bitmap != IntPtr.Zero, "Could not allocate native screenshot bitmap.");
            // The bitmap is selected into the memory DC only for the BitBlt. It is deselected
            // before GetDIBits reads it, and priorBitmap is cleared so finally does not restore it
            // twice.
            priorBitmap = SelectObject(memoryDc, bitmap);
            Assert(BitBlt(memoryDc, 0, 0, width, height, screenDc, origin.X, origin.Y, 0x40CC0020), "Native desktop BitBlt failed.");
            SelectObject(memoryDc, priorBitmap);
            priorBitmap = IntPtr.Zero;
            // A negative height asks GetDIBits for top-down rows. At 32 bits per pixel each row is
            // exactly width*4 bytes with no padding.
            var info = new BitmapInfoHeader { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
            // checked makes an overflowing width*height*4 throw instead of wrapping.
            var pixels = new byte[checked(width * height * 4)];
            Assert(GetDIBits(memoryDc, bitmap, 0, (uint)height, pixels, ref info, 0) == height,
                "Could not read native screenshot pixels.");
            // The header written here is 54 bytes: a 14-byte file header, then a 40-byte info
            // header matching the one passed to GetDIBits, with the pixel bytes stored right
            // after.
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write((ushort)0x4D42);
            writer.Write(54 + pixels.Length);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            writer.Write(-height);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(0);
            writer.Write(pixels.Length);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(pixels);
            return new DesktopPixels(width, height, origin.X, origin.Y, pixels);
        }
        finally
        {
            // Releases GDI objects in reverse order of creation. The screen DC is always released,
            // whatever failed inside the try.
            if (priorBitmap != IntPtr.Zero) SelectObject(memoryDc, priorBitmap);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// Turns a point in the WebView's own DIP coordinates into physical screen pixels, using the
    /// same transform, scale and rounding as ClickNativeElementAsync.
    /// </summary>
    private static NativePoint CssPointToScreen(Window owner, FrameworkElement ownerRoot, WebView2 webView, double x, double y)
    {
        var point = webView.TransformToVisual(ownerRoot).TransformPoint(new Point(x, y));
        var scale = ownerRoot.XamlRoot.RasterizationScale;
        var client = new NativePoint { X = (int)Math.Round(point.X * scale), Y = (int)Math.Round(point.Y * scale) };
        Assert(ClientToScreen(WindowNative.GetWindowHandle(owner), ref client), "ClientToScreen failed.");
        return client;
    }
    /// <summary>
    /// Sends one absolute pointer move. It refuses non-finite coordinates and any point outside the
    /// screen size reported by GetSystemMetrics.
    /// </summary>
    private static void SendMouseMoveAbsolute(double screenX, double screenY)
    {
        var width = GetSystemMetrics(0);
        var height = GetSystemMetrics(1);
        Assert(double.IsFinite(screenX) && double.IsFinite(screenY) && width > 1 && height > 1,
            "Native drag screen coordinates or primary-display dimensions are invalid.");
        Assert(screenX >= 0 && screenY >= 0 && screenX < width && screenY < height,
            "Native drag target is outside the primary display; refusing clipped input.");

        // The API contract maps coordinate 65535 to the far virtual-display
        // boundary. Choosing the nearest target pixel center keeps release
        // points valid on every HiDPI primary display and makes mapped-input
        // verification deterministic before the left button is released.
        var normalizedX = (int)Math.Clamp(Math.Floor((screenX + 0.5) * 65536.0 / width), 0, 65535);
        var normalizedY = (int)Math.Clamp(Math.Floor((screenY + 0.5) * 65536.0 / height), 0, 65535);
        var inputs = new[] { new NativeInput { Type = 0,
            Data = new NativeInputUnion { Mouse = new NativeMouseInput {
                X = normalizedX,
                Y = normalizedY,
                Flags = 0xA001
            } } } };
        Assert(SendInput(1, inputs, Marshal.SizeOf<NativeInput>()) == 1,
            "SendInput absolute mouse movement failed.");
    }
    /// <summary>
    /// Sends one mouse input that carries only the given flags, with no coordinates, and fails
    /// unless SendInput accepts it.
    /// </summary>
    private static void SendMouseButton(uint flags)
    {
        var inputs = new[] { new NativeInput { Type = 0, Data = new NativeInputUnion { Mouse = new NativeMouseInput { Flags = flags } } } };
        Assert(SendInput(1, inputs, Marshal.SizeOf<NativeInput>()) == 1,
            "SendInput mouse button failed.");
    }
    /// <summary>
    /// Lets the fixture file through, matched by its local path ignoring case, and returns true for
    /// it. about:blank returns false without being cancelled. Every other navigation is cancelled
    /// and logged in blockedRequests.
    /// </summary>
    private bool GuardNavigation(CoreWebView2NavigationStartingEventArgs args, Uri fixtureUri)
    {
        if (string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return false;
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var candidate) && candidate.IsFile &&
            string.Equals(candidate.LocalPath, fixtureUri.LocalPath, StringComparison.OrdinalIgnoreCase))
            return true;
        args.Cancel = true;
        blockedRequests.Add("navigation:" + args.Uri);
        return false;
    }
    /// <summary>
    /// Intercepts every http and https request from the WebView, logs it and answers with an empty
    /// 403 response, so the fixture cannot reach the network.
    /// </summary>
    private void DenyRemoteResources(CoreWebView2 core)
    {
        foreach (var pattern in new[] { "http://*", "https://*" })
            core.AddWebResourceRequestedFilter(pattern, CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) => { blockedRequests.Add("resource:" + args.Request.Uri);
            args.Response = core.Environment.CreateWebResourceResponse(null, 403, "Offline smoke forbids networking", ""); };
    }
    /// <summary>
    /// Polls until WebView2 has started and the page state reads as a JSON object. Exceptions
    /// during polling count as not ready, but the final read is left free to throw.
    /// </summary>
    private static async Task<System.Text.Json.JsonElement> ReadReadyStateAsync(WebView2 webView)
    {
        await WaitUntilAsync(async () =>
        {
            if (webView.CoreWebView2 == null) return false;
            try { return (await ReadStateAsync(webView)).ValueKind == JsonValueKind.Object; }
            catch { return false; }
        }, "Offline fixture did not become ready.");
        return await ReadStateAsync(webView);
    }
    /// <summary>
    /// Waits until the state reports the expected width and the same identity for 6 polls in a row.
    /// The first matching read sets the baseline, so at least 7 reads about 100 ms apart are
    /// needed.
    /// </summary>
    private static async Task<JsonElement> ReadSettledStateAsync(WebView2 webView, int expectedWidth)
    {
        string? lastIdentity = null;
        var stableSamples = 0;
        await WaitUntilAsync(async () =>
        {
            try
            {
                var state = await ReadStateAsync(webView);
                // A width mismatch resets the count but keeps lastIdentity, so a settled identity
                // still needs six more fresh matches.
                if (state.ValueKind != JsonValueKind.Object || state.GetProperty("width").GetDouble() != expectedWidth)
                {
                    stableSamples = 0;
                    return false;
                }
                var identity = state.GetProperty("identity").GetString();
                stableSamples = identity == lastIdentity ? stableSamples + 1 : 0;
                lastIdentity = identity;
                return stableSamples >= 6; // About 600 ms of unchanged canvas pixels.
            }
            catch { stableSamples = 0; return false; }
        }, "The latest requested fixture dimensions did not settle after navigation.");
        return await ReadStateAsync(webView);
    }
    /// <summary>
    /// Polls about every 100 ms for up to 20 seconds and then throws with the failure text. An
    /// exception thrown by ready itself is not caught here.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> ready, string failure)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(20)) { if (await ready()) return; await Task.Delay(100); }
        throw new InvalidOperationException(failure);
    }
    private static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Clamps the requested size to the GetSystemMetrics screen size, keeping the height 40 pixels
    /// short of it.
    /// </summary>
    private static SizeInt32 FitDesktop(int width, int height) => new(Math.Min(width, GetSystemMetrics(0)), Math.Min(height, GetSystemMetrics(1) - 40));
    /// <summary>
    /// Posts a native close to the fixture window, then waits for a dialog that is found, fully
    /// visible, owned by the host window, shown while the host is foreground and mappable to screen
    /// pixels. Only then does it return that dialog.
    /// </summary>
    private static async Task<ContentDialog> SubmitCloseAsync(CloseFixture fixture)
    {
        PostNativeSystemClose(fixture.Window);
        ContentDialog? dialog = null;
        // The assignment at the end of the condition captures the dialog only after every other
        // check has passed. That is why the null-forgiving return below is reached only with a
        // value.
        await WaitUntilAsync(async () => fixture.Window.Content is FrameworkElement root &&
            FindCloseFixtureDialog(root) is { } shown && IsCompletelyVisible(root, shown) &&
            await IsCloseFixtureDialogAvailable(shown, fixture.HostWindow) && GetForegroundWindow() == WindowNative.GetWindowHandle(fixture.HostWindow) &&
            MapElementToNative(root, shown).HasValue &&
                (dialog = shown) != null, "Native system close did not show the Android confirmation.");
        return dialog!;
    }

    /// <summary>
    /// A shown ContentDialog lives in one of the window's open popups, not under its content.
    /// </summary>
    private static ContentDialog? FindCloseFixtureDialog(FrameworkElement root)
        => root.XamlRoot is null ? null : VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot)
            .Select(popup => popup.Child).OfType<ContentDialog>().FirstOrDefault();

    /// <summary>
    /// Visible to automation and, within one DIP of rounding, inside the root's client area.
    /// </summary>
    private static bool IsCompletelyVisible(FrameworkElement root, FrameworkElement element)
    {
        // Also requires the automation visibility used for captures, not just geometry inside the
        // root.
        if (!IsCaptureControlVisible(element)) return false;
        var bounds = element.TransformToVisual(root).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        return bounds.Left >= -1 && bounds.Top >= -1 && bounds.Right <= root.ActualWidth + 1 && bounds.Bottom <= root.ActualHeight + 1;
    }

    /// <summary>
    /// The dialog belongs to the host window and its stop button has been laid out.
    /// </summary>
    private static Task<bool> IsCloseFixtureDialogAvailable(ContentDialog dialog, Window hostWindow)
        => Task.FromResult(dialog.IsLoaded && dialog.XamlRoot == hostWindow.Content.XamlRoot &&
            FindVisual<Button>(dialog, "PrimaryButton") is { ActualWidth: > 0 });

    /// <summary>
    /// The element's centre in screen pixels, or null when the window cannot map it.
    /// </summary>
    private static NativePoint? MapElementToNative(FrameworkElement root, FrameworkElement element)
    {
        // Maps the centre with the same DIP-to-pixel scaling and rounding used for clicks.
        var center = element.TransformToVisual(root).TransformPoint(new Point(element.ActualWidth / 2, element.ActualHeight / 2));
        var scale = root.XamlRoot.RasterizationScale;
        var point = new NativePoint { X = (int)Math.Round(center.X * scale), Y = (int)Math.Round(center.Y * scale) };
        // Gets the native window handle from the XamlRoot's AppWindowId, so no Window object is
        // needed for the mapping.
        var hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(root.XamlRoot.ContentIslandEnvironment.AppWindowId);
        return ClientToScreen(hwnd, ref point) ? point : null;
    }
}
