/*
 * Requests live-view sessions for device tiles, keeps tile sizes in step with resizes, and reacts
 * to device property changes. It also holds iOS connection state for each account and device, and
 * runs a background loop that pulls power states and account device groups.
 * StartWorkspaceSynchronization launches a loop that calls SynchronizeWorkspaceStateOnceAsync
 * every five seconds. Each pass applies newer verified power facts, reconciles groups, and then
 * expires facts older than thirty seconds. The loop and the group logic share workspacePowerFacts,
 * accountGroupRevision and several readiness flags, which StopWorkspaceSynchronization resets.
 * Session generation and per-device revisions are captured before each await and checked again
 * after it, so results from a replaced session or a superseded request are dropped.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using calveLor.Models;
using calveLor.Services;

namespace calveLor.ViewModels;

public sealed partial class MainViewModel : BaseViewModel
{
    private async Task RequestDeviceLiveViewAsync(DevicePreviewModel device, bool attachToTile)
    {
        // Both values are captured before any await. A later mismatch means the session or this
        // device's live session was replaced, and the result is then discarded.
        var generation = sessionGeneration;
        var revision = device.LiveSessionRevision;
        // Because && binds tighter than ||, the last clause is (attachToTile &&
        // IsDetachedViewerOpen). A detached viewer only blocks requests that would attach to the
        // tile.
        if (!IsCurrentDevice(device, generation) ||
            !device.CanRequestLiveSession ||
            attachToTile && device.IsDetachedViewerOpen)
        {
            return;
        }

        // Only devices reporting power control version 1 or higher get their start marked accepted
        // on success. Older devices get an unconfirmed notice instead.
        var verifiedPowerResponse = device.Capabilities.PowerControlVersion >= 1;
        var requestSubmitted = false;
        var rejected = false;
        long? powerToken = null;
        // The existing poll is remembered before it is cancelled, so it can be resumed if the
        // provider rejects the request outright.
        powerStatusPolls.TryGetValue(device, out var previousPoll);
        CancelPowerStatusPoll(device, false);
        device.SetPowerStatusError(string.Empty);
        if (!device.IsIOS)
        {
            // Non-iOS devices need a power token. A null token means no power action was started,
            // so the method leaves before the try block and its finally cleanup.
            powerToken = device.BeginPowerAction("enter");
            if (powerToken is null)
            {
                return;
            }
        }

        // This revision is passed to every status message helper together with the generation,
        // tying those messages to this operation.
        var messagePowerRevision = device.PowerOperationRevision;
        device.SetSessionRequestPending(true);

        try
        {
            BeginBusyOperation(generation);
            device.IsLiveLoading = true;
            device.LiveStateText = "正在拉取真实云机画面...";
            if (device.IsIOS)
            {
                StatusMessage = $"正在拉取 {device.DisplayName} 的真实云机画面...";
            }
            else
            {
                BeginPowerStatusMessage(device, generation, messagePowerRevision, $"正在拉取 {device.DisplayName} 的真实云机画面...");
            }
            // The flag is set before the await, so the finally block starts a power poll even when
            // the call fails with an unknown outcome, or when the result is dropped at the
            // stale-session return below.
            requestSubmitted = true;
            // The predicate repeats the staleness test so EnterViewerSessionAsync can evaluate it
            // while it runs. The same test is made again once the call returns.
            var result = await EnterViewerSessionAsync(device, () =>
                IsCurrentDevice(device, generation) &&
                device.CanEnterSession &&
                device.LiveSessionRevision == revision);
            if (!IsCurrentDevice(device, generation) ||
                !device.CanEnterSession ||
                device.LiveSessionRevision != revision)
            {
                return;
            }
            var uri = new Uri(result.Url);
            // Any queued resize is dropped and the measured viewport is zeroed, so the new session
            // starts from fresh measurements instead of the previous session's size.
            pendingTileResize.Remove(device);
            device.MeasuredViewportWidth = 0;
            device.MeasuredViewportHeight = 0;
            device.RawLiveViewUri = uri;
            device.AcceptFreshSession();
            // Only a tile attach builds a tile URI. Otherwise the tile gets no URI, but the raw
            // URI is still stored on the device.
            device.LiveViewUri = attachToTile ? BuildTileLiveViewUri(device, uri) : null;
            device.LiveStateText = "已获取连接地址";
            if (!device.IsIOS)
            {
                if (verifiedPowerResponse)
                {
                    device.MarkStartAccepted();
                }
                else
                {
                    device.PowerStateNotice = "操作结果未确认";
                }
                RefreshVisibleDevices();
            }

            if (attachToTile)
            {
                // The focused pane switches to the new URI only when it shows the same device,
                // matched by system id.
                if (FocusedDevice?.SystemDeviceId == device.SystemDeviceId)
                {
                    FocusWebViewUri = uri;
                }
            }

            if (device.IsIOS)
            {
                StatusMessage = $"{device.DisplayName} 已获取连接地址。";
            }
            else
            {
                FinishPowerStatusMessage(device, generation, messagePowerRevision, "");
            }
        }
        catch (Exception ex)
        {
            // A failure from a stale session or a superseded request changes nothing.
            if (!IsCurrentDevice(device, generation) || device.LiveSessionRevision != revision)
            {
                return;
            }

            // A power failure with a known outcome means the request was not carried out. The
            // action is rejected, and the rejected flag makes the finally block resume the
            // previous poll instead of starting a new one. Every other exception is treated as an
            // unknown outcome.
            if (powerToken is long token && ex is DevicePowerRequestException powerFailure && !powerFailure.OutcomeUnknown)
            {
                rejected = true;
                device.RejectPowerAction(token);
                FinishPowerStatusMessage(device, generation, messagePowerRevision, "连接未执行，请稍后再试。");
                return;
            }

            device.LiveViewUri = null;
            device.RawLiveViewUri = null;
            device.LiveStateText = $"拉取失败：{TrimError(ex.Message)}";

            if (!device.IsIOS)
            {
                device.PowerStateNotice = "操作结果未确认";
                device.SetPowerOutcomeNotice("连接结果未确认");
                // On non-iOS devices this replaces the failure text set just above, because the
                // power side may still have acted.
                device.LiveStateText = "连接结果未确认";
            }

            if (FocusedDevice?.SystemDeviceId == device.SystemDeviceId)
            {
                FocusWebViewUri = null;
            }

            if (device.IsIOS)
            {
                StatusMessage = $"{device.DisplayName} 拉取画面失败：{TrimError(ex.Message)}";
            }
            else
            {
                UpdatePowerStatusMessage(device, generation, messagePowerRevision, "连接结果未确认，正在后台同步。");
            }
        }
        finally
        {
            // The pending flag and the power token are always released. Busy state is ended only
            // while the session is still current, matching the BeginBusyOperation made for that
            // generation.
            device.SetSessionRequestPending(false);
            if (powerToken is long token)
            {
                device.EndPowerAction(token);
            }
            if (IsCurrentSession(generation))
            {
                device.IsLiveLoading = false;
                EndBusyOperation(generation);
            }
            // There are three outcomes: a submitted request that was not rejected polls toward
            // "online" for the "enter" action, a rejected one resumes the earlier poll, and a
            // failure before submission does neither.
            if (requestSubmitted && !rejected)
            {
                StartPowerStatusPoll(device, generation, "online", "enter");
            }
            else if (rejected)
            {
                ResumePowerStatusPoll(device, generation, previousPoll);
            }
        }
    }

    /// <summary>
    /// An empty owned-id set matches every device. Otherwise a device matches by owned id, or by a
    /// binding account equal to the trimmed login, ignoring case.
    /// </summary>
    private bool MatchesMine(DevicePreviewModel item)
        => ownedDeviceIds.Count == 0 ||
           ownedDeviceIds.Contains(item.SystemDeviceId) ||
           (!string.IsNullOrWhiteSpace(LoginAccount) &&
            string.Equals(item.BindingAccount, LoginAccount.Trim(), StringComparison.OrdinalIgnoreCase));

    private void ScheduleVisibleLiveViewRefresh()
    {
        // Each call cancels the previous timer, so only the last of a burst of resize events
        // survives the delay and reloads the resized tiles.
        liveResizeDebounceSource?.Cancel();
        // The old source is disposed after it is cancelled, and its pending delay task is
        // discarded. Only the newest token can reach the refresh.
        liveResizeDebounceSource?.Dispose();
        liveResizeDebounceSource = new CancellationTokenSource();
        _ = RefreshVisibleLiveViewsAfterDelayAsync(liveResizeDebounceSource.Token);
    }

    private void RefreshVisibleLiveViews()
    {
        foreach (var device in visibleDevices)
        {
            // pendingTileResize.Remove both tests and dequeues, so each queued device is rebuilt
            // once. Devices that are iOS, detached, inactive or have no raw URI are skipped and
            // left in the queue.
            if (device.IsIOS || device.IsDetachedViewerOpen || !device.TileLiveActive ||
                device.RawLiveViewUri is null || !pendingTileResize.Remove(device))
            {
                continue;
            }

            device.MeasuredViewportWidth = 0;
            device.MeasuredViewportHeight = 0;
            ApplyCardHeight(device);
            // Clearing first makes the next assignment a change from null, even when the rebuilt
            // URI equals the previous one.
            device.LiveViewUri = null;
            device.LiveViewUri = BrateBexLiveViewUriBuilder.BuildTileUri(device.RawLiveViewUri, device.RequestedPhoneContentWidth);
        }
        RefreshDeviceWallItemMetrics();
    }

    private void ApplyCardHeight(DevicePreviewModel device)
    {
        // The card is the phone viewport plus 42 units, e.g. a 528-unit viewport gives a 570-unit
        // card.
        device.CardHeight = device.PhoneViewportHeight + 42;
    }

    private void RefreshDeviceWallItemMetrics()
    {
        // An empty wall falls back to fixed 174 by 570 cells.
        if (visibleDevices.Count == 0)
        {
            DeviceWallItemWidth = 174;
            DeviceWallItemHeight = 570;
            return;
        }

        // The cell fits the largest card plus 6 on each axis, e.g. card widths 168 and 200 give a
        // 206-wide cell.
        DeviceWallItemWidth = visibleDevices.Max(item => item.RenderCardWidth + 6);
        DeviceWallItemHeight = visibleDevices.Max(item => item.CardHeight + 6);
    }

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new provider id invalidates any line quality check running against the old one.
        if (sender is DevicePreviewModel reprovisionedDevice &&
            e.PropertyName == nameof(DevicePreviewModel.ProviderDeviceId))
        {
            CancelLineQualityCheck(reprovisionedDevice);
        }
        if (sender is DevicePreviewModel lostControl &&
            e.PropertyName == nameof(DevicePreviewModel.CanControl) &&
            !lostControl.CanControl)
        {
            CancelLineQualityCheck(lostControl);
        }
        // Losing control or session entry clears this device's status message, stops its power
        // poll and cancels any in-flight power status read.
        if (sender is DevicePreviewModel unavailableFeed &&
            e.PropertyName is nameof(DevicePreviewModel.CanControl) or nameof(DevicePreviewModel.CanEnterSession) &&
            (!unavailableFeed.CanControl || !unavailableFeed.CanEnterSession))
        {
            ClearPowerStatusMessageForDevice(unavailableFeed);
            CancelPowerStatusPoll(unavailableFeed, false);
            if (powerStatusReadCancellations.TryGetValue(unavailableFeed, out var cancellation))
            {
                cancellation.Cancel();
            }
        }
        // Closing the detached viewer drops its lease, its pending iOS session request and any
        // pending tile restore.
        if (sender is DevicePreviewModel closedViewer &&
            e.PropertyName == nameof(DevicePreviewModel.IsDetachedViewerOpen) &&
            !closedViewer.IsDetachedViewerOpen)
        {
            detachedViewerLeases.Remove(closedViewer);
            detachedIOSSessionRequests.Remove(closedViewer);
            pendingTileRestore.Remove(closedViewer);
        }

        if (e.PropertyName == nameof(DevicePreviewModel.IsSelected))
        {
            RefreshAggregateState();
        }

        if (e.PropertyName == nameof(DevicePreviewModel.IsKnownOnline))
        {
            // The "all" filter regroups the owned devices directly. Other filters rebuild the
            // visible list, which depends on the online state.
            if (activeConnectionFilterKey == "all")
            {
                RefreshDeviceGroups(devices.Where(MatchesMine).ToList());
                RefreshAggregateState();
            }
            else
            {
                RefreshVisibleDevices();
            }
        }

        if (e.PropertyName == nameof(DevicePreviewModel.IsOnline) ||
            e.PropertyName == nameof(DevicePreviewModel.CanControl) ||
            e.PropertyName == nameof(DevicePreviewModel.LiveViewUri) ||
            e.PropertyName == nameof(DevicePreviewModel.RawLiveViewUri) ||
            e.PropertyName == nameof(DevicePreviewModel.IsLiveLoading) ||
            e.PropertyName == nameof(DevicePreviewModel.IsCheckingPowerState) ||
            e.PropertyName == nameof(DevicePreviewModel.IsPowerStatusPolling) ||
            e.PropertyName == nameof(DevicePreviewModel.TileLiveActive) ||
            e.PropertyName == nameof(DevicePreviewModel.IsPowerBusy) ||
            e.PropertyName == nameof(DevicePreviewModel.HasUnknownPowerState) ||
            e.PropertyName == nameof(DevicePreviewModel.IsStartAccepted) ||
            e.PropertyName == nameof(DevicePreviewModel.NeedsPowerStateConfirmation) ||
            e.PropertyName == nameof(DevicePreviewModel.IsDetachedViewerOpen))
        {
            // Each of these properties affects whether device commands are available, so their
            // enabled state is recomputed.
            NotifyDeviceControlCommandState();
        }
    }

    private static string ToActionCaption(string action)
    {
        // Action keys map to display captions. Unknown keys are shown as they are.
        return action switch
        {
            "freeze" => "冻结",
            "unfreeze" => "解冻",
            "enable" => "上架",
            "disable" => "下架",
            "delete" => "删除",
            _ => action
        };
    }

    private static string TrimError(string message)
    {
        // A blank message gets a fallback text.
        if (string.IsNullOrWhiteSpace(message))
        {
            return "未知错误";
        }

        // Line breaks become spaces so the message fits on one status line. "a\r\nb" becomes "a
        // b" with two spaces.
        return message.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Joins the API base URL and the upper-cased, trimmed login with a newline, so the same login
    /// on different servers gets separate stored records.
    /// </summary>
    private string IOSConnectionAccountScope =>
        ClientEnvironment.ApiBaseUrl + "\n" + LoginAccount.Trim().ToUpperInvariant();

    private void ReleaseIOSConnections(bool forgetSaved)
    {
        // Every in-memory connection is disposed and the cache emptied. Persisted records are
        // cleared only when forgetSaved is set, a store exists and a login is present.
        foreach (var connection in iosConnections.Values)
        {
            connection.Dispose();
        }
        iosConnections.Clear();
        if (forgetSaved &&
            iosConnectionStore is not null &&
            !string.IsNullOrWhiteSpace(LoginAccount))
        {
            iosConnectionStore.ClearAccount(IOSConnectionAccountScope);
        }
    }

    internal void ForgetSavedIOSConnections()
    {
        try
        {
            ReleaseIOSConnections(forgetSaved: true);
        }
        catch (IOException)
        {
            // The IOException is rethrown after the status is set, so the caller does not go on as
            // if the records had been cleared.
            StatusMessage = "本机连接记录未能清除，尚未退出账号。请关闭重复客户端、检查存储权限后重试。";
            throw;
        }
    }

    private IOSConnectionState GetIOSConnectionState(DevicePreviewModel device)
    {
        // The cache key uses the upper-cased login and device id. The store scope also includes
        // the API base URL.
        var account = LoginAccount.Trim().ToUpperInvariant();
        var id = device.SystemDeviceId.ToUpperInvariant();
        if (iosConnections.TryGetValue((account, id), out var state))
        {
            return state;
        }

        // Without a store, the state lives only in memory and is cached.
        if (iosConnectionStore is null)
        {
            state = new IOSConnectionState();
            iosConnections[(account, id)] = state;
            return state;
        }

        IOSConnectionStore.Lease? lease = null;
        try
        {
            // The state takes the lease's current data, plus the lease's write and dispose
            // callbacks, so it saves and releases through the lease.
            lease = iosConnectionStore.Open(IOSConnectionAccountScope, id);
            state = new IOSConnectionState(
                lease.Read(),
                lease.Write,
                lease.Dispose);
        }
        catch (Exception ex)
        {
            // If the lease was opened but the state could not be built, the lease is released
            // before the error is wrapped. Nothing is cached, so the next call tries again.
            lease?.Dispose();
            throw new InvalidOperationException(
                "本机连接记录暂不可用，请关闭重复客户端并检查本地存储；原连接和采集保持不变。", ex);
        }
        iosConnections[(account, id)] = state;
        return state;
    }

    internal IOSViewerBridge CreateIOSViewerBridge(DevicePreviewModel device, Uri trustedUri)
        => GetIOSConnectionState(device).CreateViewerBridge(trustedUri);

    public Func<DevicePreviewModel, Task<bool>>? ConfirmIOSConnectionTakeoverAsync { get; set; }

    public string GroupSyncNotice => groupSyncNotice;

    /// <summary>
    /// Stores the text and raises the change notification for the read-only property.
    /// </summary>
    private void SetGroupSyncNotice(string text)
    {
        groupSyncNotice = text;
        OnPropertyChanged(nameof(GroupSyncNotice));
    }

    private void StopWorkspaceSynchronization()
    {
        // Cancels the running loop and resets every flag and counter, so the next start probes
        // server support and group state from scratch.
        workspaceSyncCancellation?.Cancel();
        workspaceSyncCancellation?.Dispose();
        workspaceSyncCancellation = null;
        workspacePowerFacts.Clear();
        workspaceSyncUnsupported = false;
        legacyPowerUnsupported = false;
        accountGroupsReady = false;
        localGroupMigrationBlocked = false;
        accountGroupsSaving = false;
        accountGroupRevision = 0;
        fallbackPowerIndex = 0;
        SetGroupSyncNotice(string.Empty);
    }

    private void StartWorkspaceSynchronization(long generation)
    {
        // Requires automatic synchronization and a current session.
        if (!automaticWorkspaceSynchronization || !IsCurrentSession(generation))
        {
            return;
        }

        // A live, uncancelled token source means a loop is already running, so only one loop runs
        // at a time.
        if (workspaceSyncCancellation is not null && !workspaceSyncCancellation.IsCancellationRequested)
        {
            return;
        }

        workspaceSyncCancellation = new CancellationTokenSource();
        SetGroupSyncNotice("正在同步账号分组…");
        // Eligible devices with no recorded fact have their power observation expired, so their
        // state is not shown as confirmed before the first pass.
        foreach (var device in devices.Where(CanApplyWorkspacePower))
        {
            if (!workspacePowerFacts.ContainsKey(device))
            {
                device.ExpirePowerObservation();
            }
        }
        workspaceSyncTask = RunWorkspaceSynchronizationAsync(generation, workspaceSyncCancellation.Token);
    }

    private async Task RunWorkspaceSynchronizationAsync(
        long generation,
        CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && IsCurrentSession(generation))
            {
                await SynchronizeWorkspaceStateOnceAsync(generation, token);
                // The delay follows powerStatusTimeProvider. Cancellation is swallowed only when
                // this loop's own token was cancelled, and any other exception ends
                // workspaceSyncTask.
                await Task.Delay(TimeSpan.FromSeconds(5), powerStatusTimeProvider, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    internal async Task SynchronizeWorkspaceStateOnceAsync(long generation, CancellationToken token)
    {
        // WaitAsync(0) does not queue. If another pass holds the gate, this pass is skipped. A
        // cancelled token throws here, before the gate is taken, so the finally block never
        // releases a gate it does not hold.
        if (!IsCurrentSession(generation) || !IsAuthenticated ||
            !await workspaceSyncGate.WaitAsync(0, token))
        {
            return;
        }

        // Each eligible device's power revision is snapshotted. A fact is applied only if the
        // revision is unchanged, meaning no power operation started during the request.
        var account = authenticatedAccount;
        var eligible = devices.Where(CanApplyWorkspacePower)
            .ToDictionary(d => d, d => d.PowerOperationRevision);
        // An eight-second timeout is linked with the caller's token. A timeout alone is not caught
        // as a cancellation below, so it falls into the generic failure handler.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8), powerStatusTimeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
        try
        {
            if (workspaceSyncUnsupported)
            {
                if (legacyPowerUnsupported)
                {
                    return;
                }

                // The fallback reads at most four devices per pass in round-robin order. With 10
                // devices the passes read 0–3, then 4–7, then 8, 9, 0, 1. With no devices the loop
                // body never runs, so the modulo never divides by zero.
                var fallback = eligible.Keys.ToArray();
                var offset = fallbackPowerIndex;
                fallbackPowerIndex += Math.Min(4, fallback.Length);
                for (var i = 0; i < Math.Min(4, fallback.Length); i++)
                {
                    var device = fallback[(offset + i) % fallback.Length];
                    try
                    {
                        // WaitAsync on the linked token ends the wait at the timeout even if the
                        // request itself does not stop.
                        var fact = await apiClient.GetDevicePowerStatusAsync(account, device.SystemDeviceId, linked.Token)
                            .WaitAsync(linked.Token);
                        if (IsWorkspaceCurrent(generation, account) &&
                            eligible[device] == device.PowerOperationRevision &&
                            CanApplyWorkspacePower(device))
                        {
                            ApplyWorkspacePower(device, fact);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the whole pass stops instead of moving to
                        // the next device.
                        throw;
                    }
                    catch (DevicePowerStatusException legacyStatus) when (
                        legacyStatus.Code == "DEVICE_POWER_STATUS_UNSUPPORTED")
                    {
                        // An unsupported legacy endpoint stops all fallback reads until
                        // StopWorkspaceSynchronization resets the flag.
                        legacyPowerUnsupported = true;
                        return;
                    }
                    catch
                    {
                        // A read failure is not a provider fact.
                    }
                }

                return;
            }

            // A single request returns both the power states and the account groups.
            var state = await apiClient.SyncWorkspaceStateAsync(account, linked.Token).WaitAsync(linked.Token);
            if (!IsWorkspaceCurrent(generation, account) || linked.IsCancellationRequested)
            {
                return;
            }

            foreach (var fact in state.PowerStates)
            {
                // Facts are matched to eligible devices by system id, ignoring case. Facts for
                // other devices are ignored.
                var device = eligible.Keys.FirstOrDefault(d =>
                    string.Equals(d.SystemDeviceId, fact.SystemDeviceId, StringComparison.OrdinalIgnoreCase));
                if (device is not null &&
                    eligible[device] == device.PowerOperationRevision &&
                    CanApplyWorkspacePower(device))
                {
                    ApplyWorkspacePower(device, fact);
                }
            }

            // Group reconciliation is skipped while a local save is in flight.
            if (!accountGroupsSaving)
            {
                await ReconcileAccountGroupsAsync(state.Groups, generation, account, linked.Token);
            }
        }
        catch (WorkspaceSyncException ex) when (ex.Code == "WORKSPACE_SYNC_UNSUPPORTED")
        {
            // From the next pass on, reads go through the per-device fallback. Groups are marked
            // ready so local editing is allowed, because CanEditAccountGroups checks that flag.
            if (IsWorkspaceCurrent(generation, account))
            {
                workspaceSyncUnsupported = true;
                accountGroupsReady = true;
                SetGroupSyncNotice("分组仅保存在本机，服务端暂不支持同步");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
            // For any other failure, including a timeout, the notice is shown only if groups never
            // synced. Unchanged eligible devices are flagged as not synced.
            if (IsWorkspaceCurrent(generation, account))
            {
                if (!accountGroupsReady) SetGroupSyncNotice("账号分组暂未同步，稍后自动重试");
                foreach (var device in eligible.Keys)
                {
                    if (eligible[device] == device.PowerOperationRevision && CanApplyWorkspacePower(device))
                    {
                        device.SetPowerStatusError("状态暂未同步");
                    }
                }
            }
        }
        finally
        {
            // Expiry and refresh run only for the current account and session, but the gate is
            // released in every case.
            if (IsWorkspaceCurrent(generation, account))
            {
                ExpireWorkspacePowerFacts();
                RefreshVisibleDevices();
            }
            workspaceSyncGate.Release();
        }
    }

    private bool IsWorkspaceCurrent(long generation, string account)
        => IsCurrentSession(generation) && IsAuthenticated &&
           string.Equals(authenticatedAccount, account, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Devices with foreground power activity are excluded: a power action, a pending session
    /// request, a status poll or an active status query. The background pass does not override
    /// them.
    /// </summary>
    private bool CanApplyWorkspacePower(DevicePreviewModel device)
        => !device.IsIOS && device.CanControl && devices.Contains(device) &&
           !device.IsPowerBusy && !device.IsSessionRequestPending &&
           !powerStatusPolls.ContainsKey(device) &&
           !activePowerStatusQueries.Contains(device);

    private void ApplyWorkspacePower(
        DevicePreviewModel device,
        DevicePowerStatusResult fact)
    {
        // An unverified fact only flags the device and is never recorded.
        if (!fact.Verified)
        {
            device.SetPowerStatusError("状态暂未同步");
            return;
        }

        // The source string must match, CheckedAt must be positive, and PowerState must agree with
        // ProviderStatus. For example, status 2 must come with "offline", and any mismatch is
        // dropped.
        if (fact.Source != "bratebex_phone_status" || fact.CheckedAt <= 0 ||
            fact.PowerState != (fact.ProviderStatus switch
            {
                0 => "online",
                1 => "starting",
                2 => "offline",
                3 => "expired",
                _ => "unknown"
            }))
        {
            return;
        }

        // Only facts checked strictly later than the recorded one are applied, so a repeated or
        // older reading does not re-apply state.
        if (workspacePowerFacts.TryGetValue(device, out var previous) &&
            fact.CheckedAt <= previous.CheckedAt)
        {
            return;
        }

        // Stores the provider's check time for ordering and the local observation time for the
        // thirty-second expiry.
        workspacePowerFacts[device] = (fact.CheckedAt, powerStatusTimeProvider.GetUtcNow());
        device.ApplyVerifiedPowerState(fact.PowerState, true);
    }

    private void RecordForegroundPowerFact(DevicePreviewModel device, DevicePowerStatusResult fact)
    {
        if (!automaticWorkspaceSynchronization)
        {
            return;
        }

        // Foreground results are recorded but not applied here. Background facts that are older or
        // equal are then skipped, and the expiry clock restarts.
        if (!workspacePowerFacts.TryGetValue(device, out var previous) || fact.CheckedAt > previous.CheckedAt)
        {
            workspacePowerFacts[device] = (fact.CheckedAt, powerStatusTimeProvider.GetUtcNow());
        }
    }

    private void ExpireWorkspacePowerFacts()
    {
        var now = powerStatusTimeProvider.GetUtcNow();
        // Facts for devices no longer in the list are pruned first.
        foreach (var removed in workspacePowerFacts.Keys.Where(d => !devices.Contains(d)).ToArray())
            workspacePowerFacts.Remove(removed);
        foreach (var device in devices.Where(CanApplyWorkspacePower))
        {
            // An eligible device with no fact, or one observed 30 seconds or more ago, has its
            // observation expired, e.g. a fact observed exactly 30 s ago expires.
            if (!workspacePowerFacts.TryGetValue(device, out var saved) || now - saved.ObservedAt >= TimeSpan.FromSeconds(30))
            {
                device.ExpirePowerObservation();
            }
        }
    }

    private async Task ReconcileAccountGroupsAsync(
        AccountDeviceGroups groups,
        long generation,
        string account,
        CancellationToken token)
    {
        // A server revision older than the adopted one is ignored.
        if (groups.Revision < accountGroupRevision) return;
        if (!groups.Initialized)
        {
            var localExport = deviceGroupStore.Export(groups.Revision, ownedDeviceIds);
            // Migration is blocked when it was blocked before, when there are more than 100 names,
            // or when any name fails validation or contains control characters. Groups are still
            // marked ready so local editing continues.
            if (localGroupMigrationBlocked ||
                localExport.Names.Count > 100 ||
                localExport.Names.Any(name => ValidateDeviceGroupName(name) is not null || name.Any(char.IsControl)))
            {
                localGroupMigrationBlocked = true;
                accountGroupRevision = groups.Revision;
                accountGroupsReady = true;
                SetGroupSyncNotice("本机分组尚未上传；请调整分组后重试，现有分组已保留");
                return;
            }
            // With nothing local to upload, the server's empty state is accepted at its revision.
            if (localExport.Names.Count == 0 && localExport.Assignments.Count == 0)
            {
                accountGroupRevision = groups.Revision;
                accountGroupsReady = true;
                SetGroupSyncNotice("账号尚无分组，新增后自动同步");
                return;
            }
            // A local recovery copy must exist before uploading. If it cannot be made, the
            // exception is handled by the pass's generic failure handler.
            if (!deviceGroupStore.PreserveLocalRecovery()) throw new WorkspaceSyncException("GROUP_RECOVERY_UNAVAILABLE");
            try
            {
                groups = await apiClient.SaveDeviceGroupsAsync(account, localExport, token).WaitAsync(token);
            }
            catch (WorkspaceSyncException ex) when (ex.Code == "GROUP_REVISION_CONFLICT")
            {
                // On a revision conflict, the current server groups are fetched instead and go
                // through the same checks below.
                groups = (await apiClient.SyncWorkspaceStateAsync(account, token).WaitAsync(token)).Groups;
            }
            catch
            {
                if (IsWorkspaceCurrent(generation, account))
                {
                    // Any other upload failure blocks migration, so an upload whose outcome is
                    // unknown is never resubmitted automatically.
                    localGroupMigrationBlocked = true;
                    accountGroupsReady = true;
                    accountGroupRevision = groups.Revision;
                    SetGroupSyncNotice("本机分组上传未确认，已保留；不会自动重复提交");
                }
                return;
            }
            // Adoption needs a current session and server groups that are now initialized.
            // Otherwise a later pass tries again.
            if (!IsWorkspaceCurrent(generation, account) || token.IsCancellationRequested || !groups.Initialized) return;
        }

        AdoptAccountGroups(groups);
    }

    private bool AdoptAccountGroups(AccountDeviceGroups groups)
    {
        if (groups.Revision < accountGroupRevision || !groups.Initialized) return false;
        // Local groups not yet confirmed by the server get a recovery copy before being replaced.
        // If the copy fails, the replacement is refused.
        if (!accountGroupsReady || localGroupMigrationBlocked)
        {
            if (!deviceGroupStore.PreserveLocalRecovery())
            {
                SetGroupSyncNotice("本机恢复副本保存失败，分组暂未替换");
                return false;
            }
        }
        accountGroupRevision = groups.Revision;
        accountGroupsReady = true;
        localGroupMigrationBlocked = false;
        deviceGroupStore.ApplyServer(groups, ownedDeviceIds);
        // Each device's custom group is reloaded from the server-applied store.
        foreach (var device in devices) device.CustomGroupName = deviceGroupStore.GetAssignment(device.SystemDeviceId);
        SetGroupSyncNotice("账号分组已同步");
        RefreshVisibleDevices();
        return true;
    }

    private bool CanEditAccountGroups()
    {
        // Without automatic synchronization, editing is always allowed. Otherwise groups must be
        // synced and no save may be in flight, and the status message says which condition failed.
        if (!automaticWorkspaceSynchronization) return true;
        if (!accountGroupsReady || accountGroupsSaving)
        {
            StatusMessage = accountGroupsSaving ? "分组正在保存，请稍候。" : "请等待账号分组同步后再修改。";
            return false;
        }
        return true;
    }

    private void QueueAccountGroupSave()
    {
        if (!automaticWorkspaceSynchronization || workspaceSyncUnsupported) return;
        // The saving flag is set before the save starts, which blocks edits and background
        // reconciliation. The generation, the account and an export at the current revision are
        // captured at queue time.
        accountGroupsSaving = true;
        SetGroupSyncNotice("正在保存账号分组…");
        _ = SaveAccountGroupsAsync(sessionGeneration, authenticatedAccount, deviceGroupStore.Export(accountGroupRevision, ownedDeviceIds));
    }
}
