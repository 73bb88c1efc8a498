/*
 * Runs an offline native smoke test of WebView2 tile resizing and the related viewer windows, then
 * records a JSON verdict and ends the process. OnLoaded makes sure OnActivated starts the run only
 * after the window is laid out. OnActivated does one of three things: it opens the manual
 * reconnect flow, runs only the workspace-selection checks, or writes a local HTML fixture and
 * passes a single WebView2 environment through each Check step in order. CheckTileAsync navigates
 * the tile at widths derived from zoom levels and checks each render. MeasureDetailBandsAsync
 * turns a desktop pixel capture into per-band sharpness figures. Every collected check list, the
 * blocked requests and any error text end up in result.json.
 */
using calveLor.Services;
using calveLor.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Web;
using Windows.UI.Popups;
using WinRT.Interop;

namespace calveLor.Views;

public sealed partial class ResizeSmokeWindow : Window
{
    private async Task CheckTileAsync(CoreWebView2Environment environment, Uri fixtureUri)
    {
        // Counts every navigation the tile starts. Later assertions receive both this running
        // total and the change in it for each step.
        var navigationCount = 0;
        tileWebView.NavigationStarting += (_, _) => navigationCount++;
        await tileWebView.EnsureCoreWebView2Async(environment);
        DenyRemoteResources(tileWebView.CoreWebView2);
        // The fixture is first loaded at width 240, and its rendering clarity is checked before
        // any resize.
        await NavigateTileAsync(fixtureUri, 240);
        await CheckNativeClarityAsync(fixtureUri);

        // The list ends at 50 again, so going back to an earlier width must also produce a new
        // document rather than keep an old one.
        foreach (var zoom in new[] { 50, 80, 100, 136, 150, 50 })
        {
            var before = await ReadStateAsync(tileWebView);
            var navigationsBefore = navigationCount;
            var width = BrateBexLiveViewUriBuilder.PhoneWidthForZoom(zoom);
            var after = await NavigateTileAsync(fixtureUri, width);
            // Each resize must navigate, so the identity read from the page after the navigation
            // has to differ from the one read before it.
            Assert(after.GetProperty("identity").GetString() != before.GetProperty("identity").GetString(), "v71 tile resize must render a new document at the requested width.");
            await AssertStableAndClickAsync(this, root, tileWebView, "tile", $"zoom-{zoom}%", navigationCount, navigationCount - navigationsBefore, width);
        }

        // SetTileLayout only changes the layout, eight times at 30 ms intervals, without
        // navigating. Only the final navigation at 136% is then verified, and the navigation delta
        // counts from the start of this burst.
        var rapidStart = navigationCount;
        foreach (var zoom in new[] { 60, 150, 90, 145, 70, 130, 80, 136 })
        {
            SetTileLayout(BrateBexLiveViewUriBuilder.PhoneWidthForZoom(zoom));
            await Task.Delay(30);
        }

        var finalWidth = BrateBexLiveViewUriBuilder.PhoneWidthForZoom(136.0);
        await NavigateTileAsync(fixtureUri, finalWidth);
        await AssertStableAndClickAsync(this, root, tileWebView, "tile", "rapid-layout-final-136%", navigationCount, navigationCount - rapidStart, finalWidth);
    }

