/*
 * Runs offline smoke checks on the detached device viewer window: recovery from a failed load,
 * reopening an existing window, and the close confirmation's busy, cancel, failure, pending,
 * confirmed, revoked, expired, cleanup and iPhone paths. It also holds helpers for the inline
 * sidebar fixture page. Each check builds a synthetic DevicePreviewModel that holds a detached
 * viewer lease, then drives the window with native input or posted window messages. It polls UI
 * and page state through WaitUntilAsync and ReadStateAsync, and asserts that the native handle,
 * lease, navigation count and stop-callback count change only as expected. Each scenario appends
 * an anonymous summary record to recoveryChecks or closeChecks, and adds or removes its window in
 * the shared viewers list. The page "identity" read before and after an action tells whether the
 * document was replaced.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using calveLor.Models;
using calveLor.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;

namespace calveLor.Views;

public sealed partial class ResizeSmokeWindow : Window
{
    /// <summary>
    /// Cancels one navigation so the viewer shows its failure panel. It then checks that activating
    /// the window alone does not retry, and that the retry button reloads exactly once in the same
    /// native window, under the same lease and with no power call. It finishes with the
    /// existing-window reopen checks and closes the viewer.
    /// </summary>
    private async Task CheckViewerRecoveryAsync(
        CoreWebView2Environment environment,
        Uri fixtureUri)
    {
        // The synthetic device is online, controllable and android, and points at the fixture
        // page. Capabilities copies the shared BrateBex capability record with PowerControlVersion
        // set to 1.
        var device = new DevicePreviewModel
        {
            SystemDeviceId = "offline-recovery-fixture",
            EnvironmentSerial = "offline",
            Platform = "android",
            DefaultDisplayName = "离线验证云机",
            DisplayName = "离线验证云机",
            SerialNo = "0",
            GroupName = "Offline",
            BrandModel = "Synthetic fixture",
            BoundUser = "",
            BindingAccount = "",
            CanControl = true,
            IsOnline = true,
            CustomerDeviceNumber = 1,
            Capabilities = DeviceCapabilities.BrateBex with { PowerControlVersion = 1 },
            RawLiveViewUri = fixtureUri
        };
        // The viewer's ownership predicate below tests this same lease number, so each later
        // HasDetachedViewerLease(17) assertion proves the lease survived the action.
        device.SetDetachedViewerLease(17);
        // The callbacks capture these counters. The stop callback always answers Rejected and
        // increments powerCalls, so any nonzero value means a stop was requested. openedReports
        // must stay at 1 for the whole check.
        var powerCalls = 0;
        var openedReports = 0;
        var viewer = new DeviceViewerWindow(
            device,
            fixtureUri,
            environment,
            () => device.HasDetachedViewerLease(17),
            recordOpenedRuntime: () => openedReports++,
            requestStopAsync: () =>
            {
                powerCalls++;
                return Task.FromResult(ViewerPowerOutcome.Rejected);
            });
        viewers.Add(viewer);
        // The controls are looked up by name so the check can read the failure panel and press
        // retry as a user would.
        var webView = ViewerField<WebView2>(viewer, "ViewerWebView");
        var retry = ViewerField<Button>(viewer, "RetryViewerButton");
        var status = ViewerField<Grid>(viewer, "ViewerStatusPanel");
        var statusTitle = ViewerField<TextBlock>(viewer, "ViewerStatusTitle");
        var progress = ViewerField<ProgressRing>(viewer, "ViewerProgressRing");
        var viewerRoot = (FrameworkElement)viewer.Content;
        var cancelNextNavigation = false;
        var navigationCount = 0;
        // Navigations rejected by GuardNavigation return early and are not counted. Counted ones
        // get remote resources denied. When cancelNextNavigation is armed, exactly that one
        // navigation is cancelled and the flag is reset, which yields a single failed load.
        webView.NavigationStarting += (_, args) =>
        {
            if (!GuardNavigation(args, fixtureUri)) return;
            navigationCount++;
            if (webView.CoreWebView2 is not null) DenyRemoteResources(webView.CoreWebView2);
            if (!cancelNextNavigation) return;
            cancelNextNavigation = false;
            args.Cancel = true;
        };

        // The window is placed at the desktop origin and sized to fit, so the native click points
        // computed later fall inside it.
        viewer.Activate();
        viewer.AppWindow.Move(new PointInt32(0, 0));
        viewer.AppWindow.Resize(FitDesktop(480, 820));
        await ReadReadyStateAsync(webView);
        // The first load must report activation exactly once. Later assertions require the count
        // to still be 1, proving that retry and reopen are not counted as new openings.
        Assert(openedReports == 1, "The owned native viewer did not report its first activation exactly once.");
        // The pause lets the page settle before its identity is taken as the baseline from before
        // the failure.
        await Task.Delay(800);
        var hwnd = WindowNative.GetWindowHandle(viewer);
        var before = await ReadStateAsync(webView);
        var beforeFailureIdentity = before.GetProperty("identity").GetString();

        // Arming the flag and reissuing the same live view URI cancels the next navigation, which
        // must put the viewer into its failure state with an enabled retry button.
        cancelNextNavigation = true;
        viewer.UpdateLiveView(fixtureUri);
        await WaitUntilAsync(() => Task.FromResult(
            status.Visibility == Visibility.Visible &&
            retry.Visibility == Visibility.Visible &&
            retry.IsEnabled), "Navigation failure did not expose an enabled retry action.");
        // The screenshot is taken only once the failure panel has fully settled: progress ring
        // stopped and collapsed, retry enabled, and the title showing the expected failure text.
        await CaptureRenderedClientAsync(viewer, "viewer-recovery-failed.bmp", () =>
            status.Visibility == Visibility.Visible &&
            retry.Visibility == Visibility.Visible &&
            retry.IsEnabled &&
            !progress.IsActive &&
            progress.Visibility == Visibility.Collapsed &&
            statusTitle.Text == "暂时无法连接画面", retry, statusTitle);
        // Re-activating the failed window must not start a navigation by itself. After 350 ms the
        // count is compared with the value taken before activation.
        var beforeRetryCount = navigationCount;
        viewer.Activate();
        await Task.Delay(350);
        Assert(navigationCount == beforeRetryCount,
            "Activating a failed viewer silently retried its session.");
        // Retry is clicked through native input. The wait then lasts until the status panel
        // collapses and the page reports an identity different from the one before the failure,
        // meaning a new document loaded. Script read errors during the reload count as not ready
        // yet.
        await ClickNativeElementAsync(viewer, viewerRoot, retry);
        await WaitUntilAsync(async () =>
        {
            try
            {
                if (status.Visibility != Visibility.Collapsed) return false;
                var after = await ReadStateAsync(webView);
                return after.GetProperty("identity").GetString() != beforeFailureIdentity;
            }
            catch { return false; }
        }, "Retry did not recover the failed native viewer.");
        // Together these show the retry recovered in place: exactly one navigation since the
        // baseline, the same handle, the same lease, an unreleased browser session and no stop
        // call.
        Assert(navigationCount - beforeRetryCount == 1 &&
               WindowNative.GetWindowHandle(viewer) == hwnd &&
               device.HasDetachedViewerLease(17) &&
               !viewer.BrowserSessionReleased &&
               powerCalls == 0 && openedReports == 1,
            "Retry duplicated navigation, changed ownership/window, or invoked a power command.");
        // The record's fields are constants except the two counters, which the assertion above has
        // already pinned to 0 and 1.
        recoveryChecks.Add(new
        {
            Case = "failed-page-retries-in-same-window",
            RetryNavigations = 1,
            HandleStable = true,
            OwnershipStable = true,
            StopInvocations = powerCalls,
            OpenedReports = openedReports,
            IntermediateStopped = true
        });
        // The counters are passed as delegates so the helper reads their current values after each
        // reopen, not a snapshot taken now.
        await CheckShowExistingWindowAsync(viewer, device, 17, webView,
            () => navigationCount, () => powerCalls, () => openedReports);
        // CloseForCleanup closes the window directly; the cleanup case below shows that this path
        // bypasses the close confirmation. The viewer then leaves the shared list.
        viewer.CloseForCleanup();
        viewers.Remove(viewer);
    }

    /// <summary>
    /// Scales a DIP size to physical pixels, rounding up, then caps width at GetSystemMetrics(0)
    /// less 40 and height at GetSystemMetrics(1) less 80. Example: 400 by 900 at scale 1.5 gives
    /// 600 by 1350; if the metrics return 1920 and 1080, the result is 600 by 1000.
    /// </summary>
    private static Windows.Graphics.SizeInt32 SidebarClientSize(int width, int height, double scale)
    {
        return new Windows.Graphics.SizeInt32(
            Math.Min((int)Math.Ceiling(width * scale), GetSystemMetrics(0) - 40),
            Math.Min((int)Math.Ceiling(height * scale), GetSystemMetrics(1) - 80));
    }

    /// <summary>
    /// Accepts only an absolute https URL on port 443 with this exact host and path, no user info,
    /// no fragment and an offlineFixture query value of v88. Other query parameters are ignored. A
    /// string that does not parse returns false before any query is read.
    /// </summary>
    private static bool IsSidebarFixtureUri(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return false;
        var query = HttpUtility.ParseQueryString(uri.Query);
        return uri.Scheme == Uri.UriSchemeHttps &&
               uri.Host == "mobile.bratebex.com" &&
               uri.Port == 443 &&
               uri.UserInfo.Length == 0 &&
               uri.AbsolutePath == "/mobile.html" &&
               uri.Fragment.Length == 0 &&
               query["offlineFixture"] == "v88";
    }

    /// <summary>
    /// Polls the sidebar state until adapter.status equals the requested value. A state that is not
    /// a JSON object returns false. Missing properties or script failures throw into the catch and
    /// also count as not ready, so only WaitUntilAsync's own failure ends a bad wait.
    /// </summary>
    private static async Task WaitSidebarAsync(WebView2 webView, string status)
    {
        await WaitUntilAsync(async () =>
        {
            try
            {
                var state = await ReadSidebarStateAsync(webView);
                return state.ValueKind == JsonValueKind.Object &&
                    state.GetProperty("adapter").GetProperty("status").GetString() == status;
            }
            catch
            {
                return false;
            }
        }, $"Offline inline sidebar did not reach {status}.");
    }

    /// <summary>
    /// Requires a single rail 42 px wide (within 1 px) sitting flush against the phone's right
    /// edge. Phone plus rail must fill the viewport width, and the phone must start at the top and
    /// fill the height. Exactly two buttons, both visible, must lie inside the rail below the lower
    /// of signal and more, with restart under reconnect. Example: a 480 px viewport passes with a
    /// 438 px phone at x=0 and a rail at x=438.
    /// </summary>
    private static void AssertSidebarGeometry(JsonElement state)
    {
        // Builds a Rect from the page's x, y, width and height numbers. A missing property throws
        // instead of defaulting to zero.
        static Rect RectOf(JsonElement value) => new(
            value.GetProperty("x").GetDouble(), value.GetProperty("y").GetDouble(),
            value.GetProperty("width").GetDouble(), value.GetProperty("height").GetDouble());

        var geometry = state.GetProperty("geometry");
        var phone = RectOf(geometry.GetProperty("phone"));
        var rail = RectOf(geometry.GetProperty("rail"));
        var reconnect = RectOf(geometry.GetProperty("reconnect"));
        var restart = RectOf(geometry.GetProperty("restart"));
        var signal = RectOf(geometry.GetProperty("signal"));
        var more = RectOf(geometry.GetProperty("more"));
        var viewport = geometry.GetProperty("viewport");

        Assert(state.GetProperty("railCount").GetInt32() == 1 &&
               state.GetProperty("buttonCount").GetInt32() == 2 &&
               state.GetProperty("reconnectVisible").GetBoolean() &&
               state.GetProperty("restartVisible").GetBoolean() &&
               Math.Abs(rail.Width - 42) <= 1 &&
               Math.Abs(phone.Right - rail.Left) <= 1 &&
               Math.Abs(phone.Top) <= 1 &&
               Math.Abs(phone.Width + rail.Width - viewport.GetProperty("width").GetDouble()) <= 1 &&
               Math.Abs(phone.Height - viewport.GetProperty("height").GetDouble()) <= 1 &&
               reconnect.Left >= rail.Left && reconnect.Right <= rail.Right &&
               restart.Left >= rail.Left && restart.Right <= rail.Right &&
               reconnect.Top >= Math.Max(signal.Bottom, more.Bottom) &&
               restart.Top >= reconnect.Bottom && restart.Bottom <= rail.Bottom &&
               reconnect.Width >= 39 && reconnect.Height >= 42 &&
               restart.Height >= 42,
            "Inline actions are hidden, overlap signal/More, change phone geometry or add a second rail.");
    }

    /// <summary>
    /// Resolves the selector to a screen point and clicks it with native input, so the page
    /// receives real pointer events rather than a script click.
    /// </summary>
    private static async Task ClickSidebarSelectorAsync(
        Window owner,
        FrameworkElement ownerRoot,
        WebView2 webView,
        string selector)
    {
        var point = await SidebarPointAsync(owner, ownerRoot, webView, selector);
        await ClickSidebarPointAsync(owner, point);
    }

    /// <summary>
    /// Brings the owner to the foreground and asserts it got there before moving the pointer;
    /// otherwise the synthesized click could land on another window. The delays let focus change,
    /// let the move register before the button events, and let the click be handled before the
    /// caller reads state.
    /// </summary>
    private static async Task ClickSidebarPointAsync(
        Window owner,
        NativePoint point)
    {
        owner.Activate();
        var hwnd = WindowNative.GetWindowHandle(owner);
        SetForegroundWindow(hwnd);
        await Task.Delay(80);
        Assert(GetForegroundWindow() == hwnd,
            "Sidebar native pointer target is not foreground.");
        SendMouseMoveAbsolute(point.X, point.Y);
        await Task.Delay(40);
        SendMouseButton(2u);
        SendMouseButton(4u);
        await Task.Delay(160);
    }

    /// <summary>
    /// Removes the _ts query parameter and rebuilds the absolute URI, so two navigations differing
    /// only by that timestamp compare equal. Example: ?a=1&amp;_ts=99 becomes ?a=1, and a URI with
    /// no other parameters ends with an empty query.
    /// </summary>
    private static string WithoutNavigationTimestamp(Uri source)
    {
        var builder = new UriBuilder(source);
        var query = HttpUtility.ParseQueryString(builder.Query);
        query.Remove("_ts");
        builder.Query = query.ToString() ?? string.Empty;
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Runs its close scenarios in a fixed order. One long-lived fixture covers busy recovery,
    /// minimize, a cancelled system close, three unconfirmed stop outcomes, and a pending stop that
    /// absorbs repeated closes before completing. Fresh fixtures then cover lease revocation on
    /// completion, verified expiry, programmatic cleanup and an iPhone window. Each scenario
    /// appends one record to closeChecks.
    /// </summary>
    private async Task CheckViewerCloseAsync(
        CoreWebView2Environment environment,
        Uri fixtureUri)
    {
        // Each close fixture is a fresh viewer over this run's environment and fixture page.
        Task<CloseFixture> CreateCloseFixtureAsync(string suffix, bool isIOS) =>
            new CloseScenario { owner = this, environment = environment, fixtureUri = fixtureUri }.CreateCloseFixtureAsync(suffix, isIOS);
        // Holding a restart power action makes the device busy, so the close confirmation must
        // open with its stop button disabled and its feedback shown. A null token means the busy
        // state could not be entered, and the check aborts.
        var fixture = await CreateCloseFixtureAsync("flow", false);
        var hwnd = WindowNative.GetWindowHandle(fixture.Window);
        var powerActionToken = fixture.Device.BeginPowerAction("restart")
            ?? throw new InvalidOperationException("Offline close fixture could not enter a synthetic busy state.");
        var busyDialog = await SubmitCloseAsync(fixture);
        var busyFeedback = FindVisual<TextBlock>(
            busyDialog, "CloudPhoneCloseFeedback");
        Assert(!busyDialog.IsPrimaryButtonEnabled &&
               busyFeedback.Visibility == Visibility.Visible &&
               fixture.StopCalls == 0,
            "Busy close confirmation was not initially disabled.");
        // Ending the unrelated action must re-enable the same open dialog and hide its feedback,
        // without the dialog being reopened.
        fixture.Device.EndPowerAction(powerActionToken);
        await WaitUntilAsync(() => Task.FromResult(
            busyDialog.IsPrimaryButtonEnabled &&
            busyFeedback.Visibility == Visibility.Collapsed),
            "Close confirmation did not recover after the unrelated operation ended.");
        // Cancelling the recovered dialog must neither submit a stop nor close the window, and the
        // fixture's lease 85 must still be held.
        await DismissDialogAsync(fixture, busyDialog);
        Assert(fixture.StopCalls == 0 && !fixture.Closed &&
               fixture.Device.HasDetachedViewerLease(85),
            "Recovering and cancelling the busy confirmation submitted a stop or closed its viewer.");
        closeChecks.Add(new
        {
            Case = "busy-close-recovers-before-submission",
            StopSubmissions = 0,
            Closed = false,
            ViewerOpen = true,
            LeaseOpen = true,
            DialogOpenBeforeCommit = true,
            ConfirmationReenabled = true,
            FeedbackClearedAfterRecovery = true
        });

        // Minimizing must not count as a close. After the state change and a 350 ms wait, nothing
        // may have been submitted or released.
        var presenter = (OverlappedPresenter)fixture.Window.AppWindow.Presenter;
        presenter.Minimize();
        await WaitUntilAsync(() => Task.FromResult(
            presenter.State == OverlappedPresenterState.Minimized),
            "Close fixture did not minimize.");
        await Task.Delay(350);
        Assert(fixture.StopCalls == 0 && !fixture.Closed &&
               fixture.Device.HasDetachedViewerLease(85),
            "Minimize submitted a stop or released ownership.");
        closeChecks.Add(new
        {
            Case = "minimize-does-not-stop",
            StopSubmissions = 0,
            Closed = false,
            ViewerOpen = true,
            LeaseOpen = true
        });
        // Reopening restores the minimized window. The navigation count and page identity read
        // next are the baseline for the cancel case.
        fixture.Window.ShowExistingWindow();
        await Task.Delay(800);
        var beforeCancel = fixture.Navigations;
        var anchorState = await ReadStateAsync(fixture.Browser);
        var identity = anchorState.GetProperty("identity").GetString();

        // The confirmation must default to its cancel button, and merely opening it must not
        // submit anything.
        var dialog = await SubmitCloseAsync(fixture);
        Assert(dialog.DefaultButton == ContentDialogButton.Close && fixture.StopCalls == 0,
            "Confirmation did not default to cancel or already submitted stop.");
        var closeButton = FindVisual<Button>(dialog, "CloseButton");
        var stopButton = FindVisual<Button>(dialog, "PrimaryButton");
        // The capture waits until both buttons have a laid-out width and the device card still
        // offers a non-blank hint while the dialog is open.
        await CaptureRenderedClientIntoAsync(fixture.Window, "viewer-close-confirm.bmp", () =>
            dialog.XamlRoot is not null &&
            dialog.XamlRoot.Content is FrameworkElement &&
            CaptureControlGeometry(dialog, closeButton).Width > 0 &&
            CaptureControlGeometry(dialog, stopButton).Width > 0 &&
            !string.IsNullOrWhiteSpace(ResidualCommandsLabel(fixture.Device)), closeCaptures, closeButton, stopButton);
        await DismissDialogAsync(fixture, dialog);
        // The page identity is read only when every cheaper condition already holds, so a mismatch
        // elsewhere skips the script round trip.
        var unchanged = fixture.StopCalls == 0 && !fixture.Closed &&
               WindowNative.GetWindowHandle(fixture.Window) == hwnd &&
               fixture.Device.HasDetachedViewerLease(85) &&
               fixture.Navigations == beforeCancel;
        if (unchanged)
        {
            var afterState = await ReadStateAsync(fixture.Browser);
            unchanged = afterState.GetProperty("identity").GetString() == identity;
        }
        Assert(unchanged,
            "Cancelling close changed native window, document, ownership or power.");
        closeChecks.Add(new
        {
            Case = "system-close-cancel",
            Trigger = "WM_SYSCOMMAND/SC_CLOSE",
            StopSubmissions = 0,
            Closed = false,
            ViewerOpen = true,
            LeaseOpen = true,
            DocumentNavigations = 0,
            SameNativeWindow = true,
            UsableAfterCancel = true
        });

        // All three outcomes reuse the same window. Pending and throws share one feedback text;
        // rejected has its own. Every round must make exactly one stop call, keep the window and
        // lease, and switch the dialog to a retry-and-return state.
        foreach (var responseKind in new[] { "pending", "rejected", "throws" })
        {
            // For throws the delegate raises the exception when called rather than returning a
            // faulted task, so that round exercises a failure from the call itself.
            fixture.Response = () =>
            {
                if (responseKind == "pending") return Task.FromResult(ViewerPowerOutcome.Pending);
                if (responseKind == "rejected") return Task.FromResult(ViewerPowerOutcome.Rejected);
                throw new InvalidOperationException("Synthetic verifier failure.");
            };
            var expectedFeedback = responseKind == "rejected" ?
                "关闭未执行，请稍后再试。" : "暂时无法确认关闭结果，窗口已保留。";
            var beforeCalls = fixture.StopCalls;
            dialog = await SubmitCloseAsync(fixture);
            var primaryButton = FindVisual<Button>(dialog, "PrimaryButton");
            await ClickNativeElementAsync(
                fixture.Window, (FrameworkElement)fixture.Window.Content, primaryButton);
            var feedback = FindVisual<TextBlock>(
                dialog, "CloudPhoneCloseFeedback");
            // After an unconfirmed outcome the dialog stays open. The close button becomes the
            // return action, the primary button becomes an enabled retry, and the feedback shows
            // the outcome's text.
            await WaitUntilAsync(() => Task.FromResult(
                dialog.CloseButtonText == "返回云机" &&
                dialog.PrimaryButtonText is "重试关闭" && dialog.IsPrimaryButtonEnabled &&
                feedback.Visibility == Visibility.Visible &&
                feedback.Text == expectedFeedback),
                "Unconfirmed close did not preserve a visible failure/return action.");
            Assert(fixture.StopCalls - beforeCalls == 1 &&
                   !fixture.Closed && fixture.Device.HasDetachedViewerLease(85) &&
                   WindowNative.GetWindowHandle(fixture.Window) == hwnd,
                "Unconfirmed/throwing stop closed the window or repeated the request.");
            // Only the pending round is captured, as the representative unconfirmed dialog.
            if (responseKind == "pending")
            {
                await CaptureRenderedClientIntoAsync(fixture.Window, "viewer-close-unconfirmed.bmp", () =>
                    dialog.XamlRoot is not null &&
                    dialog.XamlRoot.Content is FrameworkElement &&
                    dialog.PrimaryButtonText == "重试关闭" &&
                    dialog.IsPrimaryButtonEnabled &&
                    feedback.Visibility == Visibility.Visible &&
                    feedback.Text == expectedFeedback,
                    closeCaptures, FindVisual<Button>(dialog, "CloseButton"), feedback);
            }
            // These values are sampled before dismissal for the record. Because the wait above
            // required the primary button to be enabled, RepeatCommandDisabled is always recorded
            // as false here.
            var repeatDisabled = !dialog.IsPrimaryButtonEnabled;
            var failureVisible = IsCaptureControlVisible(feedback);
            var feedbackText = feedback.Text;
            await DismissDialogAsync(fixture, dialog);
            // Dismissing through the return button must not replay the stop, so this round's stop
            // delta stays at exactly 1.
            Assert(fixture.StopCalls - beforeCalls == 1 &&
                   !fixture.Closed && fixture.Device.HasDetachedViewerLease(85),
                "Returning from a terminal stop result replayed shutdown or destroyed the window.");
            closeChecks.Add(new
            {
                Case = responseKind == "throws" ? "system-close-stop-throws" :
                    responseKind == "rejected" ? "system-close-stop-rejected" : "system-close-stop-unconfirmed",
                StopSubmissions = fixture.StopCalls - beforeCalls,
                Closed = false,
                ViewerOpen = true,
                LeaseOpen = true,
                RepeatCommandDisabled = repeatDisabled,
                FailureFeedbackVisible = failureVisible,
                FeedbackText = feedbackText,
                RepeatedClosePerformsNoSecondStop = fixture.StopCalls == beforeCalls + 1,
                ExistingWindowUsableAfterFailure = true
            });
        }

        // This stop stays unresolved until the source is completed below. Running continuations
        // asynchronously keeps SetResult from running the viewer's close work inline on this
        // method's stack.
        var pending = new TaskCompletionSource<ViewerPowerOutcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        fixture.Response = () => pending.Task;
        var beforePending = fixture.StopCalls;
        var pendingDialog = await SubmitCloseAsync(fixture);
        await ClickNativeElementAsync(
            fixture.Window, (FrameworkElement)fixture.Window.Content, FindVisual<Button>(pendingDialog, "PrimaryButton"));
        // Submission is proven by one extra stop call and an empty close button text, meaning the
        // dialog offers no cancel while the stop is in flight.
        await WaitUntilAsync(() => Task.FromResult(
            fixture.StopCalls == beforePending + 1 &&
            pendingDialog.CloseButtonText.Length == 0),
            "Confirmed close did not submit its single callback.");
        // Two system-close messages arrive while the stop is pending. After 350 ms they must have
        // caused neither a second submission nor a closed window.
        PostNativeSystemClose(fixture.Window);
        PostNativeSystemClose(fixture.Window);
        await Task.Delay(350);
        var pendingProgress = FindVisual<ProgressRing>(
            pendingDialog, "CloudPhoneCloseProgress");
        var pendingFeedback = FindVisual<TextBlock>(
            pendingDialog, "CloudPhoneCloseFeedback");
        // Reused both as the assertion and as the capture gate. It requires one submission, the
        // window and lease kept, an active and visible progress ring, the in-progress feedback
        // text matched ordinally, and no cancel button.
        bool AwaitingConfirmation() =>
            fixture.StopCalls == beforePending + 1 && !fixture.Closed &&
            fixture.Device.HasDetachedViewerLease(85) &&
            pendingDialog.XamlRoot is not null &&
            pendingDialog.XamlRoot.Content is FrameworkElement &&
            pendingProgress.IsActive &&
            pendingProgress.Visibility == Visibility.Visible &&
            pendingFeedback.Visibility == Visibility.Visible &&
            string.Equals(pendingFeedback.Text, "正在停止，窗口将在确认成功后关闭",
                StringComparison.Ordinal) &&
            pendingDialog.CloseButtonText.Length == 0;
        Assert(AwaitingConfirmation(),
            "Repeated system close during the pending stop duplicated submission or destroyed the window.");
        await CaptureRenderedClientIntoAsync(fixture.Window, "viewer-close-awaiting-confirmation.bmp",
            AwaitingConfirmation, closeCaptures, pendingProgress, pendingFeedback);
        // OriginalTextVisible records whether either failure phrase from the earlier rounds
        // appears in the pending feedback.
        closeChecks.Add(new
        {
            Case = "system-close-awaits-delayed-confirmation",
            StopSubmissions = fixture.StopCalls - beforePending,
            ExpectedStopSubmissions = 1,
            Closed = false,
            ViewerOpen = true,
            ProgressVisible = pendingProgress.IsActive,
            OriginalTextVisible = pendingFeedback.Text.Contains("无法确认") || pendingFeedback.Text.Contains("未执行"),
            NoInflightEscapeControl = pendingDialog.CloseButtonText.Length == 0,
            PendingOperationBlocksDismissal = true
        });

        // Completing the stop must close the window by itself, release the browser and clear the
        // detached viewer, with the stop count still exactly one above the baseline.
        pending.SetResult(ViewerPowerOutcome.Completed);
        await WaitUntilAsync(() => Task.FromResult(fixture.Closed),
            "Confirmed stop did not close the native window.");
        Assert(fixture.StopCalls == beforePending + 1 &&
               fixture.Window.BrowserSessionReleased && !fixture.Device.IsDetachedViewerOpen,
            "Confirmed close did not release exactly the owned browser after one stop.");
        closeChecks.Add(new
        {
            Case = "system-close-confirmed-once",
            StopSubmissions = fixture.StopCalls - beforePending,
            RepeatedCloseSubmissions = 2,
            Closed = true,
            BrowserReleased = true,
            LeaseReleased = true,
            RepeatedCloseNoOp = true
        });

        // The finished window leaves the shared list before a fresh fixture is created for the
        // next case.
        viewers.Remove(fixture.Window);
        var revoked = await CreateCloseFixtureAsync("confirmed-revoke", false);
        // The confirmed stop revokes the window's lease, as a verified stop does in the view model
        // (InvalidateLiveSession), and reports Completed.
        revoked.Response = () =>
        {
            revoked.Device.SetDetachedViewerLease(0);
            return Task.FromResult(ViewerPowerOutcome.Completed);
        };
        dialog = await SubmitCloseAsync(revoked);
        await ClickNativeElementAsync(
            revoked.Window, (FrameworkElement)revoked.Window.Content, FindVisual<Button>(dialog, "PrimaryButton"));
        // Closing must follow from the revoked lease plus the Completed outcome, with exactly one
        // stop call and the browser released.
        await WaitUntilAsync(() => Task.FromResult(revoked.Closed),
            "Confirmed stop's lease-revocation cleanup did not close the window.");
        Assert(revoked.StopCalls == 1 && revoked.Window.BrowserSessionReleased &&
               !revoked.Device.IsDetachedViewerOpen,
            "Accepted stop cleanup requested another stop or retained ownership.");
        closeChecks.Add(new
        {
            Case = "confirmed-stop-revocation-cleanup",
            StopSubmissions = 1,
            Closed = true,
            BrowserReleased = true,
            LeaseReleased = true,
            NativeWindowCleaned = true
        });

        viewers.Remove(revoked.Window);
        var expired = await CreateCloseFixtureAsync("expired", false);
        var beforeExpiryNavigation = expired.Navigations;
        // A verified expired state, applied without any stop callback, must close the viewer
        // locally. The device must end up expired but not offline, unable to enter a session, with
        // both live view URIs cleared and no extra navigation.
        expired.Device.ApplyVerifiedPowerState("expired", true);
        await WaitUntilAsync(() => Task.FromResult(
            expired.Closed && expired.Window.BrowserSessionReleased &&
            !expired.Device.IsDetachedViewerOpen && expired.Device.IsVerifiedExpired &&
            !expired.Device.IsKnownOffline && !expired.Device.CanEnterSession &&
            expired.Device.RawLiveViewUri is null && expired.Device.LiveViewUri is null),
            "Native expiry left the existing viewer trapped open.");
        Assert(expired.StopCalls == 0 &&
               expired.Window.BrowserSessionReleased && !expired.Device.IsDetachedViewerOpen &&
               expired.Device.IsVerifiedExpired && !expired.Device.IsKnownOffline &&
               !expired.Device.CanEnterSession && expired.Device.RawLiveViewUri is null &&
               expired.Device.LiveViewUri is null && expired.Navigations == beforeExpiryNavigation,
            "Expiry requested shutdown, reused a session, claimed offline or retained its owned browser.");
        closeChecks.Add(new
        {
            Case = "expired-viewer-local-cleanup",
            StopSubmissions = 0,
            Closed = true,
            BrowserReleased = true,
            LeaseReleased = true,
            IsVerifiedExpired = true,
            IsKnownOffline = false,
            LiveViewUriCleared = true,
            DocumentNavigationsCleared = 0,
            NativeWindowCleaned = true
        });

        viewers.Remove(expired.Window);
        // Cleanup is requested while a confirmation is open. The confirmation must not block it,
        // and no stop may be sent.
        var cleanup = await CreateCloseFixtureAsync("cleanup", false);
        dialog = await SubmitCloseAsync(cleanup);
        cleanup.Window.CloseForCleanup();
        await WaitUntilAsync(() => Task.FromResult(
            cleanup.Closed && cleanup.Window.BrowserSessionReleased &&
            !cleanup.Device.IsDetachedViewerOpen),
            "Programmatic cleanup was blocked by the confirmation.");
        Assert(cleanup.StopCalls == 0 && cleanup.Window.BrowserSessionReleased &&
               !cleanup.Device.IsDetachedViewerOpen,
            "Programmatic cleanup submitted power or retained the browser.");
        closeChecks.Add(new
        {
            Case = "cleanup-bypasses-open-confirmation",
            StopSubmissions = 0,
            Closed = true,
            BrowserReleased = true,
            LeaseReleased = true,
            NativeWindowCleaned = true
        });

        viewers.Remove(cleanup.Window);
        // For the iPhone fixture, a posted system close goes straight to window cleanup, with no
        // dialog and no stop.
        var iphone = await CreateCloseFixtureAsync("iphone", true);
        PostNativeSystemClose(iphone.Window);
        await WaitUntilAsync(() => Task.FromResult(
            iphone.Closed && iphone.Window.BrowserSessionReleased &&
            !iphone.Device.IsDetachedViewerOpen),
            "iPhone system close unexpectedly required Android shutdown confirmation.");
        Assert(iphone.StopCalls == 0 && iphone.Window.BrowserSessionReleased &&
               !iphone.Device.IsDetachedViewerOpen,
            "iPhone system close submitted power or retained the browser.");
        closeChecks.Add(new
        {
            Case = "iphone-system-close-window-only",
            StopSubmissions = 0,
            Closed = true,
            BrowserReleased = true,
            LeaseReleased = true,
            NativeWindowCleaned = true
        });
        viewers.Remove(iphone.Window);
    }

    /// <summary>
    /// Leaves the confirmation through its own cancel button, clicked natively, and waits until
    /// it is gone, so the next close request opens a fresh one.
    /// </summary>
    private static async Task DismissDialogAsync(CloseFixture fixture, ContentDialog dialog)
    {
        var root = (FrameworkElement)fixture.Window.Content;
        await ClickNativeElementAsync(fixture.Window, root, FindVisual<Button>(dialog, "CloseButton")!);
        await WaitUntilAsync(() => Task.FromResult(FindCloseFixtureDialog(root) is null),
            "The close confirmation did not go away after its cancel button.");
    }

    /// <summary>
    /// A control's bounds inside the dialog, in DIPs.
    /// </summary>
    private static Rect CaptureControlGeometry(ContentDialog dialog, FrameworkElement control)
        => control.TransformToVisual(dialog).TransformBounds(new Rect(0, 0, control.ActualWidth, control.ActualHeight));

    /// <summary>
    /// What the device's card still offers while its close confirmation is open.
    /// </summary>
    private static string ResidualCommandsLabel(DevicePreviewModel device) => device.CardActionHint;

    /// <summary>
    /// Posts WM_SYSCOMMAND with SC_CLOSE to the window handle, the command the title bar close
    /// button sends, so the viewer's own close handling runs. PostMessage returns without waiting,
    /// so callers must poll for the outcome.
    /// </summary>
    private static void PostNativeSystemClose(Window window)
    {
        Assert(PostMessage(
            WindowNative.GetWindowHandle(window), 0x0112, 0xF060, 0),
            "Could not post the offline native system-close command.");
    }

    /// <summary>
    /// Calls ShowExistingWindow while the smoke window is in front, for a restored, a minimized and
    /// a maximized viewer. Each time it checks the expected presenter state, the same handle, lease
    /// and document identity, an unchanged navigation count, zero power calls and a single open
    /// report. It then restores the original size and waits for the page to settle.
    /// </summary>
    private async Task CheckShowExistingWindowAsync(
        DeviceViewerWindow viewer,
        DevicePreviewModel device,
        long lease,
        WebView2 webView,
        Func<int> navigationCount,
        Func<int> powerCalls,
        Func<int> openedReports)
    {
        var presenter = viewer.AppWindow.Presenter as OverlappedPresenter
            ?? throw new InvalidOperationException("Existing viewer has no native overlapped presenter.");
        var hwnd = WindowNative.GetWindowHandle(viewer);
        // Putting the smoke window in front before each reopen means the command must bring a
        // covered viewer forward, not act on an already active one.
        var fixtureHwnd = WindowNative.GetWindowHandle(this);

        // Saved so the window can be returned to its earlier size after the maximize case.
        var restoredSize = viewer.AppWindow.Size;

        async Task AssertExistingAsync(
            string caseName,
            OverlappedPresenterState expectedState,
            bool minimizeFirst)
        {
            var navigations = navigationCount();
            // The navigation count and identity are captured before any minimize, so the reopen is
            // compared against the live document.
            var identity = (await ReadStateAsync(webView)).GetProperty("identity").GetString();
            if (minimizeFirst)
            {
                presenter.Minimize();
                await WaitUntilAsync(() => Task.FromResult(
                    presenter.State == OverlappedPresenterState.Minimized),
                    $"{caseName} did not minimize the existing viewer.");
            }
            SetForegroundWindow(fixtureHwnd);
            await Task.Delay(80);
            Assert(viewer.ShowExistingWindow(),
                $"{caseName} was not accepted by the reopen command.");
            await WaitUntilAsync(() => Task.FromResult(presenter.State == expectedState),
                $"{caseName} did not reach {expectedState}.");
            Assert(viewer.BrowserSessionReleased == false,
                $"{caseName} released the browser on an explicit live request.");
            Assert(WindowNative.GetWindowHandle(viewer) == hwnd,
                $"{caseName} created or replaced the native viewer window.");
            Assert(device.HasDetachedViewerLease(lease),
                $"{caseName} released its viewer lease.");
            Assert(navigationCount() == navigations && powerCalls() == 0 && openedReports() == 1,
                $"{caseName} repeated navigation, replaced the owned session or invoked power.");
            var state = await ReadStateAsync(webView);
            Assert(state.GetProperty("identity").GetString() == identity,
                $"{caseName} replaced the owned document.");
        }

        Assert(presenter.State == OverlappedPresenterState.Restored,
            "Existing-viewer fixture did not start restored.");
        await AssertExistingAsync("existing-window-uncovered",
            OverlappedPresenterState.Restored, false);
        await AssertExistingAsync("existing-window-restored-from-minimized",
            OverlappedPresenterState.Restored, true);

        presenter.Maximize();
        await WaitUntilAsync(() => Task.FromResult(
            presenter.State == OverlappedPresenterState.Maximized),
            "Existing viewer did not maximize before the preservation check.");
        await Task.Delay(800);
        // A maximized viewer must stay maximized when reopened, not be restored.
        await AssertExistingAsync("existing-window-maximized-preserved",
            OverlappedPresenterState.Maximized, false);

        // Restore(true) followed by an explicit resize to the saved size puts the window back as
        // it was. The settled read expects the phone width estimated from the WebView's width,
        // capped at 720.
        presenter.Restore(true);
        viewer.AppWindow.Resize(restoredSize);
        await Task.Delay(800);
        await ReadSettledStateAsync(
            webView,
            Math.Min(720, BrateBexLiveViewUriBuilder.EstimatePhoneWidthFromViewport(webView.ActualWidth)));
    }
}
