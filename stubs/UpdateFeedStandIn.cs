// Stand-in for the update feed host (updates.example) and the package host, which cannot be had
// here: an in-memory HttpMessageHandler for ClientUpdateService. Publish builds app-update.zip
// from the files it is given and from then on serves the feed JSON for it (version, light update,
// package_url, the package's real SHA-256 and size) and, at package_url, the package bytes.
// Any other address gets 404.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace calveLor.Stubs;

internal sealed class UpdateFeedStandIn : HttpMessageHandler
{
    internal const string FeedUrl = "https://updates.example/RalteVel-Windows-latest.json";

    private readonly object gate = new();
    private string? feedJson;
    private string? packageUrl;
    private byte[] package = [];

    /// <summary>Each file is stored under its name in the package; on Unix its mode goes with it.</summary>
    internal void Publish(string version, params (string Name, string Path)[] files)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, path) in files)
            {
                archive.CreateEntryFromFile(path, name);
            }
        }

        var bytes = buffer.ToArray();
        var url = $"https://packages.example/RalteVel-Windows/{Uri.EscapeDataString(version)}/app-update.zip";
        var json = JsonSerializer.Serialize(new
        {
            version,
            update_type = "light",
            package_url = url,
            package_sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            package_size = bytes.LongLength
        });
        lock (gate)
        {
            feedJson = json;
            packageUrl = url;
            package = bytes;
        }
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var url = request.RequestUri?.AbsoluteUri;
        HttpResponseMessage response;
        lock (gate)
        {
            response = request.Method != HttpMethod.Get
                ? new HttpResponseMessage(HttpStatusCode.MethodNotAllowed)
                : url == FeedUrl && feedJson != null
                    ? new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(feedJson, Encoding.UTF8, "application/json")
                    }
                    : url != null && url == packageUrl
                        ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) }
                        : new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        response.RequestMessage = request;
        return Task.FromResult(response);
    }
}
