namespace calveLor.Services;

public sealed record DeviceLineQualityResult(
    string SystemDeviceId,
    string Source,
    long CheckedAt,
    int SampleCount,
    int SuccessCount,
    double SuccessRate,
    double? MedianLatencyMs,
    double? P95LatencyMs,
    double? JitterMs,
    int TimeoutCount,
    string QualityGrade,
    double QualityScore);

/// <summary>
/// Code has no setter and is never assigned here, so it stays null.
/// </summary>
public sealed class DeviceLineQualityException : InvalidOperationException
{
    public string Code { get; }
}
