/*
 * Helper types for an offline smoke test of the device viewer, each holding the state that its
 * event handlers and polling checks share. Close scenarios build a synthetic device and a
 * DeviceViewerWindow against a local fixture URI, count the stop requests that window sends, and
 * let a test choose how each stop is answered. Other checks confirm that ShowExistingWindow brings
 * a viewer forward without altering it, that a detached viewer hands its lease back to a tile, and
 * that sidebar pages are served from an in-memory fixture while other requests are refused.
 * Results go into owner lists such as viewers, blockedRequests and recoveryChecks.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using calveLor.Models;
using calveLor.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace calveLor.Views;

public sealed partial class ResizeSmokeWindow : Window
{
    private sealed partial class SidebarFixtureResponder
    {
        /// <summary>
        /// Only top-level document requests for the sidebar fixture URI get the in-memory HTML with
        /// status 200; every other request is logged in blockedRequests with a "sidebar-resource:"
        /// prefix and answered 403 with no body. core must be set before the handler is attached,
        /// because it is dereferenced with the null-forgiving operator.
        /// </summary>
        internal void OnWebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // Matching the URI is not enough: a subresource fetch of the fixture address, such as
            // a script or image, takes the blocked path.
            if (args.ResourceContext == CoreWebView2WebResourceContext.Document && IsSidebarFixtureUri(args.Request.Uri))
            {
                // Counting each served document lets a test tell a real reload from a page that
                // stayed loaded.
                document.interceptedDocuments++;
                // A new stream per request means each response reads the HTML from position zero,
                // even when the same document is requested several times.
                var bodyStream = new MemoryStream(Encoding.UTF8.GetBytes(document.html));
                IRandomAccessStream stream = bodyStream.AsRandomAccessStream();
                // Both the MemoryStream and its random-access wrapper are kept in document.resources
                // because the response reads the body after this handler returns.
                document.resources.Add((bodyStream, stream));
                // Cache-Control no-store asks the browser not to cache the fixture, so a later
                // load comes back through this handler and is counted again.
                args.Response = core!.Environment.CreateWebResourceResponse(stream, 200, "Offline fixture", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                return;
            }
            document.owner.blockedRequests.Add("sidebar-resource:" + args.Request.Uri);
            args.Response = core!.Environment.CreateWebResourceResponse(null, 403, "Offline fixture forbids networking", "");
        }
    }
    /// <summary>
    /// Holds a snapshot taken before a sidebar restore: the page state and the phone key counters,
    /// which the two checks compare with current values.
    /// </summary>
    private sealed class SidebarRestoreCheck
    {
        public JsonElement before;
        public int beforeRestoredPhoneDown;
        public int beforeRestoredPhoneUp;
        public ResizeSmokeWindow.SidebarPhoneInput sidebar;
        /// <summary>
        /// Any failure, including a missing "identity" property or a read that throws, gives false,
        /// so a polling wait keeps trying rather than failing at once.
        /// </summary>
        internal async Task<bool> IdentityChangedAsync() { try { return (await ReadSidebarStateAsync(sidebar.webView)).GetProperty("identity").GetString() != before.GetProperty("identity").GetString(); } catch { return false; } }
        /// <summary>
        /// Exactly one key-down and one key-up must arrive after the snapshot: with counters of 2
        /// and 2 before, only 3 and 3 pass, and 4 and 4 fail.
        /// </summary>
        internal Task<bool> PhoneKeysForwardedAsync() { return Task.FromResult(sidebar.phoneDown == beforeRestoredPhoneDown + 1 && sidebar.phoneUp == beforeRestoredPhoneUp + 1); }
    }
    /// <summary>
    /// Shared by the close tests: the dialogs and controls under inspection, a pending completion
    /// source that controls when a stop finishes, and one fixture for each close case.
    /// </summary>
    private sealed class CloseScenario
    {
        public Uri fixtureUri;
        public CoreWebView2Environment environment;
        public ResizeSmokeWindow owner;
        public ContentDialog busyDialog;
        public TextBlock busyFeedback;
        public OverlappedPresenter presenter;
        public ContentDialog dialog;
        public CloseFixture fixture;
        public TaskCompletionSource<ViewerPowerOutcome> pending;
        public int beforePending;
        public ProgressRing pendingProgress;
        public TextBlock pendingFeedback;
        public CloseFixture revoked;
        public CloseFixture expired;
        public CloseFixture cleanup;
        public CloseFixture iphone;
        /// <summary>
        /// The synthetic device starts with detached lease 85 and power control version 1, and
        /// suffix keeps each device id distinct. The viewer gets HoldsLease and StopCloudAsync as
        /// its lease and stop callbacks, is registered in owner.viewers, placed at 0,0 and sized by
        /// FitDesktop(480, 820), and is returned once its browser reports ready and a further 800
        /// ms have passed.
        /// </summary>
        internal async Task<CloseFixture> CreateCloseFixtureAsync(string suffix, bool isIOS = false)
        {
            var setup = new CloseFixtureSetup { scenario = this };
            setup.device = new DevicePreviewModel { SystemDeviceId = "offline-close-" + suffix, EnvironmentSerial = "offline", Platform = isIOS ? "ios" : "android", DefaultDisplayName = "离线关闭验证", DisplayName = "离线关闭验证", SerialNo = "0", GroupName = "Offline", BrandModel = "Synthetic fixture", BoundUser = "", BindingAccount = "", CanControl = true, IsOnline = true, RuntimeStatus = "READY", HostStatus = "online", HasActiveLease = true, CustomerDeviceNumber = 1, Capabilities = DeviceCapabilities.BrateBex with { PowerControlVersion = 1 }, RawLiveViewUri = fixtureUri };
            // 85 is the lease value that HoldsLease and OnClosed test for, so the viewer treats
            // the fixture as holding the lease from the start.
            setup.device.SetDetachedViewerLease(85);
            setup.fixture = new CloseFixture(setup.device);
            // The chained assignment stores the same window both in setup.viewer and in
            // fixture.Window.
            setup.viewer = setup.fixture.Window = new DeviceViewerWindow(setup.device, fixtureUri, environment, setup.HoldsLease, null, null, setup.StopCloudAsync);
            // The browser comes from the viewer's private "ViewerWebView" field. The guard is
            // attached before the first navigation so that the load is counted.
            setup.fixture.Browser = ViewerField<WebView2>(setup.viewer, "ViewerWebView"); setup.fixture.Browser.NavigationStarting += setup.OnNavigationStarting;
            setup.viewer.Closed += setup.OnClosed;
            owner.viewers.Add(setup.viewer); setup.viewer.Activate(); setup.viewer.AppWindow.Move(new global::Windows.Graphics.PointInt32(0, 0)); setup.viewer.AppWindow.Resize(FitDesktop(480, 820));
            await ReadReadyStateAsync(setup.fixture.Browser); await Task.Delay(800);
            return setup.fixture;
        }
        /// <summary>
        /// Ready means the primary button is enabled and the feedback text is both collapsed and
        /// empty.
        /// </summary>
        internal Task<bool> BusyDialogReadyAsync() { return Task.FromResult(busyDialog.IsPrimaryButtonEnabled && busyFeedback.Visibility == Visibility.Collapsed && busyFeedback.Text.Length == 0); }
        internal Task<bool> IsMinimizedAsync() { return Task.FromResult(presenter.State == OverlappedPresenterState.Minimized); }
        /// <summary>
        /// Zero stop calls confirms that showing the confirmation did not yet ask to stop the
        /// device.
        /// </summary>
        internal bool IsConfirmationShown() { return dialog.IsLoaded && dialog.DefaultButton == ContentDialogButton.Close && fixture.StopCalls == 0; }
        internal Task<ViewerPowerOutcome> PendingResponseAsync() { return pending.Task; }
        internal Task<bool> StopRequestedAsync() { return Task.FromResult(fixture.StopCalls == beforePending + 1); }
        /// <summary>
        /// The pending state requires the window to stay open, the primary button to be disabled,
        /// the close button to be hidden by empty text, the progress ring to be active and visible,
        /// the exact pending text, and exactly one stop since beforePending.
        /// </summary>
        internal bool IsPendingShown() { return !fixture.Closed && dialog.IsLoaded && !dialog.IsPrimaryButtonEnabled && dialog.CloseButtonText.Length == 0 && pendingProgress.IsActive && pendingProgress.Visibility == Visibility.Visible && pendingFeedback.Text == "正在关闭云机，请稍候…" && fixture.StopCalls == beforePending + 1; }
        internal Task<bool> FixtureClosedAsync() { return Task.FromResult(fixture.Closed); }
        /// <summary>
        /// Used as a stop response: the lease is cleared before Completed is reported, so the
        /// viewer sees the lease gone when the stop returns.
        /// </summary>
        internal Task<ViewerPowerOutcome> RevokeLeaseAsync() { revoked.Device.SetDetachedViewerLease(0); return Task.FromResult(ViewerPowerOutcome.Completed); }
        internal Task<bool> RevokedClosedAsync() { return Task.FromResult(revoked.Closed); }
        internal Task<bool> ExpiredClosedAsync() { return Task.FromResult(expired.Closed); }
        internal Task<bool> CleanupClosedAsync() { return Task.FromResult(cleanup.Closed); }
        internal Task<bool> IphoneClosedAsync() { return Task.FromResult(iphone.Closed); }
    }
    /// <summary>
    /// Binds the callbacks handed to one viewer to that viewer's device, fixture and scenario.
    /// </summary>
    private sealed class CloseFixtureSetup
    {
        public calveLor.Models.DevicePreviewModel device;
        public CloseFixture fixture;
        public DeviceViewerWindow viewer;
        public ResizeSmokeWindow.CloseScenario scenario;
        internal bool HoldsLease() { return device.HasDetachedViewerLease(85); }
        /// <summary>
        /// Each stop is counted before Response runs. Response defaults to Completed but a test can
        /// replace it, for example with a pending task or StopResponse.RespondAsync.
        /// </summary>
        internal Task<ViewerPowerOutcome> StopCloudAsync() { fixture.StopCalls++; return fixture.Response(); }
        /// <summary>
        /// GuardNavigation decides whether a navigation is counted. Remote resources are denied
        /// again on each navigation start, once CoreWebView2 exists.
        /// </summary>
        internal void OnNavigationStarting(Microsoft.UI.Xaml.Controls.WebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args) { if (scenario.owner.GuardNavigation(args, scenario.fixtureUri)) fixture.Navigations++; if (fixture.Browser.CoreWebView2 is not null) scenario.owner.DenyRemoteResources(fixture.Browser.CoreWebView2); }
        /// <summary>
        /// The lease is cleared on close only when the viewer has released its browser session and
        /// still holds lease 85; otherwise it is left as it was.
        /// </summary>
        internal void OnClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args) { fixture.Closed = true; if (viewer.BrowserSessionReleased && device.HasDetachedViewerLease(85)) device.SetDetachedViewerLease(0); }
    }
    private sealed class ConfirmationDialogProbe
    { public ContentDialog dialog; public CloseFixture fixture;
        /// <summary>
        /// Reads the viewer's private closeConfirmationDialog by reflection. It passes only when
        /// the dialog is loaded and its templated "PrimaryButton" has a laid-out width above zero;
        /// a missing field or button gives false.
        /// </summary>
        internal Task<bool> DialogReadyAsync() { dialog = typeof(DeviceViewerWindow).GetField("closeConfirmationDialog", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(fixture.Window) as ContentDialog; return Task.FromResult(dialog?.IsLoaded == true && FindVisual<Microsoft.UI.Xaml.Controls.Button>(dialog, "PrimaryButton") is { } primary && primary.ActualWidth > 0); }
    }
    private sealed class StopResponse
    { public string responseKind; public ResizeSmokeWindow.CloseScenario scenario;
        /// <summary>
        /// Any responseKind other than "throws" or "rejected" produces Pending.
        /// </summary>
        internal Task<ViewerPowerOutcome> RespondAsync() { if (responseKind == "throws") throw new InvalidOperationException("Offline synthetic unknown stop result"); return Task.FromResult(responseKind == "rejected" ? ViewerPowerOutcome.Rejected : ViewerPowerOutcome.Pending); }
    }
    /// <summary>
    /// FeedbackShownAsync is the stricter check: on top of IsFeedbackShown it requires the close
    /// button text and a visible feedback control.
    /// </summary>
    private sealed class FailureFeedbackCheck
    { public TextBlock feedback; public string expectedFeedback; public ResizeSmokeWindow.StopResponse response;
        internal Task<bool> FeedbackShownAsync() { return Task.FromResult(response.scenario.dialog.IsLoaded && !response.scenario.dialog.IsPrimaryButtonEnabled && response.scenario.dialog.CloseButtonText == "返回窗口" && feedback.Text == expectedFeedback && IsCaptureControlVisible(feedback)); }
        internal bool IsFeedbackShown() { return response.scenario.dialog.IsLoaded && !response.scenario.dialog.IsPrimaryButtonEnabled && feedback.Text == expectedFeedback; }
    }
    private sealed class ExistingViewerCheck
    {
        public WebView2 webView;
        public DeviceViewerWindow viewer;
        public calveLor.Models.DevicePreviewModel device;
        public Func<int> navigationCount;
        public OverlappedPresenter presenter;
        public ResizeSmokeWindow owner;
        public IntPtr fixtureHwnd;
        public IntPtr hwnd;
        public long lease;
        public Func<int> powerCalls;
        public Func<int> openedReports;
        /// <summary>
        /// Takes a baseline, then either minimizes the viewer or covers it with the fixture window,
        /// calls ShowExistingWindow, and waits for the viewer to be foreground in expectedState.
        /// After an 800 ms settle it checks that window handle, URIs, page identity, viewport,
        /// lease and power calls are unchanged, with no new navigations and exactly one open
        /// report.
        /// </summary>
        internal async Task VerifyShowExistingAsync(string state, OverlappedPresenterState expectedState, bool minimize)
        {
            var expectation = new ForegroundExpectation { check = this, expectedState = expectedState };
            // The phone width is capped at 720: an estimate of 800 is read as 720, one of 400
            // stays 400.
            int width = Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth));
            var baseline = await ReadSettledStateAsync(webView, width);
            var identity = baseline.GetProperty("identity").GetString()!;
            var sameRawUri = webView.Source;
            var sameRelayUri = ViewerField<Uri>(viewer, "rawLiveViewUri");
            var sameDeviceUri = device.RawLiveViewUri;
            double viewportWidth = webView.ActualWidth, viewportHeight = webView.ActualHeight;
            // Navigations counted from here on must be zero, so restoring the viewer must not
            // reload it.
            int forwardedNavigations = navigationCount();
            // The 650 ms pause lets the minimized state settle before the restore is attempted.
            if (minimize) { presenter.Minimize(); await WaitUntilAsync(() => Task.FromResult(presenter.State == OverlappedPresenterState.Minimized), "Existing viewer did not actually minimize before the restore check."); await Task.Delay(650); }
            else { owner.Activate(); SetForegroundWindow(fixtureHwnd); await WaitUntilAsync(() => Task.FromResult(GetForegroundWindow() == fixtureHwnd), "Offline fixture could not cover the existing viewer."); }
            viewer.ShowExistingWindow();
            await WaitUntilAsync(expectation.IsForegroundAsync, "ShowExistingWindow failed to restore/foreground the viewer without changing its presentation state.");
            await Task.Delay(800);
            var observed = await ReadStateAsync(webView);
            bool sameWindow = WinRT.Interop.WindowNative.GetWindowHandle(viewer) == hwnd;
            int forwarded = navigationCount() - forwardedNavigations;
            bool sameBrowser = Equals(webView.Source, sameRawUri) && ViewerField<Uri>(viewer, "rawLiveViewUri").Equals(sameRelayUri) && Equals(device.RawLiveViewUri, sameDeviceUri);
            bool sameIdentity = observed.GetProperty("identity").GetString() == identity;
            // A half-pixel tolerance absorbs rounding in layout, so a viewport moving from 400.0
            // to 400.4 still counts as unchanged.
            bool sameViewport = Math.Abs(webView.ActualWidth - viewportWidth) <= .5 && Math.Abs(webView.ActualHeight - viewportHeight) <= .5;
            bool sameLease = device.HasDetachedViewerLease(lease), foreground = GetForegroundWindow() == hwnd;
            Assert(sameWindow && sameBrowser && sameIdentity && forwarded == 0 && sameViewport && sameLease && !viewer.BrowserSessionReleased && foreground && presenter.State == expectation.expectedState && powerCalls() == 0 && openedReports() == 1, state + ": locating the existing viewer changed its window, session, viewport, ownership, or power state.");
            // The record is written after the assertion, with the presenter state stored as text.
            owner.recoveryChecks.Add(new { state, sameWindow, sameBrowser, sameIdentity, forwarded, sameViewport, sameLease, foreground, presenterState = presenter.State.ToString(), powerCalls = powerCalls(), openedReports = openedReports(), passed = true });
        }
        internal Task<bool> IsMinimizedAsync() { return Task.FromResult(presenter.State == OverlappedPresenterState.Minimized); }
        internal Task<bool> FixtureForegroundAsync() { return Task.FromResult(GetForegroundWindow() == fixtureHwnd); }
        internal Task<bool> IsMaximizedAsync() { return Task.FromResult(presenter.State == OverlappedPresenterState.Maximized); }
    }
    private sealed class ForegroundExpectation
    { public OverlappedPresenterState expectedState; public ResizeSmokeWindow.ExistingViewerCheck check;
        /// <summary>
        /// Both the foreground handle and the presenter state must match, so a restore that also
        /// maximizes a normal window does not pass.
        /// </summary>
        internal Task<bool> IsForegroundAsync() { return Task.FromResult(GetForegroundWindow() == check.hwnd && check.presenter.State == expectedState); }
    }
    private sealed class TileScenario
    {
        public ResizeSmokeWindow owner;
        public Uri fixtureUri;
        public int tileNavigationCount;
        internal void OnTileNavigationStarting(Microsoft.UI.Xaml.Controls.WebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args) { if (owner.GuardNavigation(args, fixtureUri)) tileNavigationCount++; }
        /// <summary>
        /// When the tile device's LiveViewUri changes to a non-null value, the tile browser
        /// navigates to it; CoreWebView2 must already be initialized.
        /// </summary>
        internal void OnTileDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) { if (args.PropertyName == nameof(DevicePreviewModel.LiveViewUri) && owner.tileDevice.LiveViewUri is { } uri) owner.tileWebView.CoreWebView2.Navigate(uri.AbsoluteUri); }
        /// <summary>
        /// The tile holds its lease as value 1, distinct from the 85 used by close fixtures.
        /// </summary>
        internal bool HoldsTileLease() { return owner.tileDevice.HasDetachedViewerLease(1); }
    }
    private sealed class DetachedViewerScenario
    {
        public int detachedNavigationCount;
        public WebView2 webView;
        public bool released;
        public bool browserGoneAtRelease;
        public DeviceViewerWindow viewer;
        public int latestWidth;
        public ResizeSmokeWindow.TileScenario tile;
        internal void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args) { if (tile.owner.GuardNavigation(args, tile.fixtureUri)) detachedNavigationCount++; if (webView.CoreWebView2 is not null) tile.owner.DenyRemoteResources(webView.CoreWebView2); }
        /// <summary>
        /// Notes that release happened and whether the viewer already reports its session released.
        /// If the tile still holds lease 1, the lease is cleared first, then live tiles are
        /// re-enabled and a new tile URI is built from latestWidth, which
        /// OnTileDevicePropertyChanged turns into a tile navigation when the change is reported.
        /// </summary>
        internal void OnBrowserSessionReleased(object sender, EventArgs args) { released = true; browserGoneAtRelease = viewer.BrowserSessionReleased; if (!tile.owner.tileDevice.HasDetachedViewerLease(1)) return; tile.owner.tileDevice.SetDetachedViewerLease(0); tile.owner.tileDevice.TileLiveActive = true; tile.owner.tileDevice.LiveViewUri = BrateBexLiveViewUriBuilder.BuildTileUri(tile.fixtureUri, latestWidth); }
        internal Task<bool> ReleasedAsync() { return Task.FromResult(released); }
    }
    private sealed partial class SidebarFixtureResponder
    {
        public SidebarFixtureDocument document;
        public CoreWebView2? core;
    }
    /// <summary>
    /// Holds what the responder serves and what it must keep alive: the HTML, the interception
    /// count, and the streams.
    /// </summary>
    private sealed class SidebarFixtureDocument
    {
        public int interceptedDocuments;
        public string html;
        /// <summary>
        /// Streams stay referenced here after the handler returns, because the browser reads the
        /// response body later.
        /// </summary>
        public System.Collections.Generic.List<(MemoryStream, IRandomAccessStream)> resources;
        public ResizeSmokeWindow owner;
    }
    /// <summary>
    /// Counts phone key-down and key-up events that reached the sidebar, for SidebarRestoreCheck to
    /// compare.
    /// </summary>
    private sealed class SidebarPhoneInput
    {
        public WebView2 webView;
        public int phoneDown;
        public int phoneUp;
    }
    /// <summary>
    /// One offline Android or iPhone viewer under close checks: its window and browser, and the
    /// stop requests the window sent, answered by Response.
    /// </summary>
    private sealed class CloseFixture
    {
        public CloseFixture(DevicePreviewModel device) => Device = device;
        public DevicePreviewModel Device { get; }
        public DeviceViewerWindow Window { get; set; } = null!;
        /// <summary>
        /// Exposes the same viewer typed as the base Window, for helpers that take any window.
        /// </summary>
        public Window HostWindow => Window;
        public WebView2 Browser { get; set; } = null!;
        public int StopCalls { get; set; }
        public int Navigations { get; set; }
        public bool Closed { get; set; }
        /// <summary>
        /// Until a test replaces it, every stop request completes at once.
        /// </summary>
        public Func<Task<ViewerPowerOutcome>> Response { get; set; } = () => Task.FromResult(ViewerPowerOutcome.Completed);
    }
    /// <summary>One sampled row of a capture: its width, 5-95 % contrast, mean neighbour difference and share of near-black/white pixels.</summary>
    private sealed record DetailMetric(int SourceY, int PixelWidth, double Contrast, double AdjacentDifference, double ExtremeShare);
    /// <summary>A BGRA desktop capture and its screen origin.</summary>
    private sealed record DesktopPixels(int Width, int Height, int ScreenX, int ScreenY, byte[] Bgra);
    /// <summary>
    /// P/Invoke into user32 for the window visibility test that the check code uses.
    /// </summary>
    private static class User32
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(nint hwnd);
    }
}
