/*
 * Sets up a manual check of the iPhone viewer's reconnect path. It opens a DeviceViewerWindow for
 * a synthetic iOS device whose live view points at a failing address, and a WebView2 request
 * handler answers every fixture.invalid request locally. It waits until the viewer shows its
 * failure panel with an enabled Retry, then writes a JSON report and leaves the reconnect click to
 * a person. The handlers and the viewer callbacks share counters through the captured locals. The
 * static helpers run scripts in a WebView2 and parse the JSON results, and the structs mirror
 * Win32 layouts for bitmap headers, mouse input, points and rectangles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using calveLor.Models;
using calveLor.Services;

namespace calveLor.Views;
public sealed partial class ResizeSmokeWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Fields keep the Win32 BITMAPINFOHEADER order, because the struct is laid out sequentially
    /// and a native call reads it by position.
    /// </summary>
    private struct BitmapInfoHeader { public uint Size; public int Width; public int Height; public ushort Planes; public ushort BitCount; public uint Compression; public uint SizeImage; public int XPelsPerMeter; public int YPelsPerMeter; public uint ClrUsed; public uint ClrImportant; }
    /// <summary>
    /// Type selects which union member is valid, and Data follows it in the Win32 INPUT layout.
    /// </summary>
    private struct NativeInput { public uint Type; public NativeInputUnion Data; }
    /// <summary>
    /// Explicit layout makes the struct act as a native union, with its one member at offset zero.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    private struct NativeInputUnion { [System.Runtime.InteropServices.FieldOffset(0)] public NativeMouseInput Mouse; }
    /// <summary>
    /// ExtraInfo is pointer-sized (nuint), so the struct's size follows the process bitness, as
    /// native MOUSEINPUT does.
    /// </summary>
    private struct NativeMouseInput { public int X, Y; public uint MouseData, Flags, Time; public nuint ExtraInfo; }
    private struct NativePoint { public int X, Y; }
    private struct NativeRectangle { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// The method returns once Retry is exposed and the report is written. The viewer window stays
    /// open for the person to use, and it disposes its served streams when it closes.
    /// </summary>
    async Task OpenManualIPhoneReconnectAsync()
    {
        // Replacing the host window's content leaves only the instruction text, which asks the
        // person to click the reconnect control in the device window.
        Title = "RalteVel OFFLINE iPhone reconnect — manual";
        root.Children.Clear();
        root.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "离线 iPhone 重连验证：请在设备窗口手动点击“重新连接画面”。成功后窗口会保留。", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Margin = new Microsoft.UI.Xaml.Thickness(24) });
        // With the launch flag the first address returns 409 and counts as a launch request; the
        // fresh-address factory counts its own calls, so reconnect still gets the fresh address.
        bool startWithLaunch = Environment.GetCommandLineArgs().Contains("--iphone-reconnect-start-launch", StringComparer.Ordinal);
        // Without the flag, the first load goes to an expired session address, which the handler
        // answers with 404.
        Uri failedUri = new(startWithLaunch ? "https://fixture.invalid/ios-remote/launch/consumed" : "https://fixture.invalid/ios-remote/session/expired/rtc");
        Uri freshUri = new("https://fixture.invalid/ios-remote/launch/fresh");
        Uri readyUri = new("https://fixture.invalid/ios-remote/session/fresh/rtc");
        // A separate user-data folder under outputDirectory isolates this browser profile, and the
        // arguments turn off Chromium's background network traffic.
        var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateWithOptionsAsync(null, System.IO.Path.Combine(outputDirectory, "iphone-reconnect-profile"), new() { AdditionalBrowserArguments = "--disable-background-networking --disable-component-update --disable-domain-reliability --disable-sync --no-first-run" });
        // Marks the synthetic device online, controllable and READY with the iOS host capability,
        // and points its raw live view at failedUri.
        var device = new DevicePreviewModel { SystemDeviceId = "offline-iphone-reconnect", EnvironmentSerial = "offline", Platform = "ios", DefaultDisplayName = "iPhone 离线重连验证", DisplayName = "iPhone 离线重连验证", SerialNo = "0", GroupName = "Offline", BrandModel = "Synthetic fixture", BoundUser = "", BindingAccount = "", CanControl = true, IsOnline = true, RuntimeStatus = "READY", HostStatus = "online", HasActiveLease = true, Capabilities = DeviceCapabilities.IOSHost, RawLiveViewUri = failedUri };
        device.SetDetachedViewerLease(101); int freshCalls = 0, oldNavigations = 0, launchRequests = 0, readyRequests = 0, deniedRequests = 0, openedReports = 0, powerCalls = 0;
        // The fresh-address factory returns the fresh launch address on its first call only; any
        // later call throws "fresh instance unavailable".
        DeviceViewerWindow viewer = new(device, failedUri, environment, () => true, async () => { var call = Interlocked.Increment(ref freshCalls); await Task.Delay(40); Interlocked.Increment(ref launchRequests); return call == 1 ? freshUri : throw new InvalidOperationException("fresh instance unavailable"); }, () => Interlocked.Increment(ref openedReports), async () => { Interlocked.Increment(ref powerCalls); await Task.Delay(40); return ViewerPowerOutcome.Completed; });
        // The window handle is kept so that the checks below can ask whether the viewer's native
        // window is visible.
        viewers.Add(viewer); nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(viewer);
        // Looks up the viewer's WebView2, Retry button and status panel by their names.
        var webView = ViewerField<Microsoft.UI.Xaml.Controls.WebView2>(viewer, "ViewerWebView"); var retry = ViewerField<Microsoft.UI.Xaml.Controls.Button>(viewer, "RetryViewerButton"); var status = ViewerField<Microsoft.UI.Xaml.Controls.Grid>(viewer, "ViewerStatusPanel");
        // Keeps each served HTML stream alive while WebView2 reads it; the Closed handler disposes
        // them.
        var resources = new List<(System.IO.MemoryStream, Windows.Storage.Streams.IRandomAccessStream)>();
        // Filters and handlers can only be attached after CoreWebView2 exists, so this waits for
        // the initialization event.
        webView.CoreWebView2Initialized += (_, _) =>
        {
            webView.CoreWebView2.Settings.AreHostObjectsAllowed = true;
            // All contexts are filtered, so navigations, scripts and media for fixture.invalid
            // never leave the process; .invalid names never resolve anyway.
            webView.CoreWebView2.AddWebResourceRequestedFilter("https://fixture.invalid/*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
            // Marking the request handled suppresses every popup, and the counter records how many
            // were denied.
            webView.CoreWebView2.NewWindowRequested += (_, args) => { args.Handled = true; Interlocked.Increment(ref deniedRequests); };
            webView.CoreWebView2.WebResourceRequested += (_, args) =>
            {
                // A URI that cannot be parsed gives an empty path and falls through to 404. The
                // session page fakes a connected RTC state, feeds a canvas stream into a video so
                // that frames increments after loading, records the size and reason from
                // ios-remote-control events, and posts raltevel.ready.
                string path = Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) ? uri.AbsolutePath : "";
                if (path == "/ios-remote/launch/consumed") { oldNavigations++; Interlocked.Increment(ref launchRequests); args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(new System.IO.MemoryStream([]).AsRandomAccessStream(), 409, "Conflict", "Content-Type: text/plain"); }
                else if (path == "/ios-remote/launch/fresh") args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(new System.IO.MemoryStream([]).AsRandomAccessStream(), 200, "OK", "Content-Type: text/plain\nCache-Control: no-store");
                else if (path == "/ios-remote/session/fresh/rtc") { readyRequests++; var html = "<!doctype html><meta charset=utf-8><body><video id=video autoplay playsinline muted width=160 height=90></video><script>window.smoke={frames:0,size:0,reason:'',installed:!!window.RalteVelAndroidSidebar};window.CalveLor.setRtcState('connected');document.getElementById('video').onloadeddata=()=>window.smoke.frames++;window.addEventListener('raltevel:ios-remote-control',e=>{window.smoke.size=e.detail.width+'x'+e.detail.height;window.smoke.reason=e.detail.lifecycleReason||'';window.smoke.installed=!!window.RalteVelAndroidSidebar});const c=document.createElement('canvas');c.width=320;c.height=180;const g=c.getContext('2d');document.getElementById('video').srcObject=c.captureStream();setTimeout(()=>{g.fillStyle='#3b82f6';g.fillRect(0,0,320,180)},400);try{chrome.webview.postMessage({type:'raltevel.ready'})}catch(error){window.smoke.error=String(error)}</script></body>"; var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(html)); Windows.Storage.Streams.IRandomAccessStream access = stream.AsRandomAccessStream(); resources.Add((stream, access)); args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(access, 200, "OK", "Content-Type: text/html; charset=utf-8\nCache-Control: no-store"); }
                else { oldNavigations++; args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(new System.IO.MemoryStream([]).AsRandomAccessStream(), 404, "Not Found", "Content-Type: text/plain"); }
            };
        };
        // Each navigation to the fresh launch address bumps readyRequests. Once the bumped value
        // exceeds 1, for example after the session page was already served, the navigation is
        // cancelled and counted as old.
        webView.NavigationStarting += (_, args) => { if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && uri.AbsolutePath is "/ios-remote/launch/fresh" && Interlocked.Increment(ref readyRequests) > 1) { oldNavigations++; args.Cancel = true; } };
        // When the consumed launch address has loaded, it waits 500 ms. If the failure panel shows
        // an enabled Retry while the native window is still hidden, it clicks the sidebar
        // reconnect element and waits until the video has rendered at least one frame.
        webView.NavigationCompleted += async (_, _) => { if (webView.Source?.AbsolutePath is "/ios-remote/launch/consumed") { await Task.Delay(500); if (status.Visibility == Microsoft.UI.Xaml.Visibility.Visible && retry.IsEnabled && !User32.IsWindowVisible(hwnd)) { await webView.ExecuteScriptAsync("window.__iphoneFreshT0=performance.now(),window.smoke=null,document.getElementById('raltevel-sidebar-reconnect').click(),true"); await WaitUntilAsync(async () => await ReadStateAsync(webView) is { ValueKind: JsonValueKind.Object } smoke && smoke.GetProperty("frames").GetInt32() > 0, "Manual reconnect did not render video"); await Task.Delay(360); } } };
        viewer.Closed += (_, _) => { foreach (var (stream, access) in resources) { access.Dispose(); stream.Dispose(); } };
        // Succeeds only once the failure panel shows an enabled Retry and the viewer's native window
        // is visible (the viewer's Retry starts enabled inside its hidden panel).
        viewer.Activate(); await WaitUntilAsync(async () => status.Visibility == Microsoft.UI.Xaml.Visibility.Visible && retry.IsEnabled && User32.IsWindowVisible(hwnd), "Manual iPhone failure fixture did not expose Retry.");
        // connectInvoked is false because no reconnect click has been made by the automated part.
        WriteManualState("awaiting-manual-retry", false);
    }

    /// <summary>
    /// The manual mode's report: how far the automated part got; production controls are left to
    /// the person.
    /// </summary>
    void WriteManualState(string state, bool connectInvoked)
        => File.WriteAllText(Path.Combine(outputDirectory, "iphone-reconnect-manual.json"), JsonSerializer.Serialize(new
        {
            automated = state,
            connectInvoked,
            productionControlsInvoked = false
        }));

    /// <summary>
    /// Returns null as the JSON result when window.sidebarFixture is absent. Otherwise it collects
    /// the fixture counters, the element geometry, rail and button counts, and the visibility and
    /// disabled state of the reconnect and restart buttons, the menu and the confirmation.
    /// </summary>
    static async Task<JsonElement> ReadSidebarStateAsync(Microsoft.UI.Xaml.Controls.WebView2 webView)
    {
        using var document = JsonDocument.Parse(await webView.CoreWebView2.ExecuteScriptAsync("(()=>{const f=window.sidebarFixture;if(!f)return null;const rect=n=>{const r=n.getBoundingClientRect();return{x:r.x,y:r.y,width:r.width,height:r.height};};\nconst visible=n=>!!n&&n.getBoundingClientRect().width>0&&n.getBoundingClientRect().height>0&&getComputedStyle(n).display!=='none';\nconst rail=document.querySelector('._tool_bar_zoki4_1'),top=rail.querySelector('._top_icon_list_zoki4_319'),r=document.getElementById('raltevel-sidebar-reconnect'),s=document.getElementById('raltevel-sidebar-restart');\nreturn{identity:window.sidebarNativeIdentity,adapter:window.RalteVelAndroidSidebar?.getState(),counters:{...f.state},geometry:{...f.geometry(),signal:rect(top.firstElementChild),more:rect(document.getElementById('fixture-more')),viewport:{width:innerWidth,height:innerHeight}},\nrailCount:document.querySelectorAll('._tool_bar_zoki4_1').length,buttonCount:document.querySelectorAll('#raltevel-android-sidebar-actions button').length,\nreconnectVisible:visible(r),restartVisible:visible(s),reconnectDisabled:r?.disabled,restartDisabled:s?.disabled,\nmenuVisible:visible(document.getElementById('fixture-menu')),confirmationVisible:visible(document.getElementById('fixture-confirmation')),\nphoneInputEnabled:getComputedStyle(document.getElementById('offline-phone')).pointerEvents!=='none'};})()"));
        // Clone lets the element outlive the JsonDocument, which is disposed when the method
        // exits.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Callers check for ValueKind Object, because the script yields JSON null until the page sets
    /// window.smoke.
    /// </summary>
    static async Task<JsonElement> ReadStateAsync(Microsoft.UI.Xaml.Controls.WebView2 webView)
    {
        using var document = JsonDocument.Parse(await webView.CoreWebView2.ExecuteScriptAsync("window.smoke || null"));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns the screen point at the centre of the first element that matches the selector.
    /// </summary>
    static async Task<NativePoint> SidebarPointAsync(Microsoft.UI.Xaml.Window owner, Microsoft.UI.Xaml.FrameworkElement ownerRoot, Microsoft.UI.Xaml.Controls.WebView2 webView, string selector)
    {
        // Serializing the selector turns it into a quoted JS string literal. The script rejects a
        // missing element or a zero-size box, and otherwise returns the centre in CSS pixels, so x
        // 10 with width 40 gives 30.
        using var document = JsonDocument.Parse(await webView.CoreWebView2.ExecuteScriptAsync("(()=>{const e=document.querySelector(" + JsonSerializer.Serialize(selector) + ");if(!e)throw Error('missing target');const r=e.getBoundingClientRect();if(!r.width||!r.height)throw Error('hidden target');return{x:r.x+r.width/2,y:r.y+r.height/2};})()"));
        // CssPointToScreen maps the viewport coordinates through the WebView's position in the
        // owner window to screen coordinates.
        return CssPointToScreen(owner, ownerRoot, webView, document.RootElement.GetProperty("x").GetDouble(), document.RootElement.GetProperty("y").GetDouble());
    }
}
