/*
 * Holds update metadata read from JSON under the attribute-given property names, plus the progress
 * reports an updater passes to the coordinator. Missing JSON fields keep their initializers.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Security.Cryptography;
using System.Linq;

namespace calveLor.Services;

internal sealed class ClientUpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("displayVersion")]
    public string DisplayVersion { get; set; } = string.Empty;

    [JsonPropertyName("updateType")]
    public string UpdateType { get; set; } = "full_setup";

    [JsonPropertyName("setupUrl")]
    public string SetupUrl { get; set; } = string.Empty;

    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; set; } = string.Empty;

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; set; } = string.Empty;

    [JsonPropertyName("fallbackSetupUrl")]
    public string FallbackSetupUrl { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = string.Empty;

    [JsonPropertyName("publishedAt")]
    public string PublishedAt { get; set; } = string.Empty;

    [JsonPropertyName("isRequired")]
    public bool IsRequired { get; set; }

    [JsonPropertyName("packageSize")]
    public long PackageSize { get; set; }

    /// <summary>Returns the newest setup URL supplied by the server, then the fallback URL.</summary>
    public string DownloadUrl =>
        string.IsNullOrWhiteSpace(SetupUrl) ? FallbackSetupUrl : SetupUrl;

    /// <summary>
    /// Returns false only when both the setup URL and the fallback URL are null, empty or
    /// whitespace.
    /// </summary>
    public bool HasDownload => !string.IsNullOrWhiteSpace(DownloadUrl);

    /// <summary>
    /// A shallow copy is enough because every property is a string, bool or long, so the copy
    /// shares nothing mutable.
    /// </summary>
    internal ClientUpdateInfo Snapshot() => (ClientUpdateInfo)MemberwiseClone();
}

/// <summary>
/// Progress reports are built with init-only properties, so they cannot be changed after creation.
/// </summary>
internal sealed class ClientUpdateProgress
{
    public string Message { get; init; } = string.Empty;

    /// <summary>Download fraction from 0 to 1, or <see cref="double.NaN"/> when unknown.</summary>
    public double ProgressRatio { get; init; }

    public bool IsIndeterminate { get; init; }
}
