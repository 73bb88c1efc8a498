/*
 * Runs an offline resize smoke test against a local HTML fixture and records the outcome of each
 * scenario. The constructor checks the output directory, builds a centred tile made of nested
 * grids around a WebView2, and starts work on Loaded. CheckDetachedAsync opens a
 * DeviceViewerWindow and counts its navigations through a NavigationStarting handler. It then
 * resizes, maximizes, restores, replaces the session of, renames and revokes that window. After
 * each step it waits, reads the fixture's settled state and asserts that the layout and navigation
 * counts are right. Results go into the shared check lists, and open viewers are tracked in
 * viewers until they close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using calveLor.Models;
using calveLor.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.UI;

namespace calveLor.Views;

public sealed partial class ResizeSmokeWindow : Window
{
    /// <summary>
    /// Absolute path produced by Path.GetFullPath in the constructor, and only assigned once the
    /// updater-temp and resize-smoke- prefix checks have passed.
    /// </summary>
    private readonly string outputDirectory;
    /// <summary>
    /// Self-contained page whose Content-Security-Policy allows inline script and style only, so it
    /// can load with no network. It takes the phone width from the w query value, and a missing,
    /// zero or non-numeric value falls back to 240. The phone is w by 2w, and the outer boxes are
    /// 42 px wider to hold the toolbar; for example, w=300 gives a 300x600 phone and a 342x600
    /// mainBox. smoke.identity comes from crypto.randomUUID on every document load, so a changed
    /// identity shows that a navigation happened.
    /// </summary>
    private const string Fixture =
        """
        <!doctype html><html><head><meta charset="utf-8">
        <meta http-equiv="Content-Security-Policy" content="default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; connect-src 'none'">
        <style>
        *{box-sizing:border-box}html,body{margin:0;background:#132134;overflow:hidden}
        #root,#mainBox,#ga3,#phoneBase,#phonePosition{position:relative;background:#19364a}#phone{position:relative;background:linear-gradient(#244d6b,#152736)}
        #phone_toolbar{position:absolute;top:0;width:42px;background:#dce5ef}
        button{position:absolute;width:12.5%;height:6.25%;border:0;padding:0;background:#19d79b;color:#071a18;font:14px sans-serif;touch-action:none}
        #a{left:7.5%;top:3.75%}#b{right:7.5%;top:3.75%}#c{right:7.5%;bottom:3.75%}#d{left:6px;top:48%;width:30px;height:30px}
        #sourceFrame,#vectorDetail{position:absolute;left:0;top:0;width:100%;height:100%;pointer-events:none}
        #phone{touch-action:none;user-select:none}
        </style></head><body><div id="root"><div style="display:flex;justify-content:center;width:100%"><div id="mainBox" class="_main_box_fixture"><div id="ga3" class="ga3-player">
        <div id="phoneBase" class="_base_phone_fixture"><div id="phonePosition" class="_phone_position_fixture"><div id="phone" class="ga3-player-sdk-container"><canvas id="sourceFrame" width="1280" height="2560"></canvas>
        <svg id="vectorDetail" viewBox="0 0 160 320"><text x="12" y="46" font-size="5" fill="white">RalteVel 0123456789 source 1280x2560</text><path d="M12 54h136m-136 1h136m-136 2h136" stroke="white" stroke-width="0.5"/></svg>
        <button id="a">A</button><button id="b">B</button><button id="c">C</button></div></div></div>
        <div id="phone_toolbar" class="_tool_bar_fixture"><button id="d">D</button></div></div></div></div></div>
        <script>
        const phone=document.getElementById('phone'), frame=document.getElementById('sourceFrame');
        const ctx=frame.getContext('2d');ctx.fillStyle='#152736';ctx.fillRect(0,0,1280,2560);
        // Immutable high-resolution video-frame substitute. Never redraw at a
        // small CSS width: the browser must still have all original detail.
        const bands=[{y:600,h:160,bar:4},{y:800,h:160,bar:8},{y:1000,h:160,bar:16}];
        for(const band of bands)for(let x=0;x<1280;x+=band.bar){ctx.fillStyle=(x/band.bar)%2?'#fff':'#000';ctx.fillRect(x,band.y,band.bar,band.h);}
        const requestedWidth=Number(new URL(location.href).searchParams.get('w'))||240;
        // v71 receives its layout dimensions on document navigation, not via a
        // simulated SDK resize API. Input geometry is captured independently.
        const inputGeometry={width:requestedWidth,height:requestedWidth*2};
        Object.assign(phone.style,{width:inputGeometry.width+'px',height:inputGeometry.height+'px'});
        window.smoke={identity:crypto.randomUUID(),ticks:0,hits:[],drags:[],width:inputGeometry.width,height:inputGeometry.height,sourceWidth:frame.width,sourceHeight:frame.height};
        const updateOuterShell=()=>{
          const width=phone.clientWidth,height=phone.clientHeight;
          for(const id of ['phoneBase','phonePosition'])Object.assign(document.getElementById(id).style,{width:width+'px',height:height+'px'});
          for(const id of ['mainBox','ga3'])Object.assign(document.getElementById(id).style,{width:(width+42)+'px',height:height+'px'});
          Object.assign(document.getElementById('phone_toolbar').style,{left:width+'px',height:height+'px'});
        };
        updateOuterShell();
        const eventData=e=>{const r=phone.getBoundingClientRect();return {id:e.target.id,x:e.clientX,y:e.clientY,trusted:e.isTrusted,
          nx:(e.clientX-r.left)/inputGeometry.width,ny:(e.clientY-r.top)/inputGeometry.height,
          domNx:(e.clientX-r.left)/phone.clientWidth,domNy:(e.clientY-r.top)/phone.clientHeight,
          inputWidth:inputGeometry.width,inputHeight:inputGeometry.height,type:e.type,buttons:e.buttons};};
        setInterval(()=>window.smoke.ticks++,40);
        // Native fixture counters survive navigation, unlike window.smoke.hits.
        const reportPointer=e=>window.chrome?.webview?.postMessage('raltevel:offline-'+e.type+':'+(e.isTrusted?'trusted':'synthetic'));
        document.addEventListener('pointerdown',e=>{const data=eventData(e);window.smoke.hits.push(data);window.smoke.drags.push(data);reportPointer(e);});
        document.addEventListener('pointermove',e=>{if(e.buttons)window.smoke.drags.push(eventData(e));});
        document.addEventListener('pointerup',e=>{window.smoke.drags.push(eventData(e));reportPointer(e);});
        </script></body></html>
        """;
    /// <summary>
    /// Win32 imports for compositor flushing, DPI and client-area geometry, GDI screen capture into
    /// a device-independent bitmap, screen coordinates, foreground control and synthetic input.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmFlush();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out NativeRectangle rectangle);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint dc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint value);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, [System.Runtime.InteropServices.Out] byte[] pixels, ref BitmapInfoHeader header, uint usage);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint value);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref NativePoint point);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a post or an input injection failed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, NativeInput[] inputs, int size);

    /// <summary>
    /// Visual tree is root, then tileViewport (centred and sized from tileDevice), then
    /// tileSurface, then tileWebView.
    /// </summary>
    private readonly Grid root = new();
    private readonly Grid tileViewport = new();
    private readonly Grid tileSurface = new();
    private readonly WebView2 tileWebView = new();
    /// <summary>
    /// Each list collects anonymous result objects; checks gets one entry per detached scenario
    /// passed to AssertStableAndClickAsync, plus the margin, replacement and lifetime entries added
    /// here.
    /// </summary>
    private readonly List<object> checks = new();
    private readonly List<object> clarityChecks = new();
    private readonly List<object> ownershipChecks = new();
    private readonly List<object> recoveryChecks = new();
    private readonly List<object> recoveryCaptures = new();
    private readonly List<object> sidebarChecks = new();
    private readonly List<object> sidebarCaptures = new();
    private readonly List<object> closeChecks = new();
    /// <summary>
    /// Replaced as a whole list rather than appended to, which is why it is not readonly.
    /// </summary>
    private IReadOnlyList<object> workspaceSelectionChecks = Array.Empty<object>();
    private readonly List<object> closeCaptures = new();
    /// <summary>
    /// Starts timing when the window is constructed, not when the test begins on Loaded.
    /// </summary>
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    /// <summary>
    /// Holds viewer windows that are still open; CheckDetachedAsync removes its viewer once
    /// revocation has closed it.
    /// </summary>
    private readonly List<Window> viewers = new();
    private readonly List<string> blockedRequests = new();
    /// <summary>
    /// Fixed offline device model whose requested and measured sizes drive the tile layout through
    /// SetTileLayout.
    /// </summary>
    private readonly DevicePreviewModel tileDevice = new()
    {
        SystemDeviceId = "offline-tile-fixture", EnvironmentSerial = "offline", Platform = "android",
        DefaultDisplayName = "Offline tile", DisplayName = "Offline tile", SerialNo = "0", GroupName = "Offline",
        BrandModel = "Synthetic fixture", BoundUser = "", BindingAccount = "", CanControl = true,
    };
    private bool started;

    public ResizeSmokeWindow(string output)
    {
        // Rejects null, empty and whitespace-only input up front with a clear message, before
        // Path.GetFullPath is ever called on it.
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new ArgumentException("--resize-smoke requires an isolated temporary output directory.");
        }

        outputDirectory = Path.GetFullPath(output);
        // The trailing separator makes the prefix check match only paths inside the updater temp
        // folder, so a sibling such as CalveLorUpdater2 is rejected.
        var updaterTemp = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CalveLorUpdater")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Both conditions must hold: the path must be inside the updater temp folder, and its last
        // segment must start with resize-smoke-. A directory such as
        // CalveLorUpdater\resize-smoke-a passes, while CalveLorUpdater\logs fails. A path with a
        // trailing separator gives an empty file name and is rejected.
        if (!outputDirectory.StartsWith(updaterTemp, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(outputDirectory).StartsWith("resize-smoke-", StringComparison.Ordinal))
        {
            throw new ArgumentException("Resize smoke output must be a resize-smoke-* directory under the updater temporary root.");
        }

        // Creating a directory that already exists does nothing, so a rerun can reuse the same
        // folder.
        Directory.CreateDirectory(outputDirectory);
        Title = "RalteVel OFFLINE resize smoke";
        root.Background = new SolidColorBrush(Color.FromArgb(255, 234, 239, 247));
        tileViewport.HorizontalAlignment = HorizontalAlignment.Center;
        tileViewport.VerticalAlignment = VerticalAlignment.Center;
        // Placeholder size that the first SetTileLayout call overwrites with the model's viewport
        // size.
        tileViewport.Width = 282; tileViewport.Height = 480;
        tileSurface.Children.Add(tileWebView);
        tileViewport.Children.Add(tileSurface);
        root.Children.Add(tileViewport);
        Content = root;
        // Asks for 1100x1100 through FitDesktop and places the window at the desktop origin.
        var size = FitDesktop(1100, 1100);
        AppWindow.MoveAndResize(new RectInt32(0, 0, size.Width, size.Height));
        // Test work waits for Loaded so the XAML tree exists before any WebView2 is used.
        root.Loaded += OnLoaded;
    }

    /// <summary>
    /// Sets the requested width and zeroes the measured viewport, then copies the model's
    /// PhoneViewportWidth and PhoneViewportHeight onto the tile grid. The reset comes before the
    /// read so the copied size follows the new request.
    /// </summary>
    private void SetTileLayout(int width)
    {
        tileDevice.RequestedPhoneContentWidth = width;
        tileDevice.MeasuredViewportWidth = 0;
        tileDevice.MeasuredViewportHeight = 0;
        tileViewport.Width = tileDevice.PhoneViewportWidth; tileViewport.Height = tileDevice.PhoneViewportHeight;
    }

    /// <summary>
    /// Layout comes first so the grid is sized before the page loads. CoreWebView2 must already be
    /// initialized, because the null-forgiving operator only silences the warning.
    /// </summary>
    private async Task<JsonElement> NavigateTileAsync(Uri fixtureUri, int width)
    {
        SetTileLayout(width);
        tileWebView.CoreWebView2!.Navigate(BrateBexLiveViewUriBuilder.BuildTileUri(fixtureUri, width).AbsoluteUri);
        return await ReadSettledStateAsync(tileWebView, width);
    }

    /// <summary>
    /// Drives one detached viewer through fixed size steps. Each step records how many navigations
    /// it caused, so a step that should not reload is caught by that step's own assertions.
    /// </summary>
    private async Task CheckDetachedAsync(CoreWebView2Environment environment, Uri fixtureUri)
    {
        var device = new DevicePreviewModel
        {
            SystemDeviceId = "offline-resize-fixture", EnvironmentSerial = "offline", Platform = "android",
            DefaultDisplayName = "Offline resize", DisplayName = "Offline resize", SerialNo = "0", GroupName = "Offline",
            BrandModel = "Synthetic fixture", BoundUser = "", BindingAccount = "", CanControl = true,
        };
        var viewer = new DeviceViewerWindow(device, fixtureUri, environment);
        viewers.Add(viewer);
        // Reads the viewer's WebView2 through reflection so the test uses the real control; a
        // missing field throws the error here, and a field of another type throws on the cast.
        var webView = (WebView2)(typeof(DeviceViewerWindow).GetField("ViewerWebView", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(viewer)
            ?? throw new InvalidOperationException("Could not inspect the real independent-window WebView2."));
        var viewerRoot = (FrameworkElement)viewer.Content!;
        // Counts only the navigations that GuardNavigation accepts; the handler below captures it,
        // so every later delta is measured against this one counter.
        var navigationCount = 0;
        webView.NavigationStarting += (_, args) =>
        {
            if (GuardNavigation(args, fixtureUri)) { navigationCount++; }
            // Remote-resource blocking is applied again on every navigation start, once
            // CoreWebView2 exists.
            if (webView.CoreWebView2 is not null) { DenyRemoteResources(webView.CoreWebView2); }
        };

        viewer.Activate();
        viewer.AppWindow.Move(new PointInt32(0, 0));
        var initialSize = FitDesktop(520, 870);
        viewer.AppWindow.Resize(initialSize);
        await ReadReadyStateAsync(webView);
        // The fixed pause after the ready state gives the first layout time to finish before sizes
        // are compared.
        await Task.Delay(1200);

        // Every size keeps a 1:2 ratio. UpdateLiveView is called with the same URI each time, so
        // any navigation comes from the resize handling rather than from a new session.
        foreach (var size in new[] { (320, 640), (410, 820), (470, 940), (350, 700), (500, 1000) })
        {
            var before = navigationCount;
            viewer.AppWindow.Resize(FitDesktop(size.Item1, size.Item2));
            viewer.UpdateLiveView(fixtureUri);
            await Task.Delay(800);
            // Expected width is estimated from the control's actual width and capped at 720; an
            // estimate of 900 becomes 720.
            var expectedWidth = Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth));
            await ReadSettledStateAsync(webView, expectedWidth);
            await AssertStableAndClickAsync(viewer, viewerRoot, webView, "detached", $"{size.Item1}x{size.Item2}", navigationCount, navigationCount - before, expectedWidth);
        }

        var beforeRapid = navigationCount;
        // Eight resizes 25 ms apart take about 200 ms, followed by an 800 ms settle. At most two
        // navigations may result, which proves the burst was coalesced.
        foreach (var size in new[] { 330, 470, 360, 490, 400, 450, 420, 460 })
        {
            viewer.AppWindow.Resize(FitDesktop(size, size * 2));
            await Task.Delay(25);
        }
        await Task.Delay(800);
        var finalExpectedWidth = Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth));
        await ReadSettledStateAsync(webView, finalExpectedWidth);
        Assert(navigationCount - beforeRapid <= 2, "Rapid native resizing was not coalesced into a bounded reload.");
        await AssertStableAndClickAsync(viewer, viewerRoot, webView, "detached", "rapid-native-resize", navigationCount, navigationCount - beforeRapid, finalExpectedWidth);

        var beforeRestore = navigationCount;
        viewer.AppWindow.Resize(FitDesktop(410, 820));
        await Task.Delay(800);
        finalExpectedWidth = Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth));
        await ReadSettledStateAsync(webView, finalExpectedWidth);
        await AssertStableAndClickAsync(viewer, viewerRoot, webView, "detached", "restored-size", navigationCount, navigationCount - beforeRestore, finalExpectedWidth);

        // ResizeClient takes physical pixels, so the DIP minimum of 262x440 is scaled up and
        // rounded up; at a scale of 1.5 that gives 393x660. The estimate must then land exactly on
        // 220.
        var scale = viewerRoot.XamlRoot!.RasterizationScale;
        var beforeMinimum = navigationCount;
        viewer.AppWindow.ResizeClient(new SizeInt32(
            (int)Math.Ceiling(262 * scale),
            (int)Math.Ceiling(440 * scale)));
        await Task.Delay(800);
        finalExpectedWidth = Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth));
        await ReadSettledStateAsync(webView, finalExpectedWidth);
        Assert(finalExpectedWidth == 220, "Native minimum client size does not match the standalone URL lower bound.");
        await AssertStableAndClickAsync(viewer, viewerRoot, webView, "detached", "minimum-client-size", navigationCount, navigationCount - beforeMinimum, finalExpectedWidth);

        var beforeWide = navigationCount;
        viewer.AppWindow.Resize(FitDesktop(800, 560));
        await Task.Delay(800);
        finalExpectedWidth = Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth));
        await ReadSettledStateAsync(webView, finalExpectedWidth);
        // The 1-pixel tolerance absorbs layout rounding between the WebView2 and the root.
        Assert(webView.ActualHeight <= viewerRoot.ActualHeight + 1 && webView.ActualWidth <= viewerRoot.ActualWidth + 1,
            "Wide/short window clips the phone or toolbar.");
        await AssertStableAndClickAsync(viewer, viewerRoot, webView, "detached", "wide-short-window", navigationCount, navigationCount - beforeWide, finalExpectedWidth);

        // Widening from 800 to 1000 at the same height only adds unused margin. The identity is
        // re-read only when the count is unchanged, and both must match for the step to pass.
        var marginState = await ReadStateAsync(webView);
        var marginIdentity = marginState.GetProperty("identity").GetString();
        var beforeMargin = navigationCount;
        viewer.AppWindow.Resize(FitDesktop(1000, 560));
        await Task.Delay(800);
        var marginUnchanged = navigationCount == beforeMargin;
        if (marginUnchanged)
        {
            marginState = await ReadStateAsync(webView);
            marginUnchanged = marginState.GetProperty("identity").GetString() == marginIdentity;
        }
        Assert(marginUnchanged, "Changing an unused window margin reconnected the same session.");
        checks.Add(new { host = "detached-margin", action = "unused-margin-no-reload", navigationDelta = 0, passed = true });

        // Maximize and Restore need the overlapped presenter; any other presenter type throws
        // here.
        var presenter = viewer.AppWindow.Presenter as OverlappedPresenter ?? throw new InvalidOperationException("Independent window has no native overlapped presenter.");
        var beforeMaximize = navigationCount;
        presenter.Maximize();
        await Task.Delay(800);
        finalExpectedWidth = Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth));
        await ReadSettledStateAsync(webView, finalExpectedWidth);
        Assert(webView.ActualHeight <= viewerRoot.ActualHeight + 1 && webView.ActualWidth <= viewerRoot.ActualWidth + 1,
            "Maximized window clips the phone or toolbar.");
        await AssertStableAndClickAsync(viewer, viewerRoot, webView, "detached", "maximized-window", navigationCount, navigationCount - beforeMaximize, finalExpectedWidth);
        var beforeMaximizedRestore = navigationCount;
        // Restore alone returns to the size before maximizing, so the explicit resize puts the
        // window back at the 410x820 baseline.
        presenter.Restore();
        viewer.AppWindow.Resize(FitDesktop(410, 820));
        await Task.Delay(800);
        finalExpectedWidth = Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth));
        await ReadSettledStateAsync(webView, finalExpectedWidth);
        await AssertStableAndClickAsync(viewer, viewerRoot, webView, "detached", "restored-from-maximized", navigationCount, navigationCount - beforeMaximizedRestore, finalExpectedWidth);

        var beforeState = await ReadStateAsync(webView);
        var identity = beforeState.GetProperty("identity").GetString();
        var beforeReplacement = navigationCount;
        // Setting Query replaces the fixture's query with session=replacement, giving a different
        // URI for the same page.
        var replacement = new UriBuilder(fixtureUri) { Query = "session=replacement" }.Uri;
        viewer.UpdateLiveView(replacement);
        await Task.Delay(800);
        // The previous expected width is reused because the window size has not changed since the
        // restore.
        var replacementState = await ReadSettledStateAsync(webView, finalExpectedWidth);
        var replacementIdentity = replacementState.GetProperty("identity").GetString();
        Assert(replacementIdentity != identity, "Explicit replacement session did not navigate.");
        // A new identity alone could hide extra reloads, so the navigation delta must also be
        // exactly one.
        Assert(navigationCount - beforeReplacement == 1, "Replacing a session should navigate exactly once.");
        checks.Add(new { host = "detached", action = "explicit-session-replacement", navigationCount, passed = true });

        device.DisplayName = "Offline updated remark";
        await Task.Delay(150);
        // The title must follow the renamed model exactly and must not contain the fixed suffix
        // string.
        Assert(viewer.Title == device.FullDeviceTitle && !viewer.Title.Contains("独立云手机", StringComparison.Ordinal),
            "An open independent window retained a stale device remark or redundant title suffix.");

        var closed = false;
        // Subscribed before the revocation so a close that happens immediately is still recorded.
        viewer.Closed += (_, _) => closed = true;
        var beforeInvalidation = navigationCount;
        // Clearing CanControl must close the window on its own; WaitUntilAsync repeats the check
        // until closed is set or fails with the message.
        device.CanControl = false;
        await WaitUntilAsync(() => Task.FromResult(closed), "Revoked device access left a controllable independent window open.");
        viewers.Remove(viewer);
        // Updating a closed viewer must not navigate; after a 350 ms wait the counter has to be
        // unchanged.
        viewer.UpdateLiveView(fixtureUri);
        await Task.Delay(350);
        Assert(navigationCount == beforeInvalidation, "A closed/revoked window reused its cached provider URL.");
        checks.Add(new { host = "detached-lifetime", action = "revoked-access-closes-window", passed = true });
    }
}
