/*
 * Holds the main view model's helper types for power-status polling, line-quality checks, detached
 * viewers and iOS session requests, plus three async flows. Saving account device groups adopts
 * the server's reply only while the workspace generation and account still match, and re-reads the
 * workspace once whenever groups end up not ready. A delayed refresh hands live-view work back to
 * the dispatcher queue. Entering a viewer goes straight in for non-iOS devices; iOS goes through a
 * per-device connection state that can ask the page before resending a request as a takeover.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using calveLor.Models;
using calveLor.Services;

namespace calveLor.ViewModels
{
    public sealed partial class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// State for one power-status poll; Outcome starts as Pending and is the only member that
        /// can change after construction.
        /// </summary>
        private sealed class PowerStatusPoll
        {
            public PowerStatusPoll(
                long generation,
                long powerRevision,
                string target,
                string operation,
                int recoveryAttempt)
            {
                Generation = generation;
                PowerRevision = powerRevision;
                Target = target;
                Operation = operation;
                RecoveryAttempt = recoveryAttempt;
                Cancellation = new CancellationTokenSource();
                // RunContinuationsAsynchronously keeps code awaiting Completion from running
                // inline on whichever thread sets the result.
                Completion = new TaskCompletionSource<ViewerPowerOutcome>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                Outcome = ViewerPowerOutcome.Pending;
            }

            public long Generation { get; }
            public long PowerRevision { get; }
            public string Target { get; }
            public string Operation { get; }
            public int RecoveryAttempt { get; }
            public CancellationTokenSource Cancellation { get; }
            public TaskCompletionSource<ViewerPowerOutcome> Completion { get; }
            public ViewerPowerOutcome Outcome { get; set; }
        }

        /// <summary>
        /// Callers are expected to have set accountGroupsSaving, since only the finally block
        /// clears it, and only for the workspace that started the save.
        /// </summary>
        private async Task SaveAccountGroupsAsync(
            long generation,
            string account,
            AccountDeviceGroups groups)
        {
            // With no workspace sync source the session token is None, so only the 8-second
            // timeout can cancel the save.
            var sessionToken = workspaceSyncCancellation?.Token ?? CancellationToken.None;
            // The timeout runs on powerStatusTimeProvider, the same clock the power-status timing
            // uses.
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromSeconds(8),
                powerStatusTimeProvider);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                sessionToken,
                timeout.Token);
            try
            {
                // WaitAsync stops the wait on cancellation even if the client call does not
                // observe the token itself.
                var saved = await apiClient.SaveDeviceGroupsAsync(account, groups, linked.Token)
                    .WaitAsync(linked.Token);
                // Re-checked after the await so a reply that arrives after a workspace switch or
                // after the timeout is discarded.
                if (IsWorkspaceCurrent(generation, account) && !linked.IsCancellationRequested)
                {
                    bool adopted = AdoptAccountGroups(saved);
                    if (!adopted)
                    {
                        // Marking groups not ready makes the finally block run a workspace sync.
                        accountGroupsReady = false;
                    }
                    StatusMessage = adopted
                        ? "账号分组已保存，其他客户端会自动同步。"
                        : "账号分组已写入服务端；本机尚未完成同步，请查看分组状态。";
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the timeout, lands here; for the current workspace it
                // blocks local group migration and leaves the finally block to re-read.
                if (IsWorkspaceCurrent(generation, account))
                {
                    bool recoveryPreserved = deviceGroupStore.PreserveLocalRecovery();
                    string message;
                    if (recoveryPreserved)
                    {
                        // A revision conflict gets its own message only when the local recovery
                        // copy was kept.
                        message = ex is WorkspaceSyncException { Code: "GROUP_REVISION_CONFLICT" }
                            ? "其他客户端刚修改了分组，正在重新读取；请确认后重新操作。"
                            : "分组保存未确认，正在重新读取；本机修改已保留恢复副本。";
                    }
                    else
                    {
                        message = "分组保存未确认；本机修改仍保留，但恢复副本保存失败，暂不替换分组。";
                    }
                    StatusMessage = message;
                    accountGroupsReady = false;
                    localGroupMigrationBlocked = true;
                    SetGroupSyncNotice("分组保存未确认，正在重新读取账号分组");
                }
            }
            finally
            {
                if (IsWorkspaceCurrent(generation, account))
                {
                    accountGroupsSaving = false;
                    if (!accountGroupsReady)
                    {
                        // Uses the session token rather than the linked one, which may already
                        // have expired.
                        await SynchronizeWorkspaceStateOnceAsync(generation, sessionToken);
                    }
                }
            }
        }

        /// <summary>
        /// Shared limits: for example, a 60-second total power-status window at a 2-second interval
        /// allows about 30 polls, each capped at 8 seconds.
        /// </summary>
        private static readonly TimeSpan LineQualityRequestTimeout = TimeSpan.FromSeconds(22);
        private static readonly TimeSpan PowerStatusInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan PowerStatusRequestTimeout = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan PowerStatusTotalTimeout = TimeSpan.FromSeconds(60);

        private sealed record PowerStatusMessageOwner(
            DevicePreviewModel Device,
            long Generation,
            long PowerRevision,
            long MessageRevision);

        private sealed record LineQualityCheck(
            long Generation,
            long Revision,
            CancellationTokenSource Cancellation);

        /// <summary>
        /// Waits 260 ms, then queues the refresh on the UI dispatcher; a cancellation during the
        /// delay ends quietly.
        /// </summary>
        private async Task RefreshVisibleLiveViewsAfterDelayAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(260), cancellationToken);
                if (!cancellationToken.IsCancellationRequested)
                    _ = dispatcherQueue.TryEnqueue(() =>
                    {
                        // Checked again because cancellation can come between queuing and running.
                        if (!cancellationToken.IsCancellationRequested)
                            RefreshVisibleLiveViews();
                    });
            }
            catch (TaskCanceledException)
            {
            }
        }
        /// <summary>
        /// Result is null when a read failed; Terminal and Stale default to false.
        /// </summary>
        private sealed record PowerStatusRead(
            DevicePowerStatusResult? Result,
            string Error = "",
            bool Terminal = false,
            bool Stale = false);
        private sealed record DetachedViewerLease(
            long Token,
            long Generation,
            bool WasTileActive);

        private sealed record DetachedIOSSessionRequest(
            long Generation,
            long Revision,
            long Lease);

        private async Task<DeviceSessionResult> EstablishAndAcceptIOSConnectionAsync(
            DevicePreviewModel device,
            IOSConnectionRequest connection,
            Func<bool> isCurrent,
            IOSConnectionState state)
        {
            // Passes a default cancellation token, so only the isCurrent check below can abandon a
            // stale acceptance.
            var accepted = await apiClient.EnterDeviceAsync(
                LoginAccount.Trim(),
                device.SystemDeviceId,
                default,
                connection);
            if (!isCurrent())
            {
                // Throwing before Accept keeps an answer for a superseded attempt out of the
                // connection state.
                throw new OperationCanceledException();
            }

            state.Accept(connection, accepted);
            return accepted;
        }

        /// <summary>
        /// The one entry into a device's live view. An iPhone sends the pending request of its
        /// connection state; when another customer window holds the device, the page is asked
        /// before the request is sent again as a takeover. Other devices enter directly.
        /// </summary>
        private async Task<DeviceSessionResult> EnterViewerSessionAsync(
            DevicePreviewModel device,
            Func<bool> isCurrent)
        {
            if (!device.IsIOS)
            {
                // Non-iOS devices send no connection request and never see the takeover prompt.
                return await apiClient.EnterDeviceAsync(LoginAccount.Trim(), device.SystemDeviceId);
            }

            // The connection state is per device and supplies the request to send through Begin or
            // ConfirmTakeover.
            var state = GetIOSConnectionState(device);
            async Task<DeviceSessionResult> SendAsync(IOSConnectionRequest connection)
            {
                try
                {
                    return await EstablishAndAcceptIOSConnectionAsync(device, connection, isCurrent, state);
                }
                catch (DevicePowerRequestException ex) when (!ex.OutcomeUnknown)
                {
                    // A confirmed rejection ends the request, so a refused takeover is never sent
                    // again unasked; an unknown outcome keeps it pending for the next attempt.
                    state.Reject(connection);
                    throw;
                }
            }

            try
            {
                return await SendAsync(state.Begin());
            }
            catch (DevicePowerRequestException ex) when (
                ex.Code == "IOS_CUSTOMER_SLOT_OCCUPIED" && ConfirmIOSConnectionTakeoverAsync is not null)
            {
                // A declined takeover rethrows the occupied-slot error; a confirmed one leaves the
                // catch and resends.
                if (!await ConfirmIOSConnectionTakeoverAsync(device))
                {
                    throw;
                }
            }
            // The takeover prompt awaited the user, so the viewer may no longer be current.
            if (!isCurrent())
            {
                throw new OperationCanceledException();
            }
            // The takeover request goes through SendAsync too, so its confirmed rejection also
            // clears the pending request.
            return await SendAsync(state.ConfirmTakeover());
        }
    }
}
