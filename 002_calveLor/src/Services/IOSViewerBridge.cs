using System.Text.Json;
using Microsoft.Web.WebView2.Core;
namespace calveLor.Services
{
    internal sealed class IOSViewerBridge
    {
        /// <summary>
        /// The marker is defined only in the top-level frame and is non-writable, so embedded
        /// frames do not see it.
        /// </summary>
        internal const string BootstrapScript =
            "if (window === window.top) Object.defineProperty(window, '__raltevelNativeViewerV1', { value: true });";
        /// <summary>
        /// Reads the nonce the viewer page keeps in its top-level document; ExecuteScriptAsync returns
        /// it as JSON, or "null" when the current document has none.
        /// </summary>
        private const string DocumentNonceScript =
            "typeof window.__raltevelViewerNonce === 'string' ? window.__raltevelViewerNonce : null";
        private readonly Uri trustedUri;
        private readonly Func<(string Owner, long ExpectedGeneration, long NextGeneration)> allocate;
        private ulong? navigation;
        private string? nonce;
        private string? reply;
        private Func<(ulong? NavigationId, Uri? ExpectedUri, bool OwnsBrowser)>? browserState;
        internal IOSViewerBridge(Uri trustedUri, Func<(string Owner, long ExpectedGeneration, long NextGeneration)> allocate)
        {
            this.trustedUri = trustedUri;
            this.allocate = allocate;
        }
        /// <summary>
        /// The browser whose messages this bridge answers; null until Attach.
        /// </summary>
        internal CoreWebView2? CoreWebView2 { get; private set; }
        /// <summary>
        /// Binds the bridge to its browser. The host reports the navigation id it tracks, the
        /// address it expects the viewer at, and whether it still owns the browser.
        /// </summary>
        internal void Attach(CoreWebView2 core, Func<(ulong? NavigationId, Uri? ExpectedUri, bool OwnsBrowser)> state)
        {
            CoreWebView2 = core;
            browserState = state;
        }
        /// <summary>
        /// Answers a viewer-identity request from the attached browser's current document through
        /// TryReply; other messages, and requests TryReply refuses, get no answer.
        /// </summary>
        internal async void HandleMessage(string webMessageAsJson)
        {
            if (CoreWebView2 is not { } core || browserState is not { } state || !IsRequest(webMessageAsJson))
            {
                return;
            }
            try
            {
                var before = state();
                var source = core.Source;
                var nonceJson = await core.ExecuteScriptAsync(DocumentNonceScript);
                // The document may have changed during the await, so the facts must still be the
                // same afterwards.
                var after = state();
                if (!ReferenceEquals(CoreWebView2, core) || after != before || core.Source != source ||
                    after.ExpectedUri is not { } expectedUri || !Uri.TryCreate(source, UriKind.Absolute, out var currentUri))
                {
                    return;
                }
                if (TryReply(webMessageAsJson, source, after.NavigationId, currentUri, expectedUri, after.OwnsBrowser, nonceJson) is { } answer)
                {
                    core.PostWebMessageAsJson(answer);
                }
            }
            catch (Exception)
            {
                // A browser closed or replaced during the request leaves it unanswered; the page
                // may ask again.
            }
        }
        internal static bool IsRequest(string json)
        {
            // Cheap filter for routing messages; it checks only size and type, and TryReply
            // repeats every check.
            if (json.Length > 1024)
            {
                return false;
            }
            try
            {
                using var document = JsonDocument.Parse(json);
                return document.RootElement.ValueKind == JsonValueKind.Object &&
                       document.RootElement.TryGetProperty("type", out var type) &&
                       type.ValueKind == JsonValueKind.String &&
                       type.GetString() == "raltevel:viewer-identity";
            }
            catch (JsonException)
            {
                return false;
            }
        }
        internal string? TryReply(string json, string? source, ulong? navigationId, Uri currentUri, Uri expectedUri,
            bool ownsBrowser, string? currentDocumentNonceJson)
        {
            // A reply goes out only when this browser is owned, the navigation is known, and the
            // sender address matches the current, expected and trusted origin.
            if (!ownsBrowser || navigationId is null || json.Length > 1024 ||
                !Uri.TryCreate(source, UriKind.Absolute, out var requestUri) ||
                !IOSRemoteUri.IsSessionRtc(requestUri) ||
                !requestUri.Equals(currentUri) || !requestUri.Equals(expectedUri) ||
                !string.Equals(requestUri.GetLeftPart(UriPartial.Authority),
                               trustedUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("type", out var type) || type.GetString() != "raltevel:viewer-identity" ||
                    !root.TryGetProperty("nonce", out var nonceElement))
                {
                    return null;
                }
                var value = nonceElement.GetString();
                // The nonce must equal the one injected into the current document; a parse failure
                // or a missing nonce JSON ends in null.
                if (currentDocumentNonceJson is null || value != JsonSerializer.Deserialize<string>(currentDocumentNonceJson))
                {
                    return null;
                }
                if (value is null || value.Length != 32 || value.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
                {
                    return null;
                }
                // For the same navigation, only the identical nonce gets the cached reply, and no
                // new viewer document is allocated.
                if (navigation == navigationId)
                {
                    return nonce == value ? reply : null;
                }
                // Allocation saves state first; if it fails with InvalidOperationException, the
                // handler below returns null and the cached reply is left as it was.
                var generations = allocate();
                navigation = navigationId;
                nonce = value;
                reply = JsonSerializer.Serialize(new
                {
                    type = "raltevel:viewer-identity",
                    nonce,
                    owner = generations.Owner,
                    expectedGeneration = generations.ExpectedGeneration,
                    nextGeneration = generations.NextGeneration
                });
                return reply;
            }
            catch (JsonException) { }
            catch (InvalidOperationException) { }
            return null;
        }
    }
}
