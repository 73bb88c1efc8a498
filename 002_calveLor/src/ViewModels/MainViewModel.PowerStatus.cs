/*
 * Groups devices, sizes their cards, resets filters, queries and polls each device's power state,
 * checks line quality, saves remarks and prepares live views. A power check either runs once
 * through RefreshDevicePowerStatusAsync or as a poll begun by StartPowerStatusPoll. The poll runs
 * PollPowerStatusAsync, which calls ReadPowerStatusOnceAsync in a loop until the readings agree,
 * then applies them through ApplyPowerStatusFact or reports through SetPowerStatusFailure.
 * Per-device state is shared through powerStatusPolls, activePowerStatusQueries,
 * powerStatusReadCancellations and lineQualityChecks. Results are dropped after any await when
 * sessionGeneration, the live session revision or the power operation revision has moved on.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using calveLor.Models;
using System.Text.Json;
using calveLor.Services;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace calveLor.ViewModels
{
    public sealed partial class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// With includeSelection the targets come from GetBatchTargets. Otherwise the target is
        /// only the given device, and only while it belongs to the current session generation. If
        /// nothing qualifies, nothing changes and no message is shown.
        /// </summary>
        public void AssignDeviceToGroup(DevicePreviewModel device, string groupName, bool includeSelection = false)
        {
            if (!CanEditAccountGroups()) return;
            var targets = includeSelection
                ? GetBatchTargets(device)
                : IsCurrentDevice(device, sessionGeneration)
                    ? new[] { device }
                    : Array.Empty<DevicePreviewModel>();
            if (targets.Count == 0) return;

            // A blank or whitespace name becomes null, which means taking the devices out of any
            // group rather than moving them into one.
            var normalized = string.IsNullOrWhiteSpace(groupName) ? null : groupName.Trim();
            // A non-null name must pass validation and match an existing custom group, compared
            // case-insensitively. For example, " work " trims to "work" and is accepted if "Work"
            // exists. A rejected name changes no device.
            if (normalized is not null
                && (ValidateDeviceGroupName(normalized) is not null
                    || !CustomGroupNames.Contains(normalized, StringComparer.OrdinalIgnoreCase)))
            {
                StatusMessage = "请选择已有的自建分组。";
                return;
            }
            // Each target is written to the store and to its model before a single refresh, so the
            // list is rebuilt once for the whole batch.
            foreach (var target in targets)
            {
                deviceGroupStore.AssignDevice(target.SystemDeviceId, normalized);
                target.CustomGroupName = normalized;
            }
            RefreshVisibleDevices();
            var targetLabel = targets.Count > 1 ? $"{targets.Count} 台选中设备" : device.DisplayName;
            StatusMessage = normalized is null
                ? $"已把 {targetLabel} 移出分组。"
                : $"已把 {targetLabel} 移动到分组“{normalized}”。";
            // When automatic workspace sync is on and supported, the success text is replaced with
            // a saving notice before the save is queued.
            if (automaticWorkspaceSynchronization && !workspaceSyncUnsupported)
                StatusMessage = "正在保存账号分组…";
            QueueAccountGroupSave();
        }

        /// <summary>
        /// Null, blank or "-" all map to the ungrouped key; any other name is returned trimmed. For
        /// example, " - " trims to "-" and becomes the ungrouped key.
        /// </summary>
        static string NormalizeDeviceGroupKey(string? groupName)
        {
            var name = groupName?.Trim();
            return string.IsNullOrWhiteSpace(name) || name == "-"
                ? DeviceGroupUngroupedKey
                : name;
        }
        /// <summary>
        /// Uses the same rule as NormalizeDeviceGroupKey, so every name that shares a key also
        /// shares a label.
        /// </summary>
        static string ResolveDeviceGroupLabel(string? groupName)
        {
            var name = groupName?.Trim();
            return string.IsNullOrWhiteSpace(name) || name == "-"
                ? "未分组"
                : name;
        }

        /// <summary>
        /// Derives one phone content width from the zoom. A device is queued for a tile resize only
        /// if its width actually changes while its tile live view is running on a non-iOS device
        /// that is not detached and has a raw URI.
        /// </summary>
        void ApplyCardMetrics()
        {
            var phoneWidth = BrateBexLiveViewUriBuilder.PhoneWidthForZoom(ZoomPercent);
            foreach (var device in visibleDevices)
            {
                // The comparison must run before the width is overwritten below; reversing these
                // steps would never queue a resize.
                if (device.RequestedPhoneContentWidth != phoneWidth
                    && !device.IsIOS
                    && !device.IsDetachedViewerOpen
                    && device.TileLiveActive
                    && device.RawLiveViewUri is not null)
                    pendingTileResize.Add(device);
                device.RequestedPhoneContentWidth = phoneWidth;
                // The card width is the viewport plus horizontal chrome, but never less than the
                // header-protected minimum.
                device.CardWidth = Math.Max(DevicePreviewModel.HeaderProtectedMinCardWidth,
                    device.TargetViewportWidth + DevicePreviewModel.CardHorizontalChromeWidth);
                ApplyCardHeight(device);
            }
            RefreshDeviceWallItemMetrics();
            // pendingTileResize can still hold devices from earlier calls, so a refresh is
            // scheduled only when a currently visible device is waiting.
            if (visibleDevices.Any(pendingTileResize.Contains))
                ScheduleVisibleLiveViewRefresh();
        }

        /// <summary>
        /// Raises change notifications for every derived count, summary and visibility property so
        /// bindings recompute after the device set or the filters change. Selection action state is
        /// refreshed before SelectionActionsVisibility is announced.
        /// </summary>
        void RefreshAggregateState()
        {
            OnPropertyChanged(nameof(TotalDevices));
            OnPropertyChanged(nameof(OnlineDevices));
            OnPropertyChanged(nameof(OfflineDevices));
            OnPropertyChanged(nameof(PendingDevices));
            OnPropertyChanged(nameof(UnknownDevices));
            OnPropertyChanged(nameof(WorkspaceSubtitle));
            OnPropertyChanged(nameof(SelectedGroup));
            OnPropertyChanged(nameof(SelectedConnectionFilter));
            OnPropertyChanged(nameof(SelectedDevices));
            OnPropertyChanged(nameof(MyDevices));
            OnPropertyChanged(nameof(TotalDevicesSummary));
            OnPropertyChanged(nameof(MyDevicesSummary));
            OnPropertyChanged(nameof(SelectedDevicesSummary));
            OnPropertyChanged(nameof(VisibleDeviceCount));
            OnPropertyChanged(nameof(HasVisibleDevices));
            OnPropertyChanged(nameof(WorkspaceFooterSummary));
            OnPropertyChanged(nameof(IsAllVisibleSelected));
            OnPropertyChanged(nameof(HasSelection));
            RefreshSelectionActionState();
            OnPropertyChanged(nameof(SelectionActionsVisibility));
            OnPropertyChanged(nameof(DeviceWallVisibility));
            OnPropertyChanged(nameof(CardsVisibility));
            OnPropertyChanged(nameof(ScreenWallVisibility));
            OnPropertyChanged(nameof(EmptyWorkspaceVisibility));
            OnPropertyChanged(nameof(EmptyWorkspaceTitle));
            OnPropertyChanged(nameof(EmptyWorkspaceDescription));
            OnPropertyChanged(nameof(RestoreAllDevicesVisibility));
        }

        /// <summary>
        /// Resets the group to all, the connection filter to "all" (keeping each filter chip's
        /// IsSelected in step) and the search to empty, then recomputes the visible devices.
        /// </summary>
        void RestoreAllDevices()
        {
            activeDeviceGroupKey = DeviceGroupAllKey;
            activeConnectionFilterKey = "all";
            foreach (var filter in connectionFilters)
                filter.IsSelected = filter.Key == "all";
            // The backing field is set directly, so both search properties have to be announced by
            // hand.
            searchQuery = string.Empty;
            OnPropertyChanged(nameof(SearchQuery));
            OnPropertyChanged(nameof(SearchText));
            RefreshVisibleDevices();
            StatusMessage = string.Empty;
        }

        public void UpdateDeviceWallViewportHeight(double height) { }
        /// <summary>
        /// Runs a one-off power read and returns true only when a verified state was applied. It
        /// refuses to run while a poll or another read is active for the device, so it never
        /// competes with PollPowerStatusAsync. The generation is captured first, so a session
        /// change during the await discards the result.
        /// </summary>
        public async Task<bool> RefreshDevicePowerStatusAsync(DevicePreviewModel device)
        {
            var generation = sessionGeneration;
            if (!IsCurrentDevice(device, generation) || !device.CanRefreshPowerStatus || powerStatusPolls.ContainsKey(device) || activePowerStatusQueries.Contains(device)) return false;
            device.SetPowerStatusError(string.Empty);
            StatusMessage = "正在查询 " + device.DisplayName + " 的设备状态…";
            var result = await ReadPowerStatusOnceAsync(device, generation, CancellationToken.None);
            // A stale read ends quietly and leaves no error text on the device.
            if (result.Stale || !IsCurrentDevice(device, generation)) return false;
            if (result.Result is { } status)
            {
                device.SetPowerOutcomeNotice(string.Empty);
                device.ApplyVerifiedPowerState(status.PowerState, true);
                StatusMessage = device.DisplayName + "：" + device.CardStatusLabel + "（已查询设备状态）。";
                RefreshVisibleDevices();
                return true;
            }
            SetPowerStatusFailure(device, result.Error);
            return false;
        }

        public void CancelDevicePowerStatusPolling(DevicePreviewModel device)
            => CancelPowerStatusPoll(device, reportCancellation: true);

        /// <summary>
        /// Aborts any read in flight for the device first, even when no poll is registered. It then
        /// unregisters the poll and settles its completion as Superseded before cancelling it.
        /// Because the poll is removed from the dictionary, the finally block of the running loop
        /// leaves device state alone.
        /// </summary>
        void CancelPowerStatusPoll(DevicePreviewModel device, bool reportCancellation = false)
        {
            if (powerStatusReadCancellations.TryGetValue(device, out var readCancellation)) readCancellation.Cancel();
            if (!powerStatusPolls.Remove(device, out var previous)) return;
            previous.Completion.TrySetResult(ViewerPowerOutcome.Superseded);
            previous.Cancellation.Cancel();
            device.SetPowerStatusPolling(false);
            // The failure text is shown only when the caller asked for it and the poll's
            // generation is still current.
            if (reportCancellation && IsCurrentDevice(device, previous.Generation))
                SetPowerStatusFailure(device, "状态暂未同步");
        }

        /// <summary>
        /// Polls are skipped for iOS devices, devices that cannot be controlled, stale generations,
        /// or when automatic queries are off. A "refresh" poll defers to any existing poll or read,
        /// while other operations replace the existing poll. The poll records
        /// PowerOperationRevision, so a later power command makes it non-current. The poll then
        /// runs without being awaited.
        /// </summary>
        void StartPowerStatusPoll(DevicePreviewModel device, long generation, string target, string operation, int recoveryAttempt = 0)
        {
            if (!automaticPowerStatusQueries || device.IsIOS
                || !IsCurrentDevice(device, generation) || !device.CanControl) return;
            if (operation == "refresh" && (powerStatusPolls.ContainsKey(device) || activePowerStatusQueries.Contains(device))) return;
            CancelPowerStatusPoll(device);
            var poll = new PowerStatusPoll(generation, device.PowerOperationRevision,
                target, operation, recoveryAttempt);
            powerStatusPolls[device] = poll;
            device.SetPowerStatusError(string.Empty);
            device.SetPowerStatusPolling(true, target);
            _ = PollPowerStatusAsync(device, poll);
        }

        /// <summary>
        /// A poll stays in charge only while it is the exact registered object, its generation is
        /// current, the device is controllable and no newer power operation has started.
        /// </summary>
        bool IsCurrentPowerStatusPoll(DevicePreviewModel device, PowerStatusPoll poll) => powerStatusPolls.TryGetValue(device, out var active)
            && ReferenceEquals(active, poll)
            && IsCurrentDevice(device, poll.Generation)
            && device.CanControl
            && device.PowerOperationRevision == poll.PowerRevision;

        /// <summary>
        /// Restarts a poll with its earlier target, operation and recovery count, but only within
        /// the same generation and while no power toggle is pending.
        /// </summary>
        void ResumePowerStatusPoll(DevicePreviewModel device, long generation, PowerStatusPoll? previousPoll)
        {
            if (previousPoll is null || previousPoll.Generation != generation || device.PowerTogglePending) return;
            StartPowerStatusPoll(device, generation, previousPoll.Target, previousPoll.Operation, previousPoll.RecoveryAttempt);
        }

        /// <summary>
        /// One deadline of PowerStatusTotalTimeout covers the whole poll. It is linked with the
        /// poll's own cancellation, so either a deadline or CancelPowerStatusPoll ends every wait
        /// and read.
        /// </summary>
        async Task PollPowerStatusAsync(DevicePreviewModel device, PowerStatusPoll poll)
        {
            using var deadline = new CancellationTokenSource(PowerStatusTotalTimeout,
                powerStatusTimeProvider);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(poll.Cancellation.Token, deadline.Token);
            // consecutiveMatches counts back-to-back reads that reach the target. consecutiveFacts
            // counts back-to-back reads that report the same state. failures counts back-to-back
            // non-terminal errors and drives the backoff.
            var consecutiveMatches = 0;
            var failures = 0;
            var consecutiveFacts = 0;
            DevicePowerStatusResult? latestFact = null;
            var latestFactAt = DateTimeOffset.MinValue;
            var continueStartingRecovery = false;
            try
            {
                while (IsCurrentPowerStatusPoll(device, poll))
                {
                    // The delay is the interval times 2^failures, capped at 8 seconds. With a
                    // 2-second interval the delays are 2, 4 and 8 seconds as failures go from 0 to
                    // 2.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(8d,
                        PowerStatusInterval.TotalSeconds * Math.Pow(2, failures))),
                        powerStatusTimeProvider, linked.Token);
                    // Every await is followed by a currency check, because the poll may have been
                    // replaced or the device changed meanwhile.
                    if (!IsCurrentPowerStatusPoll(device, poll)) return;
                    var observation = await ReadPowerStatusOnceAsync(device, poll.Generation, linked.Token);
                    linked.Token.ThrowIfCancellationRequested();
                    if (!IsCurrentPowerStatusPoll(device, poll)) return;
                    // A stale read does not count as a failure, but it breaks the streak, so
                    // agreement has to build up again from scratch.
                    if (observation.Stale)
                    {
                        consecutiveMatches = 0;
                        consecutiveFacts = 0;
                        latestFact = null;
                        continue;
                    }
                    if (observation.Result is not { } status)
                    {
                        consecutiveMatches = 0;
                        consecutiveFacts = 0;
                        // An expired acting session cannot prove the account's
                        // target power state. Stop immediately with an honest recovery
                        // notice instead of imitating an offline/online result.
                        if (observation.Terminal)
                        {
                            SetPowerStatusFailure(device, observation.Error);
                            return;
                        }
                        // Retain the command's optimistic state through transient status
                        // failures, and notify only after repeated failures.
                        if (++failures >= 3)
                        {
                            SetPowerStatusFailure(device, observation.Error);
                            return;
                        }
                        continue;
                    }
                    failures = 0;
                    // For example, reads of "starting", "starting", "online" give consecutiveFacts
                    // values of 1, 2 and 1.
                    consecutiveFacts = latestFact?.PowerState == status.PowerState
                        ? consecutiveFacts + 1 : 1;
                    latestFact = status;
                    latestFactAt = powerStatusTimeProvider.GetUtcNow();
                    // An expired device ends the poll at once with a Superseded outcome and an
                    // expiry notice.
                    if (status.PowerState == "expired")
                    {
                        poll.Outcome = ViewerPowerOutcome.Superseded;
                        device.ApplyVerifiedPowerState("expired", true);
                        device.SetPowerOutcomeNotice("设备已过期");
                        return;
                    }
                    // An empty target accepts whichever settled state, online or offline, the
                    // device reports.
                    var reachedTarget = poll.Target.Length == 0
                        ? status.PowerState is "online" or "offline"
                        : status.PowerState == poll.Target;
                    consecutiveMatches = reachedTarget
                        ? consecutiveMatches + 1 : 0;
                    // "starting" is applied only after two identical reads. The second argument is
                    // false when the operation is a stop.
                    if (status.PowerState == "starting" && consecutiveFacts >= 2)
                        device.ApplyVerifiedPowerState("starting", poll.Operation != "stop");
                    // Completion needs two matching reads in a row. With no target, the two reads
                    // must also agree with each other. For example, "online" then "offline" gives
                    // matches of 1 and 2 but facts of 1 and 1, so polling continues.
                    if (consecutiveMatches >= 2
                        && (poll.Target.Length != 0 || consecutiveFacts >= 2))
                    {
                        ApplyPowerStatusFact(device, poll, status.PowerState);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Only expiry of the overall deadline on a poll that is still current gets a
                // fallback. An external cancellation ends the poll silently.
                if (deadline.IsCancellationRequested && IsCurrentPowerStatusPoll(device, poll))
                {
                    // A fact counts as recent when it arrived within one request timeout of now.
                    var latestFactIsRecent = latestFact is not null
                        && powerStatusTimeProvider.GetUtcNow() - latestFactAt <= PowerStatusRequestTimeout;
                    // A settled state seen at least twice is applied even if it misses the target,
                    // and a notice then says that the start or stop did not finish.
                    if (latestFactIsRecent && consecutiveFacts >= 2
                        && latestFact!.PowerState is "online" or "offline")
                    {
                        ApplyPowerStatusFact(device, poll, latestFact!.PowerState);
                        if (poll.Target.Length > 0 && latestFact.PowerState != poll.Target)
                            device.SetPowerOutcomeNotice(poll.Target == "online" ? "启动未完成" : "关闭未完成");
                    }
                    else if (latestFactIsRecent && latestFact!.PowerState == "starting")
                    {
                        device.ApplyVerifiedPowerState("starting", poll.Operation != "stop");
                        continueStartingRecovery = poll.RecoveryAttempt < 2;
                    }
                    else SetPowerStatusFailure(device, "状态暂未同步");
                }
            }
            catch (Exception)
            {
                if (IsCurrentPowerStatusPoll(device, poll))
                    SetPowerStatusFailure(device, "状态暂未同步");
            }
            finally
            {
                // Cleanup runs only if this poll is still registered, so a replaced poll never
                // clears its successor's polling flag.
                if (powerStatusPolls.TryGetValue(device, out var current) && ReferenceEquals(current, poll))
                {
                    powerStatusPolls.Remove(device);
                    device.SetPowerStatusPolling(false);
                    if (continueStartingRecovery && IsCurrentDevice(device, poll.Generation)
                        && device.CanControl && device.PowerOperationRevision == poll.PowerRevision)
                        StartPowerStatusPoll(device, poll.Generation, string.Empty,
                            poll.Operation, poll.RecoveryAttempt + 1);
                }
                // The completion is always settled. TrySetResult does nothing if cancellation has
                // already set Superseded. The poll owns its cancellation source and disposes of it
                // here.
                FinishPowerStatusMessage(device, poll.Generation, poll.PowerRevision);
                poll.Completion.TrySetResult(poll.Outcome);
                poll.Cancellation.Dispose();
            }
        }

        /// <summary>
        /// Only a stop confirmed as offline marks the outcome Completed and drops the live session.
        /// Every other confirmed state just updates the verified power state.
        /// </summary>
        void ApplyPowerStatusFact(DevicePreviewModel device, PowerStatusPoll poll, string state)
        {
            if (poll.Operation == "stop" && state == "offline")
            {
                poll.Outcome = ViewerPowerOutcome.Completed;
                // A stopped host cannot expose a live frame.  Release the private
                // preview URI immediately instead of waiting for the remote preview to
                // fail and retry while the cached URI is still considered presentable.
                device.InvalidateLiveSession();
                if (FocusedDevice == device) FocusWebViewUri = null;
            }
            device.SetPowerOutcomeNotice(string.Empty);
            device.ApplyVerifiedPowerState(state, true);
            // A "refresh" poll leaves the live state text alone; command-driven polls report the
            // shutdown or the confirmed start.
            if (poll.Operation != "refresh")
                device.LiveStateText = state == "offline" ? "已关机" : "已确认开机状态";
            RefreshVisibleDevices();
        }

        void SetPowerStatusFailure(DevicePreviewModel device, string error) => device.SetPowerStatusError(error);

        async Task<PowerStatusRead> ReadPowerStatusOnceAsync(DevicePreviewModel device, long generation,
            CancellationToken cancellationToken)
        {
            // Power state belongs to the backend account control, not the visible
            // preview. Read it independently so an expired or unavailable preview
            // cannot leave the power switch or any device action permanently stuck.
            var revision = device.LiveSessionRevision;
            var powerRevision = device.PowerOperationRevision;
            // Add is evaluated last on purpose. The device joins the in-flight set only after
            // every other check passes, so an early return never leaves it stuck there. It also
            // keeps a second read for the same device from running at the same time.
            if (!IsCurrentDevice(device, generation) || !device.CanControl
                || device.IsPowerBusy || device.IsSessionRequestPending
                || !activePowerStatusQueries.Add(device))
                return new PowerStatusRead(null, string.Empty, false, true);
            device.SetCheckingPowerState(true);
            using var timeout = new CancellationTokenSource(PowerStatusRequestTimeout,
                powerStatusTimeProvider);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            // The read is registered so that CancelPowerStatusPoll can abort it. The timeout is
            // PowerStatusRequestTimeout, linked with the caller's token.
            powerStatusReadCancellations[device] = linked;
            try
            {
                // Only the command-backed power database is authoritative for the
                // Start/Close control. Live/monitor fields are deliberately absent.
                var status = await apiClient.GetDevicePowerStatusAsync(LoginAccount.Trim(),
                    device.SystemDeviceId, linked.Token).WaitAsync(linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                // The result is dropped if the live session or power operation revision changed
                // during the call, not only the generation.
                if (!IsCurrentDevice(device, generation) || !device.CanControl
                    || device.LiveSessionRevision != revision
                    || device.PowerOperationRevision != powerRevision)
                    return new PowerStatusRead(null, string.Empty, false, true);
                var state = status.ProviderStatus switch
                {
                    0 => "online",
                    1 => "starting",
                    2 => "offline",
                    3 => "expired",
                    _ => null
                };
                // A response is accepted only if it is verified, comes from the expected source,
                // has a positive CheckedAt, names the same device (compared case-insensitively)
                // and has a PowerState that agrees with its provider code. For example, provider
                // code 2 with PowerState "online" is rejected.
                if (!status.Verified || status.Source != "bratebex_phone_status"
                    || status.CheckedAt <= 0
                    || !string.Equals(status.SystemDeviceId, device.SystemDeviceId, StringComparison.OrdinalIgnoreCase)
                    || state is null || status.PowerState != state)
                    return new PowerStatusRead(null, "状态暂不可用", true, false);
                RecordForegroundPowerFact(device, status);
                return new PowerStatusRead(status, string.Empty, false, false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                if (!IsCurrentDevice(device, generation) || !device.CanControl
                    || device.LiveSessionRevision != revision
                    || device.PowerOperationRevision != powerRevision)
                    return new PowerStatusRead(null, string.Empty, false, true);
                // An unsupported service and account or device access errors each produce a
                // specific message. Any other exception becomes the generic non-terminal error.
                if (ex is DevicePowerStatusException statusException)
                {
                    if (statusException.Code == "DEVICE_POWER_STATUS_UNSUPPORTED")
                        return new PowerStatusRead(null, "状态服务暂不可用", true, false);
                    if (statusException.Code is "CUSTOMER_AUTH_REQUIRED" or "CUSTOMER_ACCOUNT_MISMATCH"
                        or "CUSTOMER_SESSION_INVALID" or "USER_NOT_FOUND"
                        or "USER_FROZEN" or "USER_DELETED" or "DEVICE_NOT_FOUND" or "DEVICE_PROVIDER_MISSING"
                        or "INVALID_REQUEST")
                        return new PowerStatusRead(null, "当前设备暂不可访问", true, false);
                }
                return new PowerStatusRead(null, "状态暂未同步", false, false);
            }
            finally
            {
                // The registration is removed only if it is still this read's source. The
                // in-flight mark and the checking flag are always cleared.
                if (powerStatusReadCancellations.TryGetValue(device, out var activeRead)
                    && ReferenceEquals(activeRead, linked))
                    powerStatusReadCancellations.Remove(device);
                activePowerStatusQueries.Remove(device);
                device.SetCheckingPowerState(false);
            }
        }

        /// <summary>
        /// Runs at most one line-quality check per device, bounded by LineQualityRequestTimeout. A
        /// fresh revision number identifies the check so that late results can be recognised.
        /// </summary>
        public async Task CheckDeviceLineQualityAsync(DevicePreviewModel device,
            CancellationToken cancellationToken = default)
        {
            var generation = sessionGeneration;
            if (cancellationToken.IsCancellationRequested || !IsCurrentDevice(device, generation)
                || !device.CanCheckLineQuality || lineQualityChecks.ContainsKey(device))
                return;
            var account = LoginAccount.Trim();
            using var deadline = new CancellationTokenSource(LineQualityRequestTimeout, powerStatusTimeProvider);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
            var check = new LineQualityCheck(generation, ++nextLineQualityRevision, linked);
            lineQualityChecks[device] = check;
            device.BeginLineQualityCheck();
            try
            {
                var result = await apiClient.CheckDeviceLineQualityAsync(account,
                    device.SystemDeviceId, linked.Token).WaitAsync(linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                // A result is applied only if this check is still registered for a current,
                // controllable, non-iOS device.
                if (!IsCurrentLineQualityCheck(device, check)) return;
                // If validation against the device id throws, the general handler below reports
                // the failure instead of applying the result.
                DeviceLineQualityResponse.Validate(result, device.SystemDeviceId);
                device.CompleteLineQualityCheck(result);
            }
            catch (OperationCanceledException)
            {
                // Whether the deadline fired decides between the timeout code and the cancelled
                // code.
                if (IsCurrentLineQualityCheck(device, check))
                    device.FailLineQualityCheck(DeviceLineQualityResponse.SafeMessage(
                        deadline.IsCancellationRequested ? "LINE_QUALITY_TIMEOUT" : "LINE_QUALITY_CANCELLED"));
            }
            catch (Exception ex)
            {
                if (IsCurrentLineQualityCheck(device, check))
                    device.FailLineQualityCheck(DeviceLineQualityResponse.SafeMessage(
                        ex is DeviceLineQualityException qualityError ? qualityError.Code : "LINE_QUALITY_UNCONFIRMED"));
            }
            finally
            {
                // Only the check that is still registered clears its own entry and ends the
                // checking state.
                if (lineQualityChecks.TryGetValue(device, out var active) && ReferenceEquals(active, check))
                {
                    lineQualityChecks.Remove(device);
                    device.EndLineQualityCheck();
                }
            }
        }

        bool IsCurrentLineQualityCheck(DevicePreviewModel device, LineQualityCheck check)
            => IsCurrentDevice(device, check.Generation) && device.CanControl
                && !device.IsIOS && lineQualityChecks.TryGetValue(device, out var active)
                && ReferenceEquals(active, check) && active.Revision == check.Revision;

        /// <summary>
        /// The entry is removed before the cancel, so the running check is no longer current and
        /// reports no failure. The device's line-quality display is cleared even when no check was
        /// running.
        /// </summary>
        void CancelLineQualityCheck(DevicePreviewModel device)
        {
            if (lineQualityChecks.Remove(device, out var check)) check.Cancellation.Cancel();
            device.ClearLineQualityCheck();
        }

        /// <summary>
        /// Saves a trimmed remark inside a busy-operation bracket that is keyed by generation and
        /// always closed. Returns true only after the server's value has been applied to the
        /// current session.
        /// </summary>
        public async Task<bool> UpdateDeviceRemarkAsync(DevicePreviewModel device, string remark)
        {
            var generation = sessionGeneration;
            if (device is null || !IsCurrentDevice(device, generation)) return false;

            try
            {
                BeginBusyOperation(generation);
                StatusMessage = "正在保存 " + device.DeviceNumberBadge + " 的备注...";
                var normalized = (remark ?? string.Empty).Trim();
                var updated = await apiClient.UpdateOwnedDeviceRemarkAsync(LoginAccount.Trim(), device.SystemDeviceId, normalized);
                if (!IsCurrentDevice(device, generation)) return false;

                // Records a fresh revision for this device's saved remark after the server
                // confirms the save.
                savedRemarkRevisions[device] = ++nextRemarkRevision;
                // A blank remark from the server reverts the device to its default display name.
                device.DisplayName = string.IsNullOrWhiteSpace(updated)
                    ? device.DefaultDisplayName
                    : updated;
                RefreshVisibleDevices();
                StatusMessage = string.IsNullOrWhiteSpace(updated)
                    ? device.DeviceNumberBadge + " 已清空备注，恢复默认名称。"
                    : device.DeviceNumberBadge + " 的备注已更新。";
                return true;
            }
            catch (Exception ex)
            {
                if (IsCurrentDevice(device, generation))
                    StatusMessage = "保存备注失败：" + TrimError(ex.Message);
                return false;
            }
            finally
            {
                EndBusyOperation(generation);
            }
        }

        /// <summary>
        /// Clears all live view state and measured viewport sizes, restores the default aspect
        /// ratio, and sets a hint that depends on platform, online state and control rights.
        /// </summary>
        void InitializeLiveState(DevicePreviewModel device)
        {
            device.LiveViewUri = null;
            device.RawLiveViewUri = null;
            device.IsLiveLoading = false;
            device.MeasuredViewportWidth = 0;
            device.MeasuredViewportHeight = 0;
            device.StageAspectRatio = DevicePreviewModel.DefaultBrateBexViewportAspectRatio;
            device.LiveStateText = device.CanEnterSession
                ? device.IsIOS ? "点击进入 iPhone 远控会话"
                : device.IsOnline ? "连接画面可能启动云机" : "点击将启动云机并连接画面"
                : "当前账号无控制权限";
        }

        /// <summary>
        /// iOS tiles use the raw URI unchanged. Other tiles get a URI rebuilt for the requested
        /// phone content width.
        /// </summary>
        static Uri BuildTileLiveViewUri(DevicePreviewModel device, Uri rawUri) =>
            device.IsIOS
                ? rawUri
                : BrateBexLiveViewUriBuilder.BuildTileUri(rawUri, device.RequestedPhoneContentWidth);

        /// <summary>
        /// Checks the cheapest outcomes first: a blocked device, a reusable accepted session,
        /// pending work, an existing iOS session, an iOS launch ticket, then an existing view. It
        /// requests a new live view only when none of these applies.
        /// </summary>
        async Task EnsureDeviceLiveViewAsync(DevicePreviewModel device, bool forceRefresh)
        {
            var generation = sessionGeneration;
            var revision = device.LiveSessionRevision;
            if (!IsCurrentDevice(device, generation) || device.IsDetachedViewerOpen) return;
            if (!device.CanEnterSession)
            {
                device.LiveStateText = device.IsIOS && !device.IsRuntimeReady
                    ? "iPhone 当前状态为 " + device.RuntimeStatus
                    : device.IsIOS && !device.IsHostOnline
                        ? "iPhone 宿主机当前离线"
                        : "当前账号无控制权限或租期已结束";
                StatusMessage = device.DisplayName + " 当前不可进入。";
                return;
            }

            if (device.CanReuseAcceptedStartSession)
            {
                device.LiveViewUri = BuildTileLiveViewUri(device, device.RawLiveViewUri);
                device.LiveStateText = "已复用现有画面";
                if (FocusedDevice == device)
                    FocusWebViewUri = device.RawLiveViewUri;
                StatusMessage = string.Empty;
                return;
            }
            // A pending toggle, a load in progress or an unconfirmed power state ends the call
            // silently, so no second request is started.
            if (device.PowerTogglePending || device.IsLiveLoading
                || device.NeedsPowerStateConfirmation) return;

            if (device.IsIOS && IOSRemoteUri.IsSessionRtc(device.RawLiveViewUri))
            {
                device.LiveViewUri = device.RawLiveViewUri;
                device.LiveStateText = "iPhone 远控会话已连接";
                if (FocusedDevice?.SystemDeviceId == device.SystemDeviceId)
                    FocusWebViewUri = device.RawLiveViewUri;
                StatusMessage = device.DisplayName + " 已有可用的 iPhone 远控会话。";
                return;
            }

            // A launch ticket is waited on until it redirects to a session. Currency and revision
            // are rechecked after the wait.
            if (device.IsIOS && IOSRemoteUri.IsLaunchTicket(device.RawLiveViewUri))
            {
                var sessionUri = await WaitForIOSSessionRedirectAsync(device);
                if (!IsCurrentDevice(device, generation) || !device.CanEnterSession
                    || device.LiveSessionRevision != revision) return;
                if (sessionUri is not null)
                {
                    device.LiveViewUri = sessionUri;
                    device.LiveStateText = "iPhone 远控会话已连接";
                    if (FocusedDevice?.SystemDeviceId == device.SystemDeviceId)
                        FocusWebViewUri = sessionUri;
                    StatusMessage = device.DisplayName + " 已有可用的 iPhone 远控会话。";
                }
                else
                {
                    device.LiveStateText = "iPhone 远控会话仍在建立，请稍后再试";
                    StatusMessage = device.DisplayName + " 的 iPhone 远控会话仍在建立。";
                }
                return;
            }

            // Without forceRefresh an existing view is kept. The focus view receives the raw URI
            // when there is one, except in small mode.
            if (!forceRefresh && device.LiveViewUri is not null)
            {
                if (!IsSmallMode && FocusedDevice?.SystemDeviceId == device.SystemDeviceId)
                    FocusWebViewUri = device.RawLiveViewUri ?? device.LiveViewUri;
                StatusMessage = device.DisplayName + " 已有可用的真实画面。";
                return;
            }

            await RequestDeviceLiveViewAsync(device, attachToTile: true);
        }
    }
}