    private async Task<DetailMetric[]> MeasureDetailBandsAsync(DesktopPixels capture)
    {
        // ExecuteScriptAsync returns the script's result as JSON text, so the frame's CSS
        // rectangle is parsed back out of that string.
        var json = await tileWebView.CoreWebView2.ExecuteScriptAsync("(() => {const r=document.getElementById('sourceFrame').getBoundingClientRect();return {x:r.left,y:r.top,width:r.width,height:r.height};})()");
        using var document = JsonDocument.Parse(json);
        var frame = document.RootElement;
        var metrics = new List<DetailMetric>();
        // Each sourceY selects one horizontal band of the frame to sample.
        foreach (var sourceY in new[] { 600, 800, 1000 })
        {
            // The band spans 10% to 90% of the frame width. Vertically it runs from
            // (sourceY+20)/2560 to (sourceY+140)/2560 of the frame height. For sourceY 600 that is
            // about 0.242 to 0.289 of the height.
            var topLeft = CssPointToScreen(this, root, tileWebView, frame.GetProperty("x").GetDouble() + frame.GetProperty("width").GetDouble() * 0.1, frame.GetProperty("y").GetDouble() + frame.GetProperty("height").GetDouble() * (sourceY + 20) / 2560.0);
            var bottomRight = CssPointToScreen(this, root, tileWebView, frame.GetProperty("x").GetDouble() + frame.GetProperty("width").GetDouble() * 0.9, frame.GetProperty("y").GetDouble() + frame.GetProperty("height").GetDouble() * (sourceY + 140) / 2560.0);
            // Subtracting the capture's screen origin turns screen points into pixel coordinates
            // inside the capture buffer.
            var left = topLeft.X - capture.ScreenX;
            var top = topLeft.Y - capture.ScreenY;
            var right = bottomRight.X - capture.ScreenX;
            var bottom = bottomRight.Y - capture.ScreenY;
            // Requiring a band at least 128 wide and non-empty guarantees that gradientCount and
            // luminance.Count are above zero for the divisions below.
            Assert(left >= 0 && top >= 0 && right <= capture.Width && bottom <= capture.Height && right - left >= 128 && bottom > top, "Native clarity sample is clipped or too small; desktop evidence rejected.");

            var luminance = new List<double>();
            double gradient = 0.0;
            var gradientCount = 0;
            for (var y = top; y < bottom; y++)
            {
                // previous is reset on each row, so the gradient only compares horizontal
                // neighbours and never wraps from one row's end to the next row's start.
                double? previous = null;
                for (var x = left; x < right; x++)
                {
                    // Pixels are 4 bytes each, stored row by row. For example, x 3 and y 2 in a
                    // capture 100 wide gives offset (200+3)*4 = 812.
                    var offset = (y * capture.Width + x) * 4;
                    // The value is the plain mean of the blue, green and red bytes; the fourth
                    // byte is not read.
                    var value = (capture.Bgra[offset] + capture.Bgra[offset + 1] + capture.Bgra[offset + 2]) / 3.0;
                    luminance.Add(value);
                    if (previous.HasValue)
                    {
                        gradient += Math.Abs(value - previous.Value);
                        gradientCount++;
                    }
                    previous = value;
                }
            }

            luminance.Sort();
            // Contrast is the 95th percentile minus the 5th percentile of the sorted values. With
            // 1000 samples that is index 949 minus index 49, so a few outlier pixels do not
            // dominate.
            var contrast = luminance[(int)((luminance.Count - 1) * 0.95)] - luminance[(int)((luminance.Count - 1) * 0.05)];
            // The metric records the band width, the contrast, the mean neighbour difference, and
            // the share of pixels that are near-black (≤40) or near-white (≥215).
            metrics.Add(new DetailMetric(sourceY, right - left, contrast, gradient / gradientCount, (double)luminance.Count(value => value <= 40 || value >= 215) / luminance.Count));
        }
        return metrics.ToArray();
    }

