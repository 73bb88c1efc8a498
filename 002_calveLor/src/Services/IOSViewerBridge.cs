using System.Text.Json;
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
        private readonly Uri trustedUri;
        private readonly Func<(string Owner, long ExpectedGeneration, long NextGeneration)> allocate;
        private ulong? navigation;
        private string? nonce;
        private string? reply;
        internal IOSViewerBridge(Uri trustedUri, Func<(string Owner, long ExpectedGeneration, long NextGeneration)> allocate)
        {
            this.trustedUri = trustedUri;
            this.allocate = allocate;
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
                    !root.TryGetProperty("nonce", out var item))
                {
                    return null;
                }
                var value = item.GetString();
                // The nonce must equal the one injected into the current document; a parse failure
                // or a missing nonce JSON ends in null.
                if (value != JsonSerializer.Deserialize<string>(currentDocumentNonceJson!))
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
