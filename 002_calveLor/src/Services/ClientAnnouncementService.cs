/*
 * Fetches the client announcement from the fixed API and validates it before handing it out.
 * FetchAsync sends an uncached GET to the resolved route, treats 404 as no announcement and passes
 * the body to ParseResponse. ParseResponse checks the envelope shape, returns null for a null
 * announcement and throws JsonException for a bad shape or out-of-range fields. ClientAnnouncement
 * holds the deserialized fields and formats the publish date.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace calveLor.Services;
public sealed class ClientAnnouncementService
{
    /// <summary>
    /// Redirects are not followed, requests time out after 8 seconds, and a response body larger
    /// than 16 KiB fails when it is buffered.
    /// </summary>
    private static readonly HttpClient SharedClient = new(
        new HttpClientHandler { AllowAutoRedirect = false })
    {
        BaseAddress = new Uri(ClientEnvironment.ApiBaseUrl),
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 16 * 1024
    };

    private readonly HttpClient client;

    public ClientAnnouncementService(HttpClient? client = null)
    {
        // An injected client replaces the shared one entirely, so its own timeout, redirect and
        // buffer settings apply instead; the request URI is absolute either way.
        this.client = client ?? SharedClient;
    }

    public async Task<ClientAnnouncement?> FetchAsync(CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(
            HttpMethod.Get,
            ClientEnvironment.ResolveApiUri(
                ClientEnvironment.ApiBaseUrl,
                "api/client/announcement"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await client.SendAsync(
            request,
            cancellationToken);
        // A 404 means there is no announcement, so it is not an error; any other non-success
        // status throws at EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return ParseResponse(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    public static ClientAnnouncement? ParseResponse(string json)
    {
        // The length is counted in UTF-16 chars and repeats the transport cap for callers that
        // pass JSON in directly.
        if (json.Length > 16 * 1024)
        {
            throw new JsonException("Announcement response is too large.");
        }

        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // The expected shape is {"status":"ok","data":{"announcement":...}}; anything else is
        // rejected before deserialization.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("status", out JsonElement status) ||
            status.GetString() != "ok" ||
            !root.TryGetProperty("data", out JsonElement data) ||
            data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("announcement", out JsonElement announcement))
        {
            throw new JsonException("Invalid announcement response.");
        }

        if (announcement.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (announcement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Invalid announcement.");
        }

        ClientAnnouncement value = JsonSerializer.Deserialize<ClientAnnouncement>(announcement)
            ?? throw new JsonException("Invalid announcement.");
        // Lengths are counted in runes, so an emoji counts once toward the 60 and 2000 limits.
        // 253402300799999 is the largest value DateTimeOffset.FromUnixTimeMilliseconds accepts, so
        // DateLabel cannot throw on an accepted announcement.
        if (string.IsNullOrWhiteSpace(value.Title) ||
            string.IsNullOrWhiteSpace(value.Content) ||
            value.Title.EnumerateRunes().Count() > 60 ||
            value.Content.EnumerateRunes().Count() > 2000 ||
            value.Revision < 1 ||
            value.PublishedAt <= 0 ||
            value.PublishedAt > 253402300799999 ||
            value.UpdatedAt <= 0 ||
            value.UpdatedAt > 253402300799999)
        {
            throw new JsonException("Invalid announcement fields.");
        }

        return value;
    }
}

public sealed record ClientAnnouncement
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;

    [JsonPropertyName("revision")]
    public long Revision { get; init; }

    [JsonPropertyName("published_at")]
    public long PublishedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public long UpdatedAt { get; init; }

    /// <summary>
    /// Converts to local time and keeps only the month and day, dropping the year.
    /// </summary>
    public string DateLabel =>
        DateTimeOffset.FromUnixTimeMilliseconds(PublishedAt)
            .ToLocalTime()
            .ToString("MM-dd");
}