    /// <summary>
    /// The run needs the laid-out window. Its first activation may come before the layout, so a
    /// window that is already in front starts the run here.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Detaching the handler makes the setup happen only once, even if the root is loaded
        // again.
        root.Loaded -= OnLoaded;
        Activated += OnActivated;
        // Calling OnActivated with null args works because OnActivated never reads args.
        if (GetForegroundWindow() == WindowNative.GetWindowHandle(this))
            OnActivated(this, null!);
    }

    private async void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Activation fires again on every focus change, so only the first activation starts the
        // run.
        if (started)
        {
            return;
        }
        started = true;

        // The manual reconnect path returns before the try/finally below, so it writes no
        // result.json and does not exit the process.
        if (Environment.GetCommandLineArgs().Contains("--iphone-reconnect-manual", StringComparer.Ordinal))
        {
            try
            {
                await OpenManualIPhoneReconnectAsync();
            }
            catch (Exception)
            {
                WriteManualState("setup-failed", false);
            }
            return;
        }

        var passed = false;
        string? error = null;
        try
        {
            try
            {
                // Returning here still runs the finally block, which writes the result and exits
                // with code 0.
                if (Environment.GetCommandLineArgs().Contains("--workspace-selection-only", StringComparer.Ordinal))
                {
                    workspaceSelectionChecks = await MainPage.RunWorkspaceSelectionNativeChecksAsync(outputDirectory);
                    passed = true;
                    return;
                }

                // The fixture is written into the output directory and loaded from a file URI.
                var fixturePath = Path.Combine(outputDirectory, "bratebex-offline.html");
                File.WriteAllText(fixturePath, Fixture);
                var fixtureUri = new Uri(fixturePath);
                // The browser profile lives under the output directory. The extra arguments switch
                // off background networking, component updates and sync.
                var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, Path.Combine(outputDirectory, "webview-profile"), new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--disable-background-networking --disable-component-update --disable-domain-reliability --disable-sync --no-first-run"
                });
                // The checks run in this fixed order. The first exception skips all the remaining
                // checks and is recorded as the error.
                await CheckTileAsync(environment, fixtureUri);
                await CheckDetachedAsync(environment, fixtureUri);
                await CheckSessionOwnershipAsync(environment, fixtureUri);
                await CheckViewerRecoveryAsync(environment, fixtureUri);
                await CheckInlineSidebarAsync(environment);
                await CheckViewerCloseAsync(environment, fixtureUri);
                workspaceSelectionChecks = await MainPage.RunWorkspaceSelectionNativeChecksAsync(outputDirectory);
                // Any entry collected in blockedRequests during the run fails the run, even when
                // every individual check passed.
                Assert(blockedRequests.Count == 0, "Fixture attempted an unexpected remote resource/navigation.");
                passed = true;
            }
            catch (Exception exception)
            {
                error = exception.ToString();
            }
        }
        finally
        {
            // The mode flag is read again here because this block also has to describe
            // workspace-only runs.
            var workspaceOnly = Environment.GetCommandLineArgs().Contains("--workspace-selection-only", StringComparer.Ordinal);
            var result = new
            {
                passed = passed,
                stage = workspaceOnly ? "offline-native-workspace-selection" : "offline-native-webview2-resize",
                productionBackend = false,
                livePhone = false,
                inputMethod = workspaceOnly ? "Native UI Automation providers and owned-window Win32 pointer movement" : "Win32 SendInput; DOM isTrusted required",
                dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this)),
                xamlScale = root.XamlRoot?.RasterizationScale,
                dpiCoverage = "Actual desktop DPI only; other DPI settings require a separate desktop run.",
                debounce = workspaceOnly ? "Not exercised in workspace-selection-only mode." : "Production URI builder and DevicePreviewModel layout; wall ViewModel debounce is source-contract tested separately.",
                windowRows = workspaceOnly ? "Not exercised in workspace-selection-only mode." : "Real DeviceViewerWindow including native resize debounce, minimum client size, wide/short windows, maximize/restore, unused-margin no-reload, and existing-window foreground/minimized/maximized recovery without navigation.",
                ownership = workspaceOnly ? "Card actions keep selection, power and session ownership unchanged; no device session is opened." : "Production model ownership, native tile handoff helper, and real independent-window browser release; actual wall command/debounce/refresh behavior is exercised by the separate production ViewModel headless suite.",
                elapsedMilliseconds = elapsed.ElapsedMilliseconds,
                checks = checks,
                clarityChecks = clarityChecks,
                ownershipChecks = ownershipChecks,
                recoveryChecks = recoveryChecks,
                recoveryCaptures = recoveryCaptures,
                sidebarChecks = sidebarChecks,
                sidebarCaptures = sidebarCaptures,
                closeChecks = closeChecks,
                closeCaptures = closeCaptures,
                workspaceSelectionChecks = workspaceSelectionChecks,
                blockedRequests = blockedRequests,
                error = error
            };
            // result.json is written even after a failure, so the check lists gathered up to that
            // point are kept.
            File.WriteAllText(Path.Combine(outputDirectory, "result.json"), JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
            // Viewer windows are closed before exit. DeviceViewerWindow instances go through
            // CloseForCleanup, and all other windows use plain Close.
            foreach (Window viewer in viewers)
            {
                if (viewer is DeviceViewerWindow deviceViewer)
                {
                    deviceViewer.CloseForCleanup();
                }
                else
                {
                    viewer.Close();
                }
            }
            tileWebView.Close();
            // The process exit code carries the verdict: 0 when passed, 1 otherwise.
            Environment.Exit(passed ? 0 : 1);
        }
    }
}
