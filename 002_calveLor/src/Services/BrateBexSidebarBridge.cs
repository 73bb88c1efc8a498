/*
 * Tracks one sidebar page load at a time and decides whether that page may send one reconnect
 * message. Begin clears earlier state, checks that the three source URIs pass IsTrustedSource and
 * agree, then holds a new Document carrying a random nonce. IsCurrent confirms that a caller's
 * Document is still the held one and still matches the live navigation. TryConsumeReconnect
 * accepts at most one strictly shaped JSON message bearing that nonce per Document, and Invalidate
 * resets the Document and that limit together. The records at the end are JSON request and result
 * shapes.
 */
#nullable enable

using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace calveLor.Services;

internal sealed class BrateBexSidebarBridge
{
    private bool reconnectConsumed;

    internal Document? Current { get; private set; }

    /// <summary>
    /// Requires an absolute https URI on port 443 with no user info, one of two hosts compared
    /// case-insensitively in IDN form, the exact path /mobile.html and no fragment; the query is
    /// not checked. A null URI gives false through the null-conditional comparison.
    /// </summary>
    internal static bool IsTrustedSource(Uri? uri)
        => uri?.IsAbsoluteUri == true && uri.Scheme == Uri.UriSchemeHttps &&
           uri.Port == 443 && String.IsNullOrEmpty(uri.UserInfo) &&
           (String.Equals(uri.IdnHost, "mobile.bratebex.com", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(uri.IdnHost, "mobile.bratebex.cn", StringComparison.OrdinalIgnoreCase)) &&
           String.Equals(uri.AbsolutePath, "/mobile.html", StringComparison.Ordinal) &&
           String.IsNullOrEmpty(uri.Fragment);

    internal Document? Begin(ulong navigationId, Uri source, Uri expectedSource, Uri rawSource,
        bool ownsSession)
    {
        // Runs before any check, so a failed Begin leaves Current null and the consumed flag
        // cleared instead of keeping the previous navigation's Document.
        Invalidate();
        if (!ownsSession || navigationId == 0 || !IsTrustedSource(source) ||
            !IsTrustedSource(expectedSource) || !IsTrustedSource(rawSource) || !ExactUri(source, expectedSource) ||
            !String.Equals(source.IdnHost, rawSource.IdnHost, StringComparison.OrdinalIgnoreCase))
            return null;
        // The 16 random bytes become a 32-character uppercase hex nonce, which the page must echo
        // back in its reconnect message.
        Current = new Document(navigationId, source.AbsoluteUri, rawSource.AbsoluteUri,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        return Current;
    }

    internal void Invalidate()
    {
        Current = null;
        reconnectConsumed = false;
    }

    /// <summary>
    /// Clears only when the given Document is still the held one, so a late call for an older
    /// navigation cannot wipe a newer one.
    /// </summary>
    internal void Invalidate(Document document)
    {
        if (ReferenceEquals(Current, document))
            Invalidate();
    }

    internal bool IsCurrent(Document? document, ulong? navigationId, Uri? source,
        Uri? rawSource, bool ownsSession)
        => document is not null && ReferenceEquals(Current, document) && ownsSession &&
           navigationId == document.NavigationId && IsTrustedSource(source) &&
           IsTrustedSource(rawSource) &&
           String.Equals(source!.AbsoluteUri, document.Source, StringComparison.Ordinal) &&
           String.Equals(rawSource!.AbsoluteUri, document.RawSource, StringComparison.Ordinal);

    internal bool TryConsumeReconnect(string? json, string? senderSource, ulong? navigationId,
        Uri? currentSource, Uri? rawSource, bool ownsSession, bool canReconnect)
    {
        var document = Current;
        if (reconnectConsumed || !canReconnect || json is null || json.Length > 2048 ||
            !IsCurrent(document, navigationId, currentSource, rawSource, ownsSession) ||
            !Uri.TryCreate(senderSource, UriKind.Absolute, out var sender) || !IsTrustedSource(sender) ||
            !String.Equals(senderSource, document!.Source, StringComparison.Ordinal))
            return false;
        try
        {
            // Input nested deeper than three levels throws JsonException, which is caught below
            // and returns false.
            using var parsed = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 3 });
            var root = parsed.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
                return false;
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Any repeated name or any name outside the four returns false, so a count of 4 means
            // each name appears exactly once.
            foreach (var property in root.EnumerateObject())
                if (!names.Add(property.Name) ||
                    property.Name is not "type" and not "version" and not "action" and not "nonce")
                    return false;
            if (names.Count != 4)
                return false;
            var type = root.GetProperty("type");
            var version = root.GetProperty("version");
            var action = root.GetProperty("action");
            var nonce = root.GetProperty("nonce");
            // TryGetInt32 throws InvalidOperationException when version is not a number, which the
            // second catch turns into false.
            if (!TextEquals(type, "raltevel:android-sidebar") ||
                !version.TryGetInt32(out var number) || number != 1 ||
                !TextEquals(action, "reconnect") || !TextEquals(nonce, document.Nonce))
                return false;
            // Set only after every check passes, so later calls fail until Begin or Invalidate
            // clears it.
            reconnectConsumed = true;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static bool ExactUri(Uri? left, Uri? right)
        => left is not null && right is not null &&
           String.Equals(left.AbsoluteUri, right.AbsoluteUri, StringComparison.Ordinal);

    private static bool TextEquals(JsonElement element, string expected)
        => element.ValueKind is JsonValueKind.String &&
           String.Equals(element.GetString(), expected, StringComparison.Ordinal);

    internal sealed record Document(ulong NavigationId, string Source, string RawSource, string Nonce);
}

public sealed record IOSConnectionRequest(
    [property: JsonPropertyName("ownerToken")] string? OwnerToken,
    [property: JsonPropertyName("expectedSessionId")] string? ExpectedSessionId,
    [property: JsonPropertyName("requestId")] string? RequestId,
    [property: JsonPropertyName("takeover")] bool Takeover)
{
    /// <summary>
    /// Returns only the type name, so logging the record leaves out its token and ID values.
    /// </summary>
    public override string ToString() => "IOSConnectionRequest";
}

/// <summary>
/// ResumeGeneration defaults to null here, while the resume request below requires it as a
/// non-nullable value.
/// </summary>
public sealed record IOSConnectionResult(
    [property: JsonPropertyName("ownerToken")] string? OwnerToken,
    [property: JsonPropertyName("sessionId")] string? SessionId,
    [property: JsonPropertyName("requestId")] string? RequestId,
    [property: JsonPropertyName("resumeGeneration")] long? ResumeGeneration = null)
{
    public override string ToString() => "IOSConnectionResult";
}

public sealed record IOSConnectionResumeRequest(
    [property: JsonPropertyName("ownerToken")] string? OwnerToken,
    [property: JsonPropertyName("expectedSessionId")] string? ExpectedSessionId,
    [property: JsonPropertyName("requestId")] string? RequestId,
    [property: JsonPropertyName("resumeGeneration")] long ResumeGeneration)
{
    public override string ToString() => "IOSConnectionResumeRequest";
}
