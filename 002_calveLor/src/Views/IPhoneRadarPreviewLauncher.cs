/*
 * Opens a viewer window for a simulated iPhone and renders a bundled HTML and script preview with
 * no network access. CreateAsync reads three embedded assets, makes a WebView2 environment in a
 * new temporary profile, builds a device model holding a detached viewer lease, and hands the
 * window to an Attachment. The Attachment serves the preview address itself with a per-load token
 * and refuses every other request with 403. After each load it injects the model and UI scripts
 * and calls mount with a JSON config. A navigation id and the document token are checked after
 * each async step, so a stale load or a closed window never calls ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using calveLor.Models;

namespace calveLor.Views;

internal static class IPhoneRadarPreviewLauncher
{
    private const string Origin = "https://iphone-radar-preview.invalid";
    /// <summary>
    /// Compares the absolute URI ordinally with the addresses for numbers 1 to 3, so
    /// ".../preview-iphone-02/rtc" matches but a different letter case or an added query string
    /// does not.
    /// </summary>
    internal static bool IsPreviewUri(Uri source) => source is not null
        && source.IsAbsoluteUri
        && Enumerable.Range(1, 3).Any(number => string.Equals(source.AbsoluteUri, PreviewUri(number).AbsoluteUri, StringComparison.Ordinal));
    /// <summary>
    /// The "00" format pads the number, so 3 gives "preview-iphone-03". The host is under the
    /// reserved .invalid domain, so content can only come from the request handler.
    /// </summary>
    private static Uri PreviewUri(int number) => new($"{Origin}/ios-remote/session/preview-iphone-{number:00}/rtc");

    internal static async Task<DeviceViewerWindow> CreateAsync(int number, Action ready)
    {
        // Accepts the same range of 1 to 3 that IsPreviewUri matches, and only while the app runs
        // in preview mode.
        if (!App.IsIPhoneRadarPreview || number < 1 || number > 3) throw new InvalidOperationException("An explicit simulated iPhone preview is required.");
        var html = ReadAsset("IPhoneRadarPreview.html");
        var modelScript = ReadAsset("IPhoneRadarPreviewModel.js");
        var uiScript = ReadAsset("IPhoneRadarPreview.js");
        // The token bootstrap is spliced in before "</head>". Without that tag the Replace would
        // do nothing and the injected script would find no token and return null.
        if (!html.Contains("</head>", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The offline preview document has no head.");
        // A new GUID folder for each call gives each preview window its own browser profile and
        // storage.
        var profileRoot = Path.Combine(Path.GetTempPath(), "RalteVelIPhoneRadarPreview", Guid.NewGuid().ToString("N"), "webview-profile");
        var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, profileRoot, new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--disable-background-networking --disable-component-update --disable-domain-reliability --disable-sync --no-first-run"
        });
        var source = PreviewUri(number);
        var device = new DevicePreviewModel
        {
            SystemDeviceId = $"preview-iphone-{number:00}",
            EnvironmentSerial = "offline-preview",
            Platform = "ios",
            DefaultDisplayName = $"苹果游戏机 {number}",
            DisplayName = $"苹果游戏机 {number}",
            CustomerDeviceNumber = number,
            SerialNo = "-",
            GroupName = "界面预览 · 模拟数据",
            BrandModel = "模拟 iPhone",
            BoundUser = string.Empty,
            BindingAccount = string.Empty,
            CanControl = true,
            IsOnline = true,
            RuntimeStatus = "READY",
            HostStatus = "online",
            HasActiveLease = true,
            Capabilities = DeviceCapabilities.IOSHost,
            RawLiveViewUri = source
        };
        // The lease value is the device number. The viewer's predicate and OwnsPreview both test
        // it, and resetting it to 0 on close makes both false.
        long lease = number;
        device.SetDetachedViewerLease(lease);
        var viewer = new DeviceViewerWindow(
            device,
            source,
            environment,
            () => device.HasDetachedViewerLease(lease),
            null,
            null,
            null)
        {
            Title = $"苹果双机 · 界面预览 · 设备 {number}"
        };
        viewer.AppWindow.Resize(new Windows.Graphics.SizeInt32(290, 630));
        // The Attachment is not stored anywhere. It stays reachable through the handlers it
        // subscribes on the viewer and its browser.
        _ = new Attachment(viewer, device, source, lease, number,
            html, modelScript, uiScript, ready);
        return viewer;
    }

    private static string ReadAsset(string name)
    {
        // Resource names take the "RalteVel." prefix, for example
        // "RalteVel.IPhoneRadarPreview.html". A missing resource throws instead of yielding null.
        using var stream = typeof(IPhoneRadarPreviewLauncher).Assembly
            .GetManifestResourceStream("RalteVel." + name) ?? throw new InvalidOperationException("An offline preview resource is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Binds one viewer's WebView2 to the offline preview and tracks which load is current.
    /// </summary>
    private sealed class Attachment
    {
        private readonly calveLor.Models.DevicePreviewModel device;
        private readonly Microsoft.UI.Xaml.Controls.WebView2 browser;
        private readonly Uri source;
        private readonly long lease;
        private readonly string html;
        private readonly string modelScript;
        private readonly string uiScript;
        private readonly string config;
        private readonly Action ready;
        /// <summary>
        /// This and documentToken together identify the current load. Both are cleared at each
        /// navigation start and on close.
        /// </summary>
        private ulong? navigationId;
        private string? documentToken;
        private bool closed;
        /// <summary>
        /// Holds the streams behind each served document so they can be disposed when the window
        /// closes.
        /// </summary>
        private readonly List<(System.IO.MemoryStream Stream, Windows.Storage.Streams.IRandomAccessStream Response)> responses = new();
        internal Attachment(DeviceViewerWindow viewer, calveLor.Models.DevicePreviewModel device, Uri source, long lease, int number,
            string html, string modelScript, string uiScript, Action ready)
        {
            this.device = device; this.source = source; this.lease = lease;
            this.html = html; this.modelScript = modelScript; this.uiScript = uiScript; this.ready = ready;
            // Serialized once and spliced verbatim into the mount call. It lists three radar
            // entries numbered 4 to 6.
            config = JsonSerializer.Serialize(new
            {
                mode = "preview",
                roomId = "preview-room-266",
                pickCode = $"preview-iphone-{number:00}",
                number,
                deviceName = $"苹果游戏机 {number}",
                radar = new[] { new { id = "preview-radar-01", number = 4, name = "雷达机 4" }, new { id = "preview-radar-02", number = 5, name = "雷达机 5" }, new { id = "preview-radar-03", number = 6, name = "雷达机 6" } }
            });
            browser = viewer.GetIPhoneRadarPreviewBrowser();
            browser.CoreWebView2Initialized += OnCoreInitialized;
            browser.NavigationStarting += OnNavigationStarting;
            browser.NavigationCompleted += OnNavigationCompleted;
            // On closing, the page is asked to dispose while the core still exists, using the
            // token current at that moment.
            viewer.AppWindow.Closing += (_, _) => _ = DisposeDocumentAsync(documentToken);
            // After close, handlers are detached and the lease is zeroed so any late callback sees
            // OwnsPreview as false. Buffered responses are then released.
            viewer.Closed += (_, _) =>
            {
                closed = true;
                navigationId = null;
                documentToken = null;
                browser.CoreWebView2Initialized -= OnCoreInitialized;
                browser.NavigationStarting -= OnNavigationStarting;
                browser.NavigationCompleted -= OnNavigationCompleted;
                device.SetDetachedViewerLease(0);
                foreach (var response in responses)
                {
                    response.Response.Dispose();
                    response.Stream.Dispose();
                }
                responses.Clear();
            };
        }

        /// <summary>
        /// Rechecked in every handler, since the window, the lease or the device state can change
        /// between events.
        /// </summary>
        private bool OwnsPreview => !closed && App.IsIPhoneRadarPreview && device.IsIOS
            && device.CanEnterSession && device.HasDetachedViewerLease(lease) && device.RawLiveViewUri == source;

        private void OnCoreInitialized(Microsoft.UI.Xaml.Controls.WebView2 sender, Microsoft.UI.Xaml.Controls.CoreWebView2InitializedEventArgs args)
        {
            if (!OwnsPreview || sender.CoreWebView2 is not { } core) return;
            // A "*" filter with the All context sends every request, of any kind, through the
            // handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, request) =>
            {
                // Only the top document request for the exact source address gets the HTML. Each
                // one mints a new token, so a reload invalidates the token of the previous page.
                if (OwnsPreview && request.ResourceContext == CoreWebView2WebResourceContext.Document && string.Equals(request.Request.Uri, source.AbsoluteUri, StringComparison.Ordinal))
                {
                    documentToken = Guid.NewGuid().ToString("N");
                    // The token is written as a JSON string literal, so the bootstrap reads
                    // window.__ralteVelIPhonePreviewDocument="<32 hex chars>".
                    var bootstrap = "<script>window.__ralteVelIPhonePreviewDocument=" + JsonSerializer.Serialize(documentToken) + ";</script>";
                    var composed = html.Replace("</head>", bootstrap + "</head>", StringComparison.OrdinalIgnoreCase);
                    var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(composed));
                    var randomAccess = stream.AsRandomAccessStream();
                    responses.Add((stream, randomAccess));
                    // The policy allows only inline scripts and styles and data: images, and
                    // blocks connections, frames, workers, forms and base changes.
                    request.Response = core.Environment.CreateWebResourceResponse(randomAccess, 200, "Offline preview",
                        "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src data:; connect-src 'none'; frame-src 'none'; worker-src 'none'; media-src 'none'; object-src 'none'; form-action 'none'; base-uri 'none'");
                }
                else request.Response = core.Environment.CreateWebResourceResponse(null, 403, "Preview forbids network access", "");
            };
            // Popups are swallowed, downloads are cancelled and permission prompts are denied.
            core.NewWindowRequested += (_, request) => request.Handled = true;
            core.DownloadStarting += (_, request) => request.Cancel = true;
            core.PermissionRequested += (_, request) => request.State = CoreWebView2PermissionState.Deny;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
        }

        private void OnNavigationStarting(Microsoft.UI.Xaml.Controls.WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // While the preview is owned, a navigation to any other address is cancelled before
            // anything is cleared, so the loaded document stays live.
            if (OwnsPreview && !string.Equals(args.Uri, source.AbsoluteUri, StringComparison.Ordinal))
            {
                args.Cancel = true;
                return;
            }
            // The old token is captured before clearing so the page being left can still be told
            // to dispose.
            var previousToken = documentToken;
            navigationId = null; documentToken = null;
            _ = DisposeDocumentAsync(previousToken);
            // After clearing, a navigation is kept only when the preview is still owned and the
            // target is the source. Only that case records a navigationId.
            if (!OwnsPreview || !string.Equals(args.Uri, source.AbsoluteUri, StringComparison.Ordinal))
            {
                args.Cancel = true;
                return;
            }
            navigationId = args.NavigationId;
        }

        private async void OnNavigationCompleted(Microsoft.UI.Xaml.Controls.WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Captured before the await so that a reload during script execution can be detected
            // afterwards.
            var completedToken = documentToken;
            if (!args.IsSuccess || !CurrentDocument(args.NavigationId, completedToken) || sender.CoreWebView2 is not { } core) return;
            try
            {
                // The wrapper runs the assets only in the top frame, at the expected URL and with
                // the matching token, and otherwise returns null. ExecuteScriptAsync returns
                // mount's result as JSON.
                var script = "(() => {const expectedSource=" + JsonSerializer.Serialize(source.AbsoluteUri)
                             + ",token=" + JsonSerializer.Serialize(completedToken)
                             + ";if(window!==window.top || location.href!==expectedSource || window.__ralteVelIPhonePreviewDocument!==token) return null;\n"
                             + modelScript + "\n" + uiScript + "\nreturn window.RalteVelIPhoneRadarPreview.mount(" + config + ");})()";
                var raw = await core.ExecuteScriptAsync(script);
                // The load may have been replaced or the window closed while the script ran.
                if (!CurrentDocument(args.NavigationId, completedToken)) return;
                using var document = JsonDocument.Parse(raw);
                // Calls ready only for an object with status "ready" and mode "preview". A guard
                // miss yields "null", which parses as JsonValueKind.Null and is ignored.
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("status", out var status)
                    && status.GetString() == "ready"
                    && document.RootElement.TryGetProperty("mode", out var mode)
                    && mode.GetString() == "preview") ready();
            }
            catch { }
        }

        /// <summary>
        /// A load is current only while the preview is owned, its token and navigation id are the
        /// latest, and the browser still shows the source address.
        /// </summary>
        private bool CurrentDocument(ulong id, string? token) => OwnsPreview
            && token is not null
            && navigationId == id
            && documentToken == token
            && browser.Source?.AbsoluteUri == source.AbsoluteUri;

        private async Task DisposeDocumentAsync(string? token)
        {
            // A null token means no document was served, so there is nothing to dispose.
            if (token is null || browser.CoreWebView2 is not { } core) return;
            const string prefix = "(() => {if(location.href===";
            const string middle = " && window.__ralteVelIPhonePreviewDocument===";
            const string suffix = ") window.RalteVelIPhoneRadarPreview?.dispose();})()";
            // The page disposes only if it still has the same URL and token. The ?. operator makes
            // it a no-op when the module never mounted.
            try { _ = await core.ExecuteScriptAsync(prefix + JsonSerializer.Serialize(source.AbsoluteUri) + middle + JsonSerializer.Serialize(token) + suffix); }
            catch { }
        }
    }
}
