/*
 * Builds a viewer window for a synthetic iPhone device and drives it through an offline check with
 * no live device behind it. CreateAsync gives each window a fresh temporary browser profile and a
 * device model whose detached lease equals the instance number, then hands the window's WebView2
 * to an Attachment. The Attachment serves the embedded HTML for the one allowed document request
 * and refuses every other request and navigation. After a successful navigation it polls a
 * readiness script, then steps the page through four stages, checking page state and window title
 * at each. It may write a JSON evidence file before invoking the caller's ready callback once;
 * closing the window cancels polling, clears the lease and frees response streams.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Streams;

namespace calveLor.Views;

/// <summary>Opens the synthetic iPhone viewer without authentication or backend session APIs.</summary>
internal static class IPhoneDualSmokeLauncher
{
    /// <summary>
    /// This text is compared ordinally with request URIs, navigation targets and browser.Source,
    /// and both page scripts check location.href against the same literal, so all of these must
    /// change together.
    /// </summary>
    internal const string Source = "https://api.device-remote.example/ios-remote/session/offline-smoke-07/rtc";

    /// <summary>
    /// Only instance numbers 1 to 3 are accepted, and only when the dual-smoke flag is on and radar
    /// preview is off. The number becomes the lease value and appears in the display name and
    /// window title.
    /// </summary>
    internal static async Task<DeviceViewerWindow> CreateAsync(int number, Action ready)
    {
        if (!App.IsIPhoneDualSmoke || App.IsIPhoneRadarPreview || number is < 1 or > 3)
        {
            throw new InvalidOperationException("An explicit offline contract entry is required.");
        }
        using Stream? resource = typeof(IPhoneDualSmokeLauncher).Assembly.GetManifestResourceStream(
            "RalteVel.OfflineIPhoneDual.html") ?? throw new InvalidOperationException("The offline contract document is missing.");
        // The embedded page is read once per window and kept as a string, so every accepted
        // document request can be answered with a fresh copy.
        using var reader = new StreamReader(resource);
        string html = reader.ReadToEnd();
        // A unique disposable WebView2 user-data directory is required for every player
        // window. The explicit profile path prevents the parent directory from becoming
        // the shared Local AppData profile and makes cleanup bounded to this synthetic run.
        string profile = Path.Combine(Path.GetTempPath(), "RalteVelIPhoneDualSmoke", Guid.NewGuid().ToString("N"), "webview-profile");
        // Passing null as the browser folder uses the installed WebView2 runtime, while the
        // profile argument places user data in the per-run temporary directory. The extra
        // arguments turn off background traffic the browser would otherwise start on its own.
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateWithOptionsAsync(
            null,
            profile,
            new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--disable-background-networking --disable-component-update "
                    + "--disable-domain-reliability --disable-sync --no-first-run"
            });
        var source = new Uri(Source);
        // SystemDeviceId and RawLiveViewUri set here are the values OwnsSmoke re-checks on every
        // event. If they stop matching, every request is refused with 403 and every navigation is
        // cancelled.
        var device = new Models.DevicePreviewModel
        {
            SystemDeviceId = "game-7",
            EnvironmentSerial = "offline-contract-only",
            Platform = "ios",
            DefaultDisplayName = "离线苹果 7",
            DisplayName = $"离线契约检查 {number}",
            CustomerDeviceNumber = 7,
            SerialNo = "7",
            GroupName = "离线契约检查",
            BrandModel = "模拟 iPhone",
            BoundUser = string.Empty,
            BindingAccount = string.Empty,
            CanControl = true,
            IsOnline = true,
            RuntimeStatus = "READY",
            HostStatus = "online",
            HasActiveLease = true,
            Capabilities = Models.DeviceCapabilities.IOSHost,
            RawLiveViewUri = source
        };
        // The lease is the instance number, so instance 2 holds lease 2. The predicate handed to
        // the window stays true only while the device still holds that value, and OnClosed resets
        // it to 0.
        long lease = number;
        device.SetDetachedViewerLease(lease);
        var viewer = new DeviceViewerWindow(device, source, environment, () => device.HasDetachedViewerLease(lease));
        try
        {
            // FindName looks for the named WebView2 inside the window's content. The window is
            // usable here only if its content is a FrameworkElement containing an element with
            // that name.
            if (viewer.Content is not FrameworkElement rootElement
                || rootElement.FindName("ViewerWebView") is not WebView2 browser)
            {
                throw new InvalidOperationException("The existing viewer browser was not found.");
            }
            // The Attachment is not stored anywhere. It stays alive through the handlers it
            // subscribes on the browser and the window, until OnClosed removes them.
            _ = new Attachment(viewer, browser, device, source, lease, html, ready);
            // The Attachment is created first, so its handlers are already subscribed when browser
            // events begin.
            viewer.EnableIPhoneDualViewer();
            viewer.Title = $"苹果双机 · 离线契约检查 · 实例 {number}";
            return viewer;
        }
        catch
        {
            // If any step fails, the partly built window is closed through CloseForCleanup before
            // the original exception is rethrown to the caller.
            viewer.CloseForCleanup();
            throw;
        }
    }

    /// <summary>
    /// Holds one window's filtering, readiness polling and teardown state. Every event handler
    /// re-checks OwnsSmoke and the navigation id, so work started for an earlier navigation or a
    /// closed window stops at its next check.
    /// </summary>
    private sealed class Attachment
    {
        private readonly DeviceViewerWindow viewer;
        private readonly WebView2 browser;
        private readonly Models.DevicePreviewModel device;
        private readonly Uri source;
        private readonly long lease;
        private readonly string html;
        private readonly Action ready;
        // Keeps response objects reachable until the viewer window is closed.
        private readonly List<(MemoryStream Body, IRandomAccessStream Response)> responses = [];
        /// <summary>
        /// core is set when WebView2 finishes initializing and cleared on close. The polling loops
        /// treat a null value as cancellation.
        /// </summary>
        private CoreWebView2? core;
        /// <summary>
        /// Each successful current navigation gets its own source. Starting another navigation or
        /// closing the window cancels it.
        /// </summary>
        private CancellationTokenSource? readiness;
        /// <summary>
        /// Holds the id of the only navigation allowed to proceed. It is null while no accepted
        /// navigation is in flight.
        /// </summary>
        private ulong? navigationId;
        private bool closed;
        /// <summary>
        /// Once set, later navigations still load the page but never start another readiness wait,
        /// so ready is invoked at most once per window.
        /// </summary>
        private bool readyReported;

        internal Attachment(DeviceViewerWindow viewer, WebView2 browser, Models.DevicePreviewModel device,
            Uri source, long lease, string html, Action ready)
        {
            this.viewer = viewer;
            this.browser = browser;
            this.device = device;
            this.source = source;
            this.lease = lease;
            this.html = html;
            this.ready = ready;
            browser.CoreWebView2Initialized += OnCoreInitialized;
            browser.NavigationStarting += OnNavigationStarting;
            browser.NavigationCompleted += OnNavigationCompleted;
            viewer.Closed += OnClosed;
        }

        /// <summary>
        /// This is recomputed each time it is read, so the lease being cleared, the window closing
        /// or the app flags changing immediately turns off document serving and navigation.
        /// </summary>
        private bool OwnsSmoke
        {
            get
            {
                return !closed && App.IsIPhoneDualSmoke && !App.IsIPhoneRadarPreview
                    && device.IsIOS && device.SystemDeviceId == "game-7"
                    && device.CanEnterSession && device.HasDetachedViewerLease(lease)
                    // The result remains a synthetic viewer contract, not access to an iPhone.
                    && device.RawLiveViewUri == source;
            }
        }

        /// <summary>
        /// The "*" filter with context All sends every request from the page through
        /// OnResourceRequested. New-window requests are marked handled without supplying a window,
        /// downloads are cancelled and permission prompts are denied.
        /// </summary>
        private void OnCoreInitialized(WebView2 sender, CoreWebView2InitializedEventArgs args)
        {
            CoreWebView2? webView = browser.CoreWebView2;
            if (webView is null)
            {
                return;
            }
            core = webView;
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnResourceRequested;
            core.NewWindowRequested += (_, request) => { request.Handled = true; };
            core.DownloadStarting += (_, request) => { request.Cancel = true; };
            core.PermissionRequested += (_, request) => { request.State = CoreWebView2PermissionState.Deny; };
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
        }

        /// <summary>
        /// Example: a top-level GET of Source returns 200 with the embedded page. A script or image
        /// fetch to the same URL returns 403, because its context is not Document; a POST to Source
        /// is refused as well.
        /// </summary>
        private void OnResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs request)
        {
            // Only the single synthetic document response can pass; every other request
            // is answered locally with 403.
            if (OwnsSmoke && request.ResourceContext == CoreWebView2WebResourceContext.Document
                && request.Request.Method == "GET" && string.Equals(request.Request.Uri, Source, StringComparison.Ordinal))
            {
                // The copied fixture is self-contained; 'unsafe-inline' is the explicit top-level
                // document/script/style carrier for that fixture and no external resource may load.
                var body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html));
                // The pair is stored because the response reads from this stream after the handler
                // returns. Each accepted document load adds one entry, so reloads accumulate
                // entries until OnClosed disposes them.
                IRandomAccessStream stream = body.AsRandomAccessStream();
                responses.Add((body, stream));
                request.Response = sender.Environment.CreateWebResourceResponse(
                    stream,
                    200,
                    "Offline contract fixture",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n"
                    + "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; "
                    + "img-src data:; connect-src 'none'; frame-src 'none'; worker-src 'none'; media-src 'none'; "
                    + "object-src 'none'; form-action 'none'; base-uri 'none'");
                return;
            }
            // The refusal has no body and no headers. The page only ever receives the status code
            // and reason text.
            request.Response = sender.Environment.CreateWebResourceResponse(null, 403,
                "Offline contract forbids network", string.Empty);
        }

        /// <summary>
        /// Any readiness wait for a previous navigation is cancelled first. The stored id is then
        /// cleared, so a refused navigation leaves no navigation counted as current.
        /// </summary>
        private void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            CancelReadiness();
            navigationId = null;
            // The fixed HTTPS URL is a local authority boundary; any other target is cancelled.
            if (!OwnsSmoke || !string.Equals(args.Uri, Source, StringComparison.Ordinal))
            {
                args.Cancel = true;
                return;
            }
            navigationId = args.NavigationId;
        }

        /// <summary>
        /// Work starts only for a successful completion of the navigation that OnNavigationStarting
        /// accepted, and only until ready has been reported once.
        /// </summary>
        private void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (!args.IsSuccess || !IsCurrent(args.NavigationId) || readyReported)
            {
                return;
            }
            readiness = new CancellationTokenSource();
            // The task is not awaited. WaitForReadyAsync catches its own exceptions, so none of
            // them reach this event handler.
            _ = WaitForReadyAsync(args.NavigationId, readiness.Token);
        }

        /// <summary>
        /// A navigation counts as current only if the smoke checks still pass, its id matches the
        /// accepted one and the browser still shows the fixed address.
        /// </summary>
        private bool IsCurrent(ulong id)
        {
            return OwnsSmoke && navigationId == id && string.Equals(browser.Source?.AbsoluteUri,
                Source, StringComparison.Ordinal);
        }

        /// <summary>
        /// Polls up to 100 times, 150 ms apart, which is roughly 15 seconds plus script time.
        /// Cancellation exits silently, while any other failure sets the not-ready title unless the
        /// window has closed.
        /// </summary>
        private async Task WaitForReadyAsync(ulong id, CancellationToken cancellation)
        {
            try
            {
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    if (cancellation.IsCancellationRequested || !IsCurrent(id) || core is null)
                    {
                        // Throwing here routes every stop condition through the silent catch below
                        // rather than the not-ready path.
                        throw new OperationCanceledException(cancellation);
                    }
                    // ExecuteScriptAsync returns the script result as JSON text, so a boolean true
                    // arrives as "true". A result of false or null leads to another attempt.
                    string? result = await core.ExecuteScriptAsync(ReadinessScript);
                    if (cancellation.IsCancellationRequested || !IsCurrent(id))
                    {
                        throw new OperationCanceledException(cancellation);
                    }
                    if (string.Equals(result, "true", StringComparison.Ordinal))
                    {
                        await VerifyNativeStagesAsync(id, cancellation);
                        if (cancellation.IsCancellationRequested || !IsCurrent(id))
                        {
                            throw new OperationCanceledException(cancellation);
                        }
                        // The flag is set before the callback runs, so a completion event raised
                        // during or after the callback cannot start a second wait.
                        readyReported = true;
                        ready();
                        return;
                    }
                    // A delay cancelled through the token throws a TaskCanceledException, which
                    // the OperationCanceledException catch handles.
                    await Task.Delay(150, cancellation);
                }
                // After all 100 attempts fail, the title shows the not-ready text only if this
                // navigation is still current.
                if (IsCurrent(id))
                {
                    viewer.Title = "苹果双机 · 离线契约检查 · 未就绪";
                }
            }
            catch (OperationCanceledException)
            {
                // A closed player or later navigation is expected to cancel readiness.
            }
            catch
            {
                // Other exceptions, such as a rejected stage, a failed title check, unparsable
                // JSON or a file that cannot be written, end up here.
                if (!closed)
                {
                    viewer.Title = "苹果双机 · 离线契约检查 · 未就绪";
                }
            }
        }

        // Advances the fixed document through its native stages, verifying
        // each transition before reporting this window identity as assertion-ready.
        private async Task VerifyNativeStagesAsync(ulong id, CancellationToken cancellation)
        {
            (string Phase, string Header)[] stages =
            [
                ("waiting_seat", "状态待确认｜等待入座"),
                ("running", "已入座｜第7手｜采集正常"),
                ("capture_obstructed", "已入座｜第7手｜采集被遮挡"),
                ("running_restored", "已入座｜第7手｜采集正常")
            ];
            // Collects one entry per verified stage. These entries are written only if an evidence
            // path is supplied.
            var observations = new List<object>();
            foreach ((string phase, string header) in stages)
            {
                if (cancellation.IsCancellationRequested || !IsCurrent(id) || core is null)
                {
                    throw new OperationCanceledException(cancellation);
                }
                // Serializing the phase turns it into a quoted string literal. The same text is
                // used both in the stage call and as the placeholder replacement.
                string phaseJson = JsonSerializer.Serialize(phase);
                string result = await core.ExecuteScriptAsync(
                    $"window.RalteVelIPhoneDualSmokeFixture.runNativeStage({phaseJson})");
                // Only a JSON true from the page's stage function is accepted. Any other result
                // fails the whole run.
                if (result != "true")
                {
                    throw new InvalidOperationException("The offline contract phase was rejected.");
                }
                // viewer.Title is expected to become the device badge, a full-width bar and the
                // stage header. This class does not set the title during stages, so the match must
                // come from outside it.
                string? expectedHeader = $"{device.HeaderDeviceBadge}｜{header}";
                bool verified = false;
                // Each stage gets up to 100 checks, 150 ms apart, before it is counted as failed.
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    if (cancellation.IsCancellationRequested || !IsCurrent(id) || core is null)
                    {
                        throw new OperationCanceledException(cancellation);
                    }
                    string stateJson = await core.ExecuteScriptAsync(
                        Attachment.NativeStageScript.Replace("__STAGE_JSON__", phaseJson, StringComparison.Ordinal));
                    if (cancellation.IsCancellationRequested || !IsCurrent(id))
                    {
                        throw new OperationCanceledException(cancellation);
                    }
                    using JsonDocument document = JsonDocument.Parse(stateJson);
                    JsonElement root = document.RootElement;
                    if (root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("passed", out JsonElement passed)
                        && passed.ValueKind == JsonValueKind.True
                        && string.Equals(viewer.Title, expectedHeader, StringComparison.Ordinal))
                    {
                        // Clone is needed because the JsonDocument is disposed at the end of this
                        // iteration. The cloned element stays valid after that.
                        observations.Add(new { phase, header = expectedHeader, rendered = viewer.Title,
                            snapshot = root.Clone() });
                        verified = true;
                        break;
                    }
                    await Task.Delay(150, cancellation);
                }
                if (!verified)
                {
                    throw new InvalidOperationException("Native title, hint or receipt verification failed.");
                }
                // Each verified stage is followed by an 800 ms pause before the next stage starts.
                await Task.Delay(800, cancellation);
            }
            if (cancellation.IsCancellationRequested || !IsCurrent(id))
            {
                throw new OperationCanceledException(cancellation);
            }
            // The evidence path is bounded to a fixed file-name pattern inside the system-temp directory.
            const string evidenceVariable = "RALTEVEL_IPHONE_DUAL_SMOKE_EVIDENCE";
            // With the variable unset or empty, the stages still run but no file is written.
            string? requestedOfflinePath = Environment.GetEnvironmentVariable(evidenceVariable);
            if (!string.IsNullOrEmpty(requestedOfflinePath))
            {
                // GetFullPath resolves relative segments before the check, so a path with ".."
                // cannot move outside the folder. The parent directory must equal the
                // CalveLorUpdater folder under the temp directory, compared case-insensitively.
                // The file name must be "iphone-dual-", then 32 lowercase hex digits, then
                // ".native.json".
                string offlinePath = Path.GetFullPath(requestedOfflinePath);
                string offlineRoot = Path.GetFullPath(Path.Combine(
                    Path.GetTempPath(), "CalveLorUpdater"));
                if (!string.Equals(Path.GetDirectoryName(offlinePath), offlineRoot, StringComparison.OrdinalIgnoreCase)
                    || !Regex.IsMatch(Path.GetFileName(offlinePath), @"^iphone-dual-[a-f0-9]{32}\.native\.json$",
                        RegexOptions.CultureInvariant))
                {
                    throw new InvalidOperationException("Offline evidence path is not permitted.");
                }
                // The file is opened with CreateNew, so an existing file causes a failure instead
                // of being overwritten. That failure is caught in WaitForReadyAsync and sets the
                // not-ready title.
                Directory.CreateDirectory(offlineRoot);
                using FileStream offlineStream = new(offlinePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                // capturedAt uses the round-trip "O" format in UTC, for example
                // "2000-01-01T00:00:00.0000000+00:00".
                JsonSerializer.Serialize(offlineStream, new
                {
                    schemaVersion = 1,
                    mode = "explicit-offline-contract",
                    noLiveRequests = true,
                    observations,
                    rendered = viewer.Title,
                    capturedAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                });
            }
        }

        /// <summary>
        /// Cancel runs before Dispose so a running loop sees the request. Setting the field to null
        /// makes repeated calls do nothing.
        /// </summary>
        private void CancelReadiness()
        {
            readiness?.Cancel();
            readiness?.Dispose();
            readiness = null;
        }

        /// <summary>
        /// closed is set first, which makes OwnsSmoke false at once. The browser and window
        /// handlers are then removed, dropping the references that kept this instance alive.
        /// </summary>
        private void OnClosed(object sender, WindowEventArgs args)
        {
            closed = true;
            navigationId = null;
            CancelReadiness();
            browser.CoreWebView2Initialized -= OnCoreInitialized;
            browser.NavigationStarting -= OnNavigationStarting;
            browser.NavigationCompleted -= OnNavigationCompleted;
            viewer.Closed -= OnClosed;
            core = null;
            // The per-window lease expires with the window, and every stream allocated
            // for its responses is released.
            device.SetDetachedViewerLease(0);
            // Both streams of each pair are disposed, then the list is cleared, so the same
            // streams are never disposed a second time.
            foreach ((MemoryStream body, IRandomAccessStream response) in responses)
            {
                response.Dispose();
                body.Dispose();
            }
            responses.Clear();
        }

        // DOM-only counting is not enough: every stage script must upsert exactly one
        // current-window receipt, the receipts must match the expected advice, and no
        // request may have been rejected.
        internal const string NativeStageScript = @"(() => {
  if (window !== window.top || location.href !== 'https://api.device-remote.example/ios-remote/session/offline-smoke-07/rtc') return false;
  const phase = __STAGE_JSON__, fixture = window.RalteVelIPhoneDualSmokeFixture;
  const data = window.RalteVelIPhoneDualUI?.getState()?.state, s = data?.snapshot;
  const hint = document.querySelector('.cbd-hint'), rect = hint?.getBoundingClientRect();
  const hintVisible = hint?.hidden === false && rect?.width > 0 && rect?.height > 0 && getComputedStyle(hint).display !== 'none';
  const statusOverlayAbsent = !document.querySelector('.cbd-status,.cbd-live-status');
  const expectedState = phase === 'running_restored' ? 'running' : phase;
  const showing = expectedState === 'running', expectedReceipts = phase === 'waiting_seat' ? 0 : phase === 'running_restored' ? 2 : 1;
  const adviceId = phase === 'running_restored' ? 'offline-advice-restored-7' : 'offline-advice-7';
  const receipt = fixture?.receipts.find(r => r.revision === s?.revision && r.adviceId === adviceId);
  const drawn = fixture?.receiptEvidence.find(r => r.revision === s?.revision && r.adviceId === adviceId);
  const sameHand = phase === 'waiting_seat' ? s?.table === null : s?.table?.handId === 'offline-hand-7';
  const playerAndHandVerified = phase === 'waiting_seat' ? s?.player === null :
    s?.player?.state === 'seated' && s.player.tableSessionId === s.table?.tableSessionId && s.table?.currentBoutNum === 7;
  const currentReceiptAccepted = showing && Boolean(receipt && drawn?.visible === true && drawn.pointerEvents === 'none' &&
    drawn.text === '加注 6' && /^[a-f0-9-]{36}$/i.test(receipt.windowInstanceId));
  const passed = data?.fresh === true && s?.gameDeviceId === 'game-7' && s.customerId === 'offline-customer-7' &&
    s.binding?.bindingId === 'offline-native-binding-7' && s.task.runId === 'offline-native-run-7' &&
    s.task.state === expectedState && s.revision === fixture?.snapshot.revision && statusOverlayAbsent && sameHand && playerAndHandVerified &&
    hintVisible === showing && fixture.receipts.length === expectedReceipts && fixture.rejectedRequests === 0 &&
    (showing ? data.advice?.adviceId === adviceId && hint.querySelector('.cbd-advice').textContent === '加注 6' &&
      currentReceiptAccepted : data.advice === null && hint?.hidden === true);
  return {passed, statusCode: s?.task?.state ?? null, revision: s?.revision ?? null, handId: s?.table?.handId ?? null,
    adviceId: data?.advice?.adviceId ?? null, hintVisible, statusOverlayAbsent, playerAndHandVerified,
    receiptCount: fixture?.receipts.length ?? -1, currentReceiptAccepted, rejectedRequests: fixture?.rejectedRequests ?? -1};
})()";

        /// <summary>
        /// Returns true only when the page is the top frame at the fixed address, and both identity
        /// markers exist. It also requires fresh state for game-7 with the expected customer and
        /// environment, three named elements connected with nonzero size, and no radar tools
        /// element.
        /// </summary>
        internal const string ReadinessScript = "(() => {\n"
            + "  if (window !== window.top || location.href !== 'https://api.device-remote.example/ios-remote/session/offline-smoke-07/rtc' ||\n"
            + "      !window.__ralteVelIPhoneDualIdentity || !window.__ralteVelIPhoneDualDocument) return false;\n"
            + "  const state = window.RalteVelIPhoneDualUI?.getState()?.state;\n"
            + "  return state?.fresh === true && state.snapshot?.gameDeviceId === 'game-7' &&\n"
            + "    state.snapshot?.customerId === 'offline-customer-7' && state.snapshot?.environment === 'test2' &&\n"
            + "    ['iphone-dual-capture', 'iphone-dual-binding', 'iphone-dual-settings'].every(id => {\n"
            + "      const node = document.getElementById(id), rect = node?.getBoundingClientRect();\n"
            + "      return node?.isConnected === true && rect.width > 0 && rect.height > 0;\n"
            + "    }) && !document.getElementById('iphone-radar-tools');\n})()";
    }
}
