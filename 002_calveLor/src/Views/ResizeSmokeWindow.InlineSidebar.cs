/*
 * Runs an offline check of a device viewer window's inline sidebar. It loads an embedded HTML
 * fixture, adds a content security policy and a reporting script to it, and serves that HTML for
 * every document request under the fixture's live-view path. A synthetic device with a detached
 * viewer lease feeds a DeviceViewerWindow whose callbacks only count calls. The window is resized
 * through three client sizes, and native clicks then exercise reconnect, restart
 * confirm-and-cancel, host-busy rejection and redraw. Each step is asserted against both the C#
 * counters and the page's own state, with results recorded in sidebarChecks and bitmaps in
 * sidebarCaptures.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using calveLor.Models;
using calveLor.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace calveLor.Views;

public sealed partial class ResizeSmokeWindow : Window
{
    /// <summary>
    /// Compares the handle with the current foreground window. It is handed to the capture helper
    /// as a predicate for the viewer being on top.
    /// </summary>
    private static bool IsActive(nint hwnd) => GetForegroundWindow() == hwnd;

    /// <summary>
    /// Depends on the shared viewers, blockedRequests, sidebarChecks and sidebarCaptures members.
    /// Any failed Assert or WaitUntilAsync ends the run, but the finally block still closes the
    /// viewer.
    /// </summary>
    private async Task CheckInlineSidebarAsync(CoreWebView2Environment environment)
    {
        // This address is only a key: the document filter and the WebResourceRequested handler
        // answer it with the embedded HTML, and NavigationStarting cancels any other path.
        Uri fixtureLiveView = new Uri("https://mobile.bratebex.com/mobile.html?offlineFixture=v88");
        using Stream resource = typeof(ResizeSmokeWindow).Assembly
            .GetManifestResourceStream("RalteVel.OfflineBrateBexSidebar.html")
            ?? throw new InvalidOperationException("Embedded sidebar fixture is missing.");
        using StreamReader reader = new(resource);
        // Read once and reused: every intercepted document request gets a fresh stream over these
        // same bytes.
        string html = await reader.ReadToEndAsync();
        // The injected policy forbids network connections and all non-inline resources, allowing
        // images only as data URIs. The empty data: icon keeps the page from requesting a favicon.
        // If the fixture has no literal "<head>", the HTML is left without the policy.
        html = html.Replace(
            "<head>",
            "<head><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; connect-src 'none'; img-src data:\"><link rel=\"icon\" href=\"data:,\">",
            StringComparison.Ordinal);
        // Appended just before the closing body tag so the phone element already exists when the
        // script queries it. Each load makes a new random identity, which the reconnect step
        // compares to detect a replaced document. Every report carries the event kind and whether
        // isTrusted was set, so native clicks and script-dispatched events can be told apart. The
        // click listener runs in the capture phase, so button clicks are reported before page
        // handlers can stop them.
        html = html.Replace(
            "</body>",
            "<script>\n" +
            "(()=>{\n" +
            "  window.sidebarNativeIdentity=crypto.randomUUID();\n" +
            "  const report=(kind,e)=>chrome.webview.postMessage('raltevel:sidebar-fixture:'+kind+':'+(e.isTrusted?'trusted':'synthetic'));\n" +
            "  const phone=document.querySelector('.ga3-player-sdk-container');\n" +
            "  for(const type of ['pointerdown','pointerup'])phone.addEventListener(type,e=>report(type,e));\n" +
            "  document.addEventListener('click',e=>{\n" +
            "    const button=e.target.closest('#raltevel-sidebar-reconnect,#raltevel-sidebar-restart');\n" +
            "    if(button)report(button.id,e);\n" +
            "  },true);\n" +
            "})();\n" +
            "</script></body>",
            StringComparison.Ordinal);
        // CanControl and IsOnline are true so the sidebar's controls start enabled. Capabilities
        // copies DeviceCapabilities.BrateBex with PowerControlVersion set to 1.
        DevicePreviewModel device = new()
        {
            SystemDeviceId = "offline-sidebar-fixture",
            EnvironmentSerial = "offline",
            Platform = "android",
            DefaultDisplayName = "离线侧栏验证",
            DisplayName = "离线侧栏验证",
            SerialNo = "0",
            GroupName = "Offline",
            BrandModel = "Synthetic fixture",
            BoundUser = "",
            BindingAccount = "",
            CanControl = true,
            IsOnline = true,
            Capabilities = DeviceCapabilities.BrateBex with { PowerControlVersion = 1 },
            RawLiveViewUri = fixtureLiveView
        };
        // Later checked with HasDetachedViewerLease(88) to prove that reconnect and busy handling
        // kept this lease.
        device.SetDetachedViewerLease(88);
        // Both are incremented by the viewer's callbacks below. powerCalls must stay 0 for the
        // whole run, and openedReports must be exactly 1 after reconnect.
        int powerCalls = 0, openedReports = 0;
        // The stop callback only counts and reports Completed, so any power request shows up
        // solely in powerCalls.
        DeviceViewerWindow viewer = new(
            device,
            fixtureLiveView,
            environment,
            () => true,
            endpoint: null,
            recordOpenedRuntime: () => openedReports++,
            requestStopAsync: () => { powerCalls++; return Task.FromResult(ViewerPowerOutcome.Completed); });
        viewers.Add(viewer);
        WebView2 webView = ViewerField<WebView2>(viewer, "ViewerWebView");
        FrameworkElement content = (FrameworkElement)viewer.Content!;
        // Each response's memory stream and its WinRT wrapper are kept until the finally block,
        // because the response is read after the handler returns.
        List<(MemoryStream Stream, IRandomAccessStream Reference)> resources = [];
        int navigationCount = 0, interceptedDocuments = 0, reconnectMessages = 0, trustedAddonClicks = 0;
        int phoneDown = 0, phoneUp = 0, syntheticInputs = 0;
        // The filter and handlers are attached as soon as CoreWebView2 exists, before the viewer's
        // first navigation can reach the fixture URL.
        webView.CoreWebView2Initialized += (_, _) =>
        {
            CoreWebView2 core = webView.CoreWebView2;
            // The pattern is the URL's path plus "*", so document requests to that path with any
            // query are intercepted. That includes a reconnect URL carrying a new _ts value.
            core.AddWebResourceRequestedFilter(
                fixtureLiveView.GetLeftPart(UriPartial.Path) + "*",
                CoreWebView2WebResourceContext.Document);
            core.WebResourceRequested += (_, args) =>
            {
                // At the end this must equal navigationCount, showing every accepted navigation
                // was served from the fixture.
                interceptedDocuments++;
                // A new stream per request, since each response consumes its own stream.
                MemoryStream inputStream = new(Encoding.UTF8.GetBytes(html));
                IRandomAccessStream reference = inputStream.AsRandomAccessStream();
                resources.Add((inputStream, reference));
                args.Response = core.Environment.CreateWebResourceResponse(
                    reference, 200, "OK", "Content-Type: text/html; charset=utf-8");
            };
            core.WebMessageReceived += (_, args) =>
            {
                // A string message arrives JSON-quoted, hence the leading quote in the prefix.
                // Messages from other senders are ignored here, before the string is extracted.
                if (!args.WebMessageAsJson.StartsWith("\"raltevel:sidebar-fixture:", StringComparison.Ordinal))
                    return;
                string message = args.TryGetWebMessageAsString();
                // Any synthetic report is counted and later must be 0, so script-dispatched events
                // fail the run.
                if (message.EndsWith(":synthetic", StringComparison.Ordinal))
                {
                    syntheticInputs++;
                    return;
                }
                // For example, "…:pointerdown:trusted" increments phoneDown. A reconnect click
                // raises both reconnectMessages and trustedAddonClicks, while a restart click
                // raises only trustedAddonClicks.
                if (message.EndsWith(":pointerdown:trusted", StringComparison.Ordinal))
                    phoneDown++;
                else if (message.EndsWith(":pointerup:trusted", StringComparison.Ordinal))
                    phoneUp++;
                else if (message.EndsWith(":raltevel-sidebar-reconnect:trusted", StringComparison.Ordinal))
                {
                    reconnectMessages++;
                    trustedAddonClicks++;
                }
                else if (message.EndsWith(":raltevel-sidebar-restart:trusted", StringComparison.Ordinal))
                    trustedAddonClicks++;
            };
        };
        // about: URLs pass uncounted. Any other path is logged in blockedRequests and cancelled,
        // and the final assertion requires that list to be empty. The comparison ignores the
        // query, so a reconnect URL with a new _ts counts as a navigation.
        webView.NavigationStarting += (_, args) =>
        {
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? destination) ||
                destination.Scheme == "about")
                return;
            if (destination.GetLeftPart(UriPartial.Path) != fixtureLiveView.GetLeftPart(UriPartial.Path))
            {
                blockedRequests.Add($"navigation:{args.Uri}");
                args.Cancel = true;
                return;
            }
            navigationCount++;
        };

        try
        {
            // The window is placed at the origin and fitted to the desktop before the first
            // readiness wait.
            viewer.Activate();
            viewer.AppWindow.Move(new PointInt32(0, 0));
            viewer.AppWindow.Resize(FitDesktop(480, 820));

            await WaitSidebarAsync(webView, "ready");
            nint viewerWindow = WindowNative.GetWindowHandle(viewer);
            // The XAML root's rasterization scale is passed with each logical size to
            // SidebarClientSize.
            double scale = content.XamlRoot.RasterizationScale;
            // For each size, the window is resized and given 800 ms to settle, then waits for
            // "ready" before geometry is asserted. A record is added and a bitmap captured, for
            // example viewer-inline-sidebar-minimum.bmp.
            foreach ((string size, int clientWidth, int clientHeight) in new[]
            {
                ("minimum", 262, 440),
                ("normal", 402, 720),
                ("large", 542, 1000)
            })
            {
                viewer.AppWindow.ResizeClient(SidebarClientSize(clientWidth, clientHeight, scale));
                await Task.Delay(800);
                await WaitSidebarAsync(webView, "ready");
                object geometry = AssertViewerCommandBarBounds(viewer, content, webView);
                JsonElement state = await ReadSidebarStateAsync(webView);
                AssertSidebarGeometry(state);
                // Clone gives a JsonElement that stays valid independently of the document it was
                // read from.
                sidebarChecks.Add(new
                {
                    Name = $"inline-sidebar-{size}",
                    SidebarGeometry = state.GetProperty("geometry").Clone(),
                    CommandBarGeometry = geometry,
                    InlineControlsVisible = true,
                    ButtonCount = 2,
                    InsideViewport = true,
                    Passed = true
                });
                await CaptureRenderedClientIntoAsync(
                    viewer, $"viewer-inline-sidebar-{size}.bmp", () => IsActive(viewerWindow), sidebarCaptures, webView);
            }

            // Returns to the normal size before the interaction checks.
            viewer.AppWindow.ResizeClient(SidebarClientSize(402, 720, scale));
            await Task.Delay(800);
            await WaitSidebarAsync(webView, "ready");
            // This calibration click confirms that native clicks reach the phone element as
            // trusted pointer events before the counters are snapshotted.
            await ClickSidebarSelectorAsync(viewer, content, webView, "#offline-phone");
            await WaitUntilAsync(
                async () => await webView.CoreWebView2.ExecuteScriptAsync("window.sidebarFixture.state.phoneDown > 0") == "true",
                "Phone-pointer observer failed calibration.");
            // These snapshots turn the later assertions into deltas against this point.
            int beforePhoneDown = phoneDown, beforePhoneUp = phoneUp;
            int beforeNavigations = navigationCount, beforeMessages = reconnectMessages, beforeAddon = trustedAddonClicks;
            JsonElement before = await ReadSidebarStateAsync(webView);
            Uri beforeTopSource = webView.Source!, beforeSurface = ViewerField<Uri>(viewer, "rawLiveViewUri");
            // Success is detected by the page identity changing, since each document load
            // generates a new UUID.
            await ClickSidebarSelectorAsync(viewer, content, webView, "#raltevel-sidebar-reconnect");
            await WaitUntilAsync(async () =>
                    (await ReadSidebarStateAsync(webView)).GetProperty("identity").GetString() !=
                    before.GetProperty("identity").GetString(),
                "Sidebar reconnect did not replace the current document.");
            await WaitSidebarAsync(webView, "ready");
            // The short pause lets any late web messages arrive before the counters are compared.
            await Task.Delay(350);
            Uri afterTopSource = webView.Source!;
            // The top-level source must match apart from its timestamp, the viewer's
            // rawLiveViewUri must be unchanged, and the device URI must still be the fixture.
            bool reconnected =
                WithoutNavigationTimestamp(beforeTopSource) == WithoutNavigationTimestamp(afterTopSource) &&
                ViewerField<Uri>(viewer, "rawLiveViewUri").Equals(beforeSurface) &&
                Equals(device.RawLiveViewUri, fixtureLiveView);
            NameValueCollection beforeQuery = HttpUtility.ParseQueryString(beforeTopSource.Query);
            NameValueCollection afterQuery = HttpUtility.ParseQueryString(afterTopSource.Query);
            // Both _ts values must parse as longs with the new one larger; for example 1000 then
            // 1005 passes. A missing _ts gives a null, so TryParse returns false and the check
            // fails.
            bool cacheBusterChanged = long.TryParse(beforeQuery["_ts"], out long beforeTimestamp) &&
                                      long.TryParse(afterQuery["_ts"], out long afterTimestamp) &&
                                      afterTimestamp > beforeTimestamp;
            // Exactly one navigation, reconnect message and trusted add-on click must have
            // occurred, with no phone or synthetic input. The lease, window handle and single
            // opened report must be unchanged, with no power calls.
            Assert(navigationCount - beforeNavigations == 1 &&
                   reconnectMessages - beforeMessages == 1 &&
                   trustedAddonClicks - beforeAddon == 1 &&
                   phoneDown == beforePhoneDown &&
                   phoneUp == beforePhoneUp &&
                   syntheticInputs == 0 &&
                   reconnected &&
                   cacheBusterChanged &&
                   device.HasDetachedViewerLease(88) &&
                   powerCalls == 0 &&
                   openedReports == 1 &&
                   WindowNative.GetWindowHandle(viewer) == viewerWindow,
                "Inline reconnect changed ownership, replayed navigation, or leaked phone input.");
            // Fixed values are safe to record here because the assertion above already proved
            // them.
            sidebarChecks.Add(new
            {
                Name = "inline-reconnect-once",
                Navigations = 1,
                ReconnectMessages = 1,
                TrustedClicks = 1,
                PhoneDown = 0,
                PhoneUp = 0,
                SyntheticInputs = syntheticInputs,
                SameDocumentSource = reconnected,
                CacheBusterChanged = cacheBusterChanged,
                LeasePreserved = true,
                WindowPreserved = true,
                PowerCalls = powerCalls,
                OpenedReports = openedReports,
                OwnershipPreserved = true,
                Passed = true
            });

            // The point is taken before the click so the two follow-up clicks land where the
            // restart button was while the confirmation is open.
            NativePoint restartPoint = await SidebarPointAsync(
                viewer, content, webView, "#raltevel-sidebar-restart");
            await ClickSidebarSelectorAsync(viewer, content, webView, "#raltevel-sidebar-restart");
            await WaitUntilAsync(
                async () => await webView.CoreWebView2.ExecuteScriptAsync("window.sidebarFixture.state.open") == "true",
                "Provider confirmation did not open.");
            // Two repeated clicks; the page's counters must still show one confirmation and no
            // power call.
            await ClickSidebarPointAsync(viewer, restartPoint);
            await ClickSidebarPointAsync(viewer, restartPoint);
            JsonElement oncePendingState = await ReadSidebarStateAsync(webView);
            Assert(oncePendingState.GetProperty("counters").GetProperty("restartConfirmations").GetInt32() == 1 &&
                   oncePendingState.GetProperty("counters").GetProperty("powerCalls").GetInt32() == 0,
                "Duplicate restart clicks confirmed or repeated power.");
            // The capture happens while the confirmation is open, and it is then checked as still
            // visible so the bitmap really shows it.
            await CaptureRenderedClientIntoAsync(
                viewer, "viewer-inline-restart-confirm.bmp", () => IsActive(viewerWindow),
                sidebarCaptures, webView);
            JsonElement duringState = await ReadSidebarStateAsync(webView);
            Assert(duringState.GetProperty("confirmationVisible").GetBoolean(),
                   "Provider confirmation vanished before its native screenshot completed.");
            // Cancelling must hide the menu and confirmation and re-enable phone input, with no
            // phone events or power calls at any level.
            await ClickSidebarSelectorAsync(viewer, content, webView, "#fixture-cancel");
            await WaitSidebarAsync(webView, "ready");
            JsonElement cancelledState = await ReadSidebarStateAsync(webView);
            Assert(cancelledState.GetProperty("counters").GetProperty("cancelled").GetInt32() == 1 &&
                   !cancelledState.GetProperty("menuVisible").GetBoolean() &&
                   !cancelledState.GetProperty("confirmationVisible").GetBoolean() &&
                   cancelledState.GetProperty("phoneInputEnabled").GetBoolean() &&
                   phoneDown == beforePhoneDown &&
                   phoneUp == beforePhoneUp &&
                   powerCalls == 0 &&
                   cancelledState.GetProperty("counters").GetProperty("powerCalls").GetInt32() == 0,
                   "Cancelling restart did not restore the provider input state.");
            sidebarChecks.Add(new
            {
                Name = "inline-restart-confirm-cancel",
                ConfirmationsOpened = 1,
                DuplicateClicks = 2,
                Cancelled = 1,
                PowerCalls = 0,
                InputRestored = true,
                ConfirmationCaptured = true,
                PhoneDown = 0,
                PhoneUp = 0,
                Passed = true
            });

            // BeginPowerAction returns a nullable operation id, and null aborts the run. The
            // pending action puts the sidebar into its "busy" state.
            long busyOperation = device.BeginPowerAction("restart")
                                        ?? throw new InvalidOperationException("Offline host-busy setup failed.");
            await WaitSidebarAsync(webView, "busy");
            JsonElement busyState = await ReadSidebarStateAsync(webView);
            Assert(busyState.GetProperty("reconnectDisabled").GetBoolean() &&
                   busyState.GetProperty("restartDisabled").GetBoolean(),
                   "Host-busy sidebar actions remained enabled.");
            // Both clicks target disabled controls. After EndPowerAction, the reconnect delta must
            // still be 1 and restart confirmations still 1, proving neither click acted.
            await ClickSidebarSelectorAsync(viewer, content, webView, "#raltevel-sidebar-reconnect");
            await ClickSidebarSelectorAsync(viewer, content, webView, "#raltevel-sidebar-restart");
            device.EndPowerAction(busyOperation);
            await WaitSidebarAsync(webView, "ready");
            JsonElement busyAfterState = await ReadSidebarStateAsync(webView);
            Assert(reconnectMessages - beforeMessages == 1 &&
                   busyAfterState.GetProperty("counters").GetProperty("restartConfirmations").GetInt32() == 1 &&
                   powerCalls == 0 && phoneDown == beforePhoneDown && phoneUp == beforePhoneUp &&
                   syntheticInputs == 0,
                "Busy inline controls submitted another action.");
            // Zero here means no new actions during busy, as asserted above.
            sidebarChecks.Add(new
            {
                Name = "inline-busy-rejects-input",
                ReconnectMessages = 0,
                RestartConfirmations = 0,
                PowerCalls = powerCalls,
                PhoneDown = 0,
                PhoneUp = 0,
                ActionsDisabled = true,
                Passed = true
            });

            // Forces the page to re-render. The control count must stay 2, so the inline controls
            // were not added twice.
            await webView.CoreWebView2.ExecuteScriptAsync("window.sidebarFixture.render();");
            await Task.Delay(100);
            await WaitSidebarAsync(webView, "ready");
            JsonElement redrawState = await ReadSidebarStateAsync(webView);
            AssertSidebarGeometry(redrawState);
            Assert(redrawState.GetProperty("buttonCount").GetInt32() == 2,
                   "Provider redraw duplicated inline controls.");
            // More must still open its menu after the redraw. The label click is followed by a
            // wait for "ready" before phone input is tested.
            await ClickSidebarSelectorAsync(viewer, content, webView, "#fixture-more");
            await WaitUntilAsync(async () => (await ReadSidebarStateAsync(webView)).GetProperty("menuVisible").GetBoolean(),
                                 "Original More control stopped working after redraw.");
            await ClickSidebarSelectorAsync(viewer, content, webView, ".phone-label");
            await WaitSidebarAsync(webView, "ready");
            int beforeRestoredPhoneDown = phoneDown, beforeRestoredPhoneUp = phoneUp;
            // The recovered phone element must deliver both a new pointerdown and a new pointerup.
            await ClickSidebarSelectorAsync(viewer, content, webView, "#offline-phone");
            await WaitUntilAsync(() => Task.FromResult(phoneDown > beforeRestoredPhoneDown && phoneUp > beforeRestoredPhoneUp),
                                 "Phone input did not recover after closing More.");
            JsonElement restoredState = await ReadSidebarStateAsync(webView);
            // Confirms every navigation was served from the fixture and none were blocked.
            Assert(!restoredState.GetProperty("menuVisible").GetBoolean() &&
                   restoredState.GetProperty("phoneInputEnabled").GetBoolean() &&
                   restoredState.GetProperty("counters").GetProperty("powerCalls").GetInt32() == 0 &&
                   powerCalls == 0 && syntheticInputs == 0 &&
                   interceptedDocuments == navigationCount &&
                   blockedRequests.Count == 0,
                "Redraw/More interaction leaked power, input or a network request.");
            sidebarChecks.Add(new
            {
                Name = "inline-redraw-preserves-more-and-phone",
                ButtonCount = 2,
                MoreWorks = true,
                MenuClosed = true,
                PhoneInputEnabled = true,
                MoreClicks = 1,
                PowerCalls = powerCalls,
                InterceptedDocuments = interceptedDocuments,
                Navigations = navigationCount,
                SyntheticInputs = syntheticInputs,
                BlockedRequests = 0,
                Passed = true
            });
        }
        finally
        {
            // Runs even after a failed assertion. Each WinRT wrapper is disposed before the memory
            // stream it wraps.
            viewer.CloseForCleanup();
            viewers.Remove(viewer);
            foreach ((MemoryStream inputStream, IRandomAccessStream reference) in resources)
            {
                reference.Dispose();
                inputStream.Dispose();
            }
        }
    }
}
