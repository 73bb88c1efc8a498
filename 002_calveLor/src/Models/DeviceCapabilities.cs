/*
 * Records which control actions a device type supports as flags, with two fixed presets: BrateBex
 * allows restart, reset, proxy and energy saving, IOSHost allows quality and local admin control,
 * and both allow enter and stop.
 */
using calveLor.Services;

namespace calveLor.Models;

/// <summary>
/// PowerControlVersion defaults to 0; both presets leave it at 0.
/// </summary>
public sealed record DeviceCapabilities(
    bool Enter,
    bool Stop,
    bool Restart,
    bool Reset,
    bool Proxy,
    bool EnergySaving,
    bool Quality,
    bool LocalAdminControl,
    int PowerControlVersion = 0)
{
    /// <summary>
    /// The preset is built once when the type initialises, so every read returns the same instance.
    /// </summary>
    public static DeviceCapabilities BrateBex { get; } = new(
        Enter: true,
        Stop: true,
        Restart: true,
        Reset: true,
        Proxy: true,
        EnergySaving: true,
        Quality: false,
        LocalAdminControl: false);

    public static DeviceCapabilities IOSHost { get; } = new(
        Enter: true,
        Stop: true,
        Restart: false,
        Reset: false,
        Proxy: false,
        EnergySaving: false,
        Quality: true,
        LocalAdminControl: true);
}
