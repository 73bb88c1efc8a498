/*
 * Device commands for the main view model: refreshing the account's device list and merging it
 * into the existing tile models, focusing and opening live views, reconnecting, handing URIs to
 * detached viewers, and starting or restarting devices. Each async operation captures
 * `sessionGeneration` before its first await. After every await it re-checks that value through
 * `IsCurrentSession`/`IsCurrentDevice`, often together with the device's `LiveSessionRevision`, so
 * results from a replaced session or live session are dropped. Busy state is bracketed by
 * `BeginBusyOperation`/`EndBusyOperation` with the same captured generation. Power actions follow
 * a fixed order: remember and cancel the current status poll, take a power token, call the API,
 * then in `finally` release the token and either start a new poll or resume the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using calveLor.Models;
using calveLor.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace calveLor.ViewModels;
public sealed partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Fetches the owned devices for the typed account and rebuilds `devices`. Models whose
    /// identity still matches are reused so bindings and subscriptions survive, and models that
    /// dropped out are torn down.
    /// </summary>
    private async Task SyncWorkspaceAsync()
    {
        // A blank account stops here before any busy state is entered, so no `EndBusyOperation` is
        // needed.
        if (string.IsNullOrWhiteSpace(LoginAccount))
        {
            StatusMessage = "请输入有效的 RalteVel 账号。";
            return;
        }

        // Snapshot of the session; if it changes while awaiting, the fetched data belongs to an
        // older login and is discarded.
        var generation = sessionGeneration;
        var normalizedAccount = LoginAccount.Trim();
        // A copy taken before the request, compared later against the live `savedRemarkRevisions`.
        // Example: revision 3 here and 4 after the await means a remark save landed in between.
        var remarkRevisionsAtRequest = new Dictionary<DevicePreviewModel, long>(savedRemarkRevisions);
        try
        {
            BeginBusyOperation(generation);
            StatusMessage = "正在刷新你的设备列表...";
            var result = await apiClient.GetUserInfoAsync(normalizedAccount);
            // Returning here still runs the `finally` block, which ends the busy operation for the
            // captured generation.
            if (!IsCurrentSession(generation))
            {
                return;
            }
            // Existing models are reused only when already signed in as the same account
            // (case-insensitive). A different account starts from an empty map so every server
            // device gets fresh wiring. `ToDictionary` throws on a repeated id, and that exception
            // would go to the catch below.
            var existingById = IsAuthenticated
                && string.Equals(authenticatedAccount, normalizedAccount, StringComparison.OrdinalIgnoreCase)
                ? devices.ToDictionary(
                    item => item.SystemDeviceId,
                    StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, DevicePreviewModel>(StringComparer.OrdinalIgnoreCase);
            var nextDevices = new List<DevicePreviewModel>();
            // The group store gets every owned id as returned, including blank ones; the filtering
            // below applies only to the displayed list.
            deviceGroupStore.SetAccount(
                normalizedAccount,
                result.OwnedDevices.Select(item => item.SystemDeviceId));
            // Rebuilt from scratch on each sync, so ids the server no longer lists lose their
            // owned status.
            ownedDeviceIds.Clear();
            foreach (var device in result.OwnedDevices)
            {
                if (!string.IsNullOrWhiteSpace(device.SystemDeviceId))
                {
                    ownedDeviceIds.Add(device.SystemDeviceId);
                }
            }
            // Blank ids are skipped, and duplicate ids collapse to the first occurrence. The list
            // is sorted by display name in the current culture, with the id as tie-breaker for
            // equal names.
            foreach (var device in result.OwnedDevices
                .Where(item => !string.IsNullOrWhiteSpace(item.SystemDeviceId))
                .DistinctBy(item => item.SystemDeviceId, StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.SystemDeviceId, StringComparer.OrdinalIgnoreCase))
            {
                // Defaults to the fresh server object; it is replaced only when a matching live
                // model exists.
                DevicePreviewModel displayDevice = device;
                // Same id alone is not enough: if `HasSameSessionIdentity` fails, the old model is
                // not in `nextDevices` and is torn down by the removal loop below.
                if (existingById.TryGetValue(device.SystemDeviceId, out var preservedDevice)
                    && preservedDevice.HasSameSessionIdentity(device))
                {
                    // True only when a remark save completed during this request; then the server
                    // list may predate the save and the local display name is kept, otherwise the
                    // server name replaces it.
                    var remarkSaveCompletedAfterRequest = savedRemarkRevisions.GetValueOrDefault(preservedDevice)
                        > remarkRevisionsAtRequest.GetValueOrDefault(preservedDevice);
                    preservedDevice.ApplyServerSnapshot(
                        device,
                        updateDisplayName: !remarkSaveCompletedAfterRequest);
                    // Keeping the existing instance means the collection, selection and any open
                    // viewer still point at the same object.
                    displayDevice = preservedDevice;
                }
                else
                {
                    // New models get live state set up and are subscribed here; the removal loop
                    // undoes the subscription when they later drop out.
                    InitializeLiveState(displayDevice);
                    displayDevice.PropertyChanged += OnDevicePropertyChanged;
                }
                // Group assignment is re-read on every sync for both reused and new models.
                displayDevice.CustomGroupName = deviceGroupStore.GetAssignment(device.SystemDeviceId);
                nextDevices.Add(displayDevice);
            }
            // Removal is by reference, so this includes models whose id survived but whose session
            // identity changed. `ToList` fixes the set before any state is touched. Each pending
            // check, status message, poll and power status read is cancelled, and control and
            // selection are revoked so stale tiles cannot issue commands.
            foreach (var removedDevice in devices.Where(item => !nextDevices.Contains(item)).ToList())
            {
                CancelLineQualityCheck(removedDevice);
                ClearPowerStatusMessageForDevice(removedDevice);
                CancelPowerStatusPoll(removedDevice);
                if (powerStatusReadCancellations.TryGetValue(removedDevice, out var cancellation))
                {
                    cancellation.Cancel();
                }
                removedDevice.PropertyChanged -= OnDevicePropertyChanged;
                removedDevice.InvalidateLiveSession();
                removedDevice.CanControl = false;
                removedDevice.IsSelected = false;
                savedRemarkRevisions.Remove(removedDevice);
            }
            // Runs after teardown, so models leaving `devices` are already unsubscribed and
            // invalidated.
            DeviceCollectionReconciler.Apply(devices, nextDevices);
            // Numbers are ensured against the reconciled collection, after the order store has
            // switched to this account.
            deviceOrderStore.SetAccount(normalizedAccount);
            deviceOrderStore.EnsureNumbers(devices.Select(item => (item.SystemDeviceId, item.DisplayName)).ToList());
            // Authentication is only marked after a successful fetch; a failure keeps the previous
            // sign-in state.
            IsAuthenticated = true;
            authenticatedAccount = normalizedAccount;
            WalletBalance = result.Balance;
            LoginAccount = normalizedAccount;
            // Local time formatted as month-day and 24-hour time with seconds.
            LastSyncTime = DateTime.Now.ToString("MM-dd HH:mm:ss");
            ActiveScope = ScopeMine;
            // The focused object may have been replaced, so it is looked up again by id using
            // exact string comparison. If a detached viewer is open, that viewer owns the stream
            // and the embedded view gets no URI; otherwise the raw URI is preferred over the tile
            // URI.
            if (FocusedDevice is not null)
            {
                FocusedDevice = devices.FirstOrDefault(item => item.SystemDeviceId == FocusedDevice.SystemDeviceId);
                FocusWebViewUri = FocusedDevice?.IsDetachedViewerOpen == true ? null : FocusedDevice?.RawLiveViewUri ?? FocusedDevice?.LiveViewUri;
            }
            // Covers both no prior focus and a focused device that vanished from the list.
            if (FocusedDevice is null)
            {
                FocusWebViewUri = null;
            }
            RefreshVisibleDevices();
            StatusMessage = "设备列表已刷新。";
            StartWorkspaceSynchronization(generation);

            // Only when power recovery is on and automatic sync is off. In that case a poll with
            // no expected state and reason "refresh" is started for each non-iOS device that can
            // refresh its power status, over a snapshot taken by `ToArray`.
            if (automaticWorkspacePowerRecovery && !automaticWorkspaceSynchronization)
            {
                foreach (var device in devices.Where(item => !item.IsIOS
                    && item.CanRefreshPowerStatus).ToArray())
                {
                    StartPowerStatusPoll(device, generation, string.Empty, "refresh");
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from an outdated session are dropped silently so they cannot overwrite the
            // new session's status.
            if (!IsCurrentSession(generation))
            {
                return;
            }
            StatusMessage = $"同步失败：{TrimError(ex.Message)}";
        }
        finally
        {
            EndBusyOperation(generation);
        }
    }

    /// <summary>
    /// Completes synchronously. It returns early for null or outdated devices, and for devices
    /// already shown in a detached viewer.
    /// </summary>
    private async Task FocusDeviceAsync(DevicePreviewModel device)
    {
        if (device is null || !IsCurrentDevice(device, sessionGeneration)
            || device.IsDetachedViewerOpen)
        {
            return;
        }
        // When there is no live view yet, switching focus clears the previous device's viewer;
        // otherwise the URI is set here.
        SetFocusedDevice(device, clearViewer: !device.HasLiveView);
        if (device.HasLiveView)
        {
            // The raw URI is preferred; the tile URI is used only when no raw one is set.
            FocusWebViewUri = device.RawLiveViewUri ?? device.LiveViewUri;
        }
        StatusMessage = string.Empty;
        // Awaiting an already completed task only gives the async signature something to await.
        await Task.CompletedTask;
    }

    private async Task OpenDeviceAsync(DevicePreviewModel device)
    {
        if (!CanOpenDevice(device))
        {
            return;
        }
        // The tile is marked active before the refresh, so the forced live view request treats the
        // tile as its consumer.
        device.TileLiveActive = true;
        await EnsureDeviceLiveViewAsync(device, forceRefresh: true);
    }

    /// <summary>
    /// Drops the current stream and requests a new one. If the attempt yields nothing, the previous
    /// stream is restored so the user is not left with a blank view.
    /// </summary>
    private async Task ReconnectDeviceLiveViewAsync(DevicePreviewModel device)
    {
        var generation = sessionGeneration;
        if (device is null || !CanReconnectDevice(device))
        {
            return;
        }
        // The old URIs and revision are saved before clearing, for the restore and staleness
        // checks below.
        var previousRawLiveViewUri = device.RawLiveViewUri;
        var previousLiveViewUri = device.LiveViewUri;
        var revision = device.LiveSessionRevision;
        // Clearing both URIs makes the bound views release the old connection before the new
        // request.
        device.LiveViewUri = null;
        device.RawLiveViewUri = null;
        device.LiveStateText = "正在重新建立 iPhone 画面连接...";
        await RequestDeviceLiveViewAsync(device, device.TileLiveActive);
        // A revision change means another operation took over the live session while awaiting, so
        // its result is left alone.
        if (!IsCurrentDevice(device, generation) || !device.CanEnterSession
            || device.LiveSessionRevision != revision)
        {
            return;
        }
        // Restoring applies only when a previous raw URI existed; with none, the device stays
        // without a stream.
        if (device.RawLiveViewUri is null && previousRawLiveViewUri is not null)
        {
            device.RawLiveViewUri = previousRawLiveViewUri;
            device.LiveViewUri = previousLiveViewUri;
            device.LiveStateText = "重连失败，保留上一条画面，可再次重试";
            NotifyDeviceControlCommandState();
        }
    }
    /// <summary>
    /// Counts every device of the account, not only the visible ones.
    /// </summary>
    public int DeviceCount => devices.Count;
    public int GetDeviceNumber(DevicePreviewModel device) => deviceOrderStore.GetNumber(device.SystemDeviceId);
    /// <summary>
    /// Ignores outdated devices, and does nothing when the order store refuses the swap.
    /// </summary>
    public void ChangeDeviceNumber(DevicePreviewModel device, int targetNumber)
    {
        if (!IsCurrentDevice(device, sessionGeneration))
        {
            return;
        }
        if (deviceOrderStore.SwapNumber(device.SystemDeviceId, targetNumber))
        {
            RefreshVisibleDevices();
            // On iOS only the wall order changes and the fixed number stays, so the message
            // differs from other devices.
            StatusMessage = device.IsIOS
                ? $"{device.HeaderDeviceBadge} 的屏幕墙排序已调整为 {targetNumber}，固定序号不变。"
                : $"{device.DisplayName} 的编号已调整为 {targetNumber}，屏幕墙已重新排序。";
        }
    }

    /// <summary>
    /// Picks the devices a batch action applies to. Example: with four visible devices of which two
    /// are selected, acting on a selected one returns both selected; acting on an unselected one
    /// returns just that device.
    /// </summary>
    public IReadOnlyList<DevicePreviewModel> GetBatchTargets(DevicePreviewModel device)
    {
        // A device not in the visible list gets an empty list, so hidden devices are never acted
        // on.
        if (!visibleDevices.Contains(device))
        {
            return Array.Empty<DevicePreviewModel>();
        }

        return device.IsSelected
            ? visibleDevices.Where(item => item.IsSelected).ToList()
            : new List<DevicePreviewModel> { device };
    }

    /// <summary>
    /// Returns the URI a detached viewer should load, or null when none can be given. Each branch
    /// that awaits re-checks session and device before answering.
    /// </summary>
    public async Task<Uri?> EnsureDetachedLiveViewAsync(DevicePreviewModel device)
    {
        var generation = sessionGeneration;
        if (!IsCurrentDevice(device, generation))
        {
            return null;
        }

        // An accepted start session is handed over as is, without a new request.
        if (device.CanReuseAcceptedStartSession)
        {
            return device.RawLiveViewUri;
        }

        if (!device.CanRequestLiveSession)
        {
            return null;
        }

        // Non-iOS devices request a fresh session only when there is no raw URI, a fresh session
        // is required, or the device is offline. The request is not attached to the tile.
        if (!device.IsIOS)
        {
            if (device.RawLiveViewUri is null || device.RequiresFreshSession || !device.IsOnline)
            {
                await RequestDeviceLiveViewAsync(device, attachToTile: false);
            }
            return IsCurrentDevice(device, generation) && device.CanEnterSession
                ? device.RawLiveViewUri
                : null;
        }

        // A session RTC URI is already usable by the viewer.
        if (IOSRemoteUri.IsSessionRtc(device.RawLiveViewUri))
        {
            return device.RawLiveViewUri;
        }
        // A launch ticket is passed through when the tile is inactive. When the tile is active it
        // is presumably consuming the ticket, so the code waits for the redirected session URI
        // instead.
        if (IOSRemoteUri.IsLaunchTicket(device.RawLiveViewUri))
        {
            if (!device.TileLiveActive)
            {
                return device.RawLiveViewUri;
            }
            var redirected = await WaitForIOSSessionRedirectAsync(device);
            return IsCurrentDevice(device, generation) && device.CanEnterSession
                ? redirected
                : null;
        }

        // Reached for iOS devices with no URI or with a URI of neither known kind.
        await RequestDeviceLiveViewAsync(device, attachToTile: false);
        return IsCurrentDevice(device, generation) && device.CanEnterSession
            ? device.RawLiveViewUri
            : null;
    }

    /// <summary>
    /// Asks for new iOS credentials for a detached viewer that holds `leaseToken`. It refuses while
    /// the tile is live, because the tile and the viewer would compete for the session.
    /// </summary>
    public async Task<Uri?> RequestFreshDetachedIOSSessionAsync(
        DevicePreviewModel device, long leaseToken)
    {
        if (!device.IsIOS || !device.CanRequestLiveSession || device.TileLiveActive
            || !IsDetachedViewerLeaseCurrent(device, leaseToken))
        {
            return null;
        }

        var generation = sessionGeneration;
        // The request record pins generation, revision and lease. Storing it per device makes any
        // earlier request for the same device stop counting as current.
        var request = new DetachedIOSSessionRequest(generation, device.LiveSessionRevision, leaseToken);
        // Kept to detect the server returning the same URI that just failed, and to restore it in
        // one error case.
        var failedUri = device.RawLiveViewUri;
        detachedIOSSessionRequests[device] = request;
        try
        {
            BeginBusyOperation(generation);
            device.IsLiveLoading = true;
            device.RawLiveViewUri = null;
            device.LiveViewUri = null;
            device.LiveStateText = "正在获取新的 iPhone 连接凭据…";
            // The callback lets `EnterViewerSessionAsync` check that this request is still
            // current.
            var result = await EnterViewerSessionAsync(
                device, () => IsCurrentDetachedIOSSessionRequest(device, request));
            if (!IsCurrentDetachedIOSSessionRequest(device, request))
            {
                return null;
            }
            // A malformed URL makes `new Uri` throw, which ends in the catch below.
            var uri = new Uri(result.Url);
            // Rejects URIs that are neither a launch ticket nor a session RTC, and any URI equal
            // to the one that just failed.
            if ((!IOSRemoteUri.IsLaunchTicket(uri) && !IOSRemoteUri.IsSessionRtc(uri))
                || uri.Equals(failedUri))
            {
                device.LiveStateText = "未能获取新的 iPhone 连接凭据，请稍后重试";
                return null;
            }
            device.LiveStateText = "已获取新的连接凭据，等待当前窗口连接";
            return uri;
        }
        catch (Exception ex)
        {
            if (IsCurrentDetachedIOSSessionRequest(device, request))
            {
                // If the server reports a request already active and the old URI was a session
                // RTC, that URI is put back so the viewer can keep using it.
                if (ex is DevicePowerRequestException { Code: "IOS_SESSION_REQUEST_ALREADY_ACTIVE" }
                    && IOSRemoteUri.IsSessionRtc(failedUri))
                {
                    device.RawLiveViewUri = failedUri;
                }
                // The exception text is shown only when the outcome is known; otherwise a generic
                // retry message is used.
                device.LiveStateText = ex is DevicePowerRequestException { OutcomeUnknown: false }
                    ? ex.Message
                    : "未能获取新的 iPhone 连接凭据，请稍后重试";
            }
            return null;
        }
        finally
        {
            // Only the request still registered clears the dictionary entry and loading state, so
            // a newer request's state is untouched. Busy state is ended in every case.
            if (detachedIOSSessionRequests.TryGetValue(device, out var activeRequest)
                && ReferenceEquals(activeRequest, request))
            {
                detachedIOSSessionRequests.Remove(device);
                if (IsCurrentDevice(device, request.Generation)
                    && device.LiveSessionRevision == request.Revision)
                {
                    device.IsLiveLoading = false;
                }
            }
            EndBusyOperation(request.Generation);
        }
    }

    /// <summary>
    /// A request stays current only while it is the registered one, its session and live revision
    /// are unchanged, its viewer lease is still valid, and the tile has not become live.
    /// </summary>
    private bool IsCurrentDetachedIOSSessionRequest(
        DevicePreviewModel device, DetachedIOSSessionRequest request)
    {
        return detachedIOSSessionRequests.TryGetValue(device, out var active)
            && ReferenceEquals(active, request)
            && IsCurrentDevice(device, request.Generation)
            && device.LiveSessionRevision == request.Revision
            && IsDetachedViewerLeaseCurrent(device, request.Lease)
            && !device.TileLiveActive;
    }

    /// <summary>
    /// Drops the pending request for the device. The loading flag is cleared only when it still
    /// belongs to the same session and revision.
    /// </summary>
    private void CancelDetachedIOSSessionRequest(DevicePreviewModel device)
    {
        if (!detachedIOSSessionRequests.Remove(device, out var request))
        {
            return;
        }
        if (IsCurrentDevice(device, request.Generation)
            && device.LiveSessionRevision == request.Revision)
        {
            device.IsLiveLoading = false;
        }
    }

    /// <summary>
    /// Waits up to `IOSSessionRedirectWaitMs` for a launch ticket to turn into a session RTC URI.
    /// Returns null if the URI changes to anything else or the wait times out.
    /// </summary>
    private static async Task<Uri?> WaitForIOSSessionRedirectAsync(DevicePreviewModel device)
    {
        var current = device.RawLiveViewUri;
        if (IOSRemoteUri.IsSessionRtc(current))
        {
            return current;
        }

        // Continuations run asynchronously, so completing from the PropertyChanged handler does
        // not resume the caller inside the event raise.
        var completion = new TaskCompletionSource<Uri?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        void PropertyHandler(object? _, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(DevicePreviewModel.RawLiveViewUri))
            {
                return;
            }
            var updated = device.RawLiveViewUri;
            if (IOSRemoteUri.IsSessionRtc(updated))
            {
                completion.TrySetResult(updated);
            }
            else if (updated is null || !IOSRemoteUri.IsLaunchTicket(updated))
            {
                completion.TrySetResult(null);
            }
        }

        // The handler is subscribed before the URI is read again, which closes the gap where a
        // change after the first read would be missed.
        device.PropertyChanged += PropertyHandler;
        try
        {
            current = device.RawLiveViewUri;
            if (IOSRemoteUri.IsSessionRtc(current))
            {
                return current;
            }
            if (current is null || !IOSRemoteUri.IsLaunchTicket(current))
            {
                return null;
            }
            // `WaitAsync` throws `TimeoutException` when the limit passes; that is turned into
            // null below.
            return await completion.Task.WaitAsync(TimeSpan.FromMilliseconds(IOSSessionRedirectWaitMs));
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // The handler always detaches, so the device does not keep the closure alive.
            device.PropertyChanged -= PropertyHandler;
        }
    }

    private async Task EnterFocusedDeviceAsync()
    {
        if (FocusedDevice is null)
        {
            StatusMessage = "请先选择一台设备。";
            return;
        }

        // A forced refresh, so entering always requests a new live view even if one exists.
        await EnsureDeviceLiveViewAsync(FocusedDevice, forceRefresh: true);
    }

    private Task RestartFocusedDeviceAsync()
    {
        return RestartDeviceAsync(FocusedDevice);
    }

    private async Task RestartDeviceAsync(DevicePreviewModel? device)
    {
        if (device is null)
        {
            return;
        }
        await RestartDeviceForViewerAsync(device);
    }

    /// <summary>
    /// True only for `Completed`; rejected, superseded and pending outcomes all read as false.
    /// </summary>
    public async Task<bool> RestartDeviceForViewerAsync(DevicePreviewModel device)
    {
        return await RestartDeviceForViewerOutcomeAsync(device)
            == ViewerPowerOutcome.Completed;
    }

    /// <summary>
    /// Restarts a device and installs the returned live URI. Unconfirmed outcomes are reported as
    /// `Pending` and left to the status poll.
    /// </summary>
    internal async Task<ViewerPowerOutcome> RestartDeviceForViewerOutcomeAsync(
        DevicePreviewModel device)
    {
        var generation = sessionGeneration;
        // Only non-iOS devices need power control version 1 or higher; iOS skips this check.
        if (IsCurrentDevice(device, generation) && !device.IsIOS
            && device.Capabilities.PowerControlVersion < 1)
        {
            StatusMessage = "服务器尚未启用安全重启，请先升级后端";
            return ViewerPowerOutcome.Rejected;
        }
        if (!CanRestartDevice(device))
        {
            return ViewerPowerOutcome.Rejected;
        }
        // The running poll is remembered before cancelling, so it can be resumed if the server
        // rejects the restart.
        powerStatusPolls.TryGetValue(device, out var previousPoll);
        CancelPowerStatusPoll(device);
        device.SetPowerStatusError(string.Empty);
        // A null token means the power action could not begin, so nothing is sent.
        var powerToken = device.BeginPowerAction("restart");
        if (!powerToken.HasValue)
        {
            return ViewerPowerOutcome.Rejected;
        }
        // Scopes status messages to this power operation, so a later action's message is not
        // overwritten.
        var messagePowerRevision = device.PowerOperationRevision;
        var revision = device.LiveSessionRevision;
        var requestSubmitted = false;
        var rejected = false;
        try
        {
            BeginBusyOperation(generation);
            BeginPowerStatusMessage(
                device,
                generation,
                messagePowerRevision,
                "正在重启 " + device.DisplayName + "...");
            device.IsLiveLoading = true;
            device.LiveStateText = "正在重启并刷新真实画面...";
            // Set before the await, so a throw after submission still counts as submitted and the
            // poll in `finally` still starts.
            requestSubmitted = true;
            var result = await apiClient.RestartDeviceAsync(LoginAccount.Trim(), device.SystemDeviceId);
            // Superseded when the session, the device's session eligibility or the live revision
            // changed while awaiting.
            if (!IsCurrentDevice(device, generation) || !device.CanEnterSession
                || device.LiveSessionRevision != revision)
            {
                return ViewerPowerOutcome.Superseded;
            }
            var uri = new Uri(result.Url);
            var tileUri = BuildTileLiveViewUri(
                device,
                uri);

            device.RawLiveViewUri = uri;
            device.AcceptFreshSession();
            // The tile receives its URI only while active and not replaced by a detached viewer.
            if (device.TileLiveActive && !device.IsDetachedViewerOpen)
            {
                device.LiveViewUri = tileUri;
            }
            device.MarkStartAccepted();
            device.LiveStateText = "正在连接画面";
            if (ReferenceEquals(FocusedDevice, device))
            {
                FocusWebViewUri = uri;
            }
            RefreshVisibleDevices();
            FinishPowerStatusMessage(device, generation, messagePowerRevision, "");
            return ViewerPowerOutcome.Completed;
        }
        catch (Exception ex)
        {
            if (!IsCurrentDevice(device, generation)
                || device.LiveSessionRevision != revision)
            {
                return ViewerPowerOutcome.Superseded;
            }
            // A known rejection rolls back the power action and, in `finally`, resumes the
            // previous poll instead of starting a new one.
            if (ex is DevicePowerRequestException powerException && !powerException.OutcomeUnknown)
            {
                rejected = true;
                device.RejectPowerAction(powerToken.Value);
                FinishPowerStatusMessage(
                    device,
                    generation,
                    messagePowerRevision,
                    "重启未执行，请稍后再试。");
                return ViewerPowerOutcome.Rejected;
            }
            // Unknown outcome: the current URIs stay in place, and the "online" poll started in
            // `finally` resolves the state.
            device.LiveStateText = "重启结果未确认";
            device.PowerStateNotice = "操作结果未确认";
            device.SetPowerOutcomeNotice("重启结果未确认");
            UpdatePowerStatusMessage(
                device,
                generation,
                messagePowerRevision,
                "重启结果未确认，正在后台同步。");
            return ViewerPowerOutcome.Pending;
        }
        finally
        {
            // Loading and busy state are cleared only for the current session. The power token is
            // released in every case.
            if (IsCurrentSession(generation))
            {
                device.IsLiveLoading = false;
                EndBusyOperation(generation);
            }
            device.EndPowerAction(powerToken.Value);
            if (requestSubmitted && !rejected)
            {
                StartPowerStatusPoll(
                    device,
                    generation,
                    "online",
                    "restart");
            }
            else if (rejected)
            {
                ResumePowerStatusPoll(device, generation, previousPoll);
            }
        }
    }

    /// <summary>
    /// Starts a non-iOS device the account controls and installs its live URI.
    /// </summary>
    internal async Task<bool> StartDeviceAsync(DevicePreviewModel? device)
    {
        var generation = sessionGeneration;
        // `CanStartDevice` is checked first only for a non-null device; a null device falls
        // through to the selection message.
        if (device is not null && !CanStartDevice(device))
        {
            return false;
        }
        if (device is null || !IsCurrentDevice(device, generation))
        {
            StatusMessage = "请先选择需要开机的设备。";
            return false;
        }
        if (device.IsIOS)
        {
            StatusMessage = "iPhone 已禁用远程开机操作。";
            return false;
        }
        if (!device.CanControl)
        {
            StatusMessage = "当前账号没有这台设备的控制权限。";
            return false;
        }

        powerStatusPolls.TryGetValue(device, out var previousPoll);
        CancelPowerStatusPoll(device);
        device.SetPowerStatusError(string.Empty);
        var powerToken = device.BeginPowerAction("start");
        if (!powerToken.HasValue)
        {
            return false;
        }
        var messagePowerRevision = device.PowerOperationRevision;
        // Older backends without verified power responses never mark the start as accepted; they
        // leave an "unconfirmed" notice even on success.
        var verifiedPowerResponse = device.Capabilities.PowerControlVersion >= 1;
        var revision = device.LiveSessionRevision;
        var requestSubmitted = false;
        var rejected = false;
        try
        {
            BeginBusyOperation(generation);
            BeginPowerStatusMessage(
                device,
                generation,
                messagePowerRevision,
                $"正在开机 {device.DisplayName}...");
            device.IsLiveLoading = true;
            device.LiveStateText = "正在开机并刷新画面...";
            requestSubmitted = true;
            var result = await apiClient.StartDeviceAsync(LoginAccount.Trim(), device.SystemDeviceId);
            if (!IsCurrentDevice(device, generation) || !device.CanEnterSession
                || device.LiveSessionRevision != revision)
            {
                return false;
            }
            var uri = new Uri(result.Url);
            var tileUri = BrateBexLiveViewUriBuilder.BuildTileUri(
                uri,
                device.RequestedPhoneContentWidth);

            device.RawLiveViewUri = uri;
            device.AcceptFreshSession();
            // Unlike restart, this sets whether the tile is active: only in screen wall mode and
            // only without a detached viewer.
            var tileActive = IsScreenWallMode && !device.IsDetachedViewerOpen;
            device.TileLiveActive = tileActive;
            device.LiveViewUri = tileActive ? tileUri : null;
            if (verifiedPowerResponse)
            {
                device.MarkStartAccepted();
            }
            else
            {
                device.PowerStateNotice = "操作结果未确认";
            }
            device.LiveStateText = tileActive ? "正在连接画面" : "连接地址已就绪";
            if (ReferenceEquals(FocusedDevice, device))
            {
                FocusWebViewUri = uri;
            }
            RefreshVisibleDevices();
            FinishPowerStatusMessage(device, generation, messagePowerRevision, "");
            return true;
        }
        catch (Exception ex)
        {
            if (!IsCurrentDevice(device, generation)
                || device.LiveSessionRevision != revision)
            {
                return false;
            }
            if (ex is DevicePowerRequestException powerException && !powerException.OutcomeUnknown)
            {
                rejected = true;
                device.RejectPowerAction(powerToken.Value);
                FinishPowerStatusMessage(
                    device,
                    generation,
                    messagePowerRevision,
                    "启动未执行，请稍后再试。");
                return false;
            }
            // Unlike restart, an unconfirmed start clears the URIs, since no usable session can be
            // assumed.
            device.RawLiveViewUri = null;
            device.LiveViewUri = null;
            device.LiveStateText = "启动结果未确认";
            device.PowerStateNotice = "操作结果未确认";
            device.SetPowerOutcomeNotice("启动结果未确认");
            if (ReferenceEquals(FocusedDevice, device))
            {
                FocusWebViewUri = null;
            }
            UpdatePowerStatusMessage(
                device,
                generation,
                messagePowerRevision,
                "启动结果未确认，正在后台同步。");
            return false;
        }
        finally
        {
            if (IsCurrentSession(generation))
            {
                device.IsLiveLoading = false;
                // Command availability is refreshed because the power action and loading state
                // just changed.
                NotifyDeviceControlCommandState();
                EndBusyOperation(generation);
            }
            device.EndPowerAction(powerToken.Value);
            if (requestSubmitted && !rejected)
            {
                StartPowerStatusPoll(
                    device,
                    generation,
                    "online",
                    "start");
            }
            else if (rejected)
            {
                ResumePowerStatusPoll(device, generation, previousPoll);
            }
        }
    }

    /// <summary>
    /// True only when the lease-checked stop completes; every other outcome reads as false.
    /// </summary>
    public async Task<bool> StopDeviceForViewerAsync(
        DevicePreviewModel device,
        long leaseToken)
    {
        return await StopDeviceForViewerCoreAsync(device, leaseToken)
            == ViewerPowerOutcome.Completed;
    }
}
