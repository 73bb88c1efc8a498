/*
 * Starts a device and then opens its window, but only when that start was the only change made in
 * the meantime.
 */
using calveLor.Models;

namespace calveLor.Services;

internal static class DeviceCardWindowActions
{
    internal static async Task StartAndOpenAsync(
        DevicePreviewModel device,
        Func<Task<bool>> start,
        Func<bool> canPresent,
        Func<Task> open)
    {
        var powerRevision = device.PowerOperationRevision;
        var liveRevision = device.LiveSessionRevision;
        // The start must raise the power revision by exactly one and leave the live session
        // revision unchanged. Any other change, a viewer that is already open, or a session that
        // can't be reused skips the open.
        if (!await start() || !canPresent() || device.PowerOperationRevision != powerRevision + 1
            || device.LiveSessionRevision != liveRevision || device.IsDetachedViewerOpen
            || !device.CanReuseAcceptedStartSession)
            return;
        await open();
    }
}
