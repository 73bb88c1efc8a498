/*
 * Carries a session URL, a system device id and an optional iOS connection.
 */
namespace calveLor.Services;

public sealed record DeviceSessionResult(
    string Url,
    string SystemDeviceId,
    IOSConnectionResult? IOSConnection = null);
