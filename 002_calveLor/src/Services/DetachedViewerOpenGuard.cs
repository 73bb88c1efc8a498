/*
 * Confirms that a device still has the power revision it had when the viewer was requested, has a
 * live URI, has no pending power change, and can request or reuse a live session.
 */
using calveLor.Models;

namespace calveLor.Services;

internal static class DetachedViewerOpenGuard
{
    internal static bool IsCurrent(DevicePreviewModel device, long powerRevision)
    {
        return device.PowerOperationRevision == powerRevision
            && device.RawLiveViewUri is not null
            && device.CanEnterSession
            && !device.PowerTogglePending
            && !device.RequiresFreshSession
            && (device.CanRequestLiveSession || device.CanReuseAcceptedStartSession);
    }
}
