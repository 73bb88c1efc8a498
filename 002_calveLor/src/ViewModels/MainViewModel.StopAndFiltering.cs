/*
 * Stops a device's power for the inline and detached viewers, and keeps the device list, group
 * filters and account groups in sync with the view. A stop goes from the viewer entry point
 * through a precondition gate into StopDeviceAsync. StopDeviceAsync sends the backend request and
 * then confirms, rejects or hands the result to a background status poll that the viewer entry
 * point can await. It captures sessionGeneration and PowerOperationRevision before each await and
 * compares them afterwards, so a result that arrives after a session change or a newer power
 * operation is reported as superseded and does not overwrite state. RefreshVisibleDevices rebuilds
 * the visible list and group counts from the shared devices collection, and the selection, group
 * and search actions call it after they change filter state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using calveLor.Models;
using calveLor.Services;

namespace calveLor.ViewModels;

public sealed partial class MainViewModel : BaseViewModel
{
    internal async Task<ViewerPowerOutcome> StopDeviceForViewerOutcomeAsync(
        DevicePreviewModel device,
        long leaseToken)
    {
        // The generation is captured before the stop begins so that a pending result can be tied
        // to the status poll started in the same session.
        var generation = sessionGeneration;
        var task = StopDeviceForViewerCoreAsync(device, leaseToken);
        // This is read after the call has begun, so it includes any revision change the stop made
        // synchronously before its first await.
        var powerRevision = device.PowerOperationRevision;
        var outcome = await task;
        // Completed, Rejected, Superseded and Failed are final. Only Pending needs the matching
        // poll to settle it.
        if (outcome != ViewerPowerOutcome.Pending) return outcome;
        // A pending stop is owned by the status poll of the same generation
        // and power revision; wait for that poll to report the final outcome.
        if (powerStatusPolls.TryGetValue(device, out var stopPoll) &&
            stopPoll.Generation == generation &&
            stopPoll.PowerRevision == powerRevision &&
            stopPoll.Operation == "stop")
            return await stopPoll.Completion.Task;
        // With no matching poll, the stop is Failed if the device and revision are unchanged. It
        // is Superseded if either has moved on.
        return IsCurrentDevice(device, generation) &&
            device.PowerOperationRevision == powerRevision
            ? ViewerPowerOutcome.Failed
            : ViewerPowerOutcome.Superseded;
    }

    /// <summary>
    /// Gates a viewer-initiated stop. A device that cannot take it right now, such as an iOS
    /// device, one without control rights, one with a power action under way or one whose detached
    /// viewer lease is stale, yields Superseded rather than Rejected, and no status message is
    /// shown.
    /// </summary>
    private Task<ViewerPowerOutcome> StopDeviceForViewerCoreAsync(
        DevicePreviewModel device,
        long leaseToken)
    {
        if (device.IsIOS ||
            !device.CanControl ||
            device.IsPowerBusy ||
            !IsDetachedViewerLeaseCurrent(device, leaseToken))
        {
            return Task.FromResult(ViewerPowerOutcome.Superseded);
        }
        // A device already verified as offline needs no backend stop; clear
        // the live session and viewer URL locally instead.
        if (device.HasVerifiedPowerState && device.IsKnownOffline)
        {
            // The order matters: the live session is invalidated before the verified offline state
            // is applied, and the inline viewer URL is cleared only when this device is the
            // focused one.
            device.InvalidateLiveSession();
            device.ApplyVerifiedPowerState("offline", true);
            if (ReferenceEquals(FocusedDevice, device)) FocusWebViewUri = null;
            RefreshVisibleDevices();
            return Task.FromResult(ViewerPowerOutcome.Completed);
        }
        return StopDeviceAsync(device, leaseToken);
    }
    /// <summary>
    /// expectedLeaseToken is null for ordinary stops. When it is set, every stage also requires
    /// that detached viewer lease to still be current, so a closed or reopened viewer turns the
    /// result into Superseded.
    /// </summary>
    private async Task<ViewerPowerOutcome> StopDeviceAsync(
        DevicePreviewModel device,
        long? expectedLeaseToken = null)
    {
        var generation = sessionGeneration;
        // Failing CanStopDevice or a lease check is rejected quietly. The checks below set a
        // user-facing reason for each case.
        if (device is not null &&
            (!CanStopDevice(device) ||
             (expectedLeaseToken.HasValue &&
              !IsDetachedViewerLeaseCurrent(device, expectedLeaseToken.Value))))
        {
            return ViewerPowerOutcome.Rejected;
        }

        if (device is null || !IsCurrentDevice(device, generation))
        {
            StatusMessage = "请先选择需要停止的设备。";
            return ViewerPowerOutcome.Rejected;
        }
        if (device.IsIOS)
        {
            StatusMessage = "iPhone 已禁用远程关机操作。";
            return ViewerPowerOutcome.Rejected;
        }
        if (!device.CanControl)
        {
            StatusMessage = "当前账号没有这台设备的控制权限。";
            return ViewerPowerOutcome.Rejected;
        }
        if (!device.CanStopAction)
        {
            StatusMessage = device.DisplayName + " 当前已离线，无需重复关机。";
            return ViewerPowerOutcome.Rejected;
        }

        // Cancel any pending status poll so the pre-stop state cannot
        // repaint over the new operation.
        var previousPoll = powerStatusPolls.GetValueOrDefault(device);
        CancelPowerStatusPoll(device, false);
        device.SetPowerStatusError(string.Empty);
        // BeginPowerAction yields no token when the action cannot start. The early return comes
        // before the try, so the finally block always has a token to end.
        var powerToken = device.BeginPowerAction("stop");
        if (!powerToken.HasValue) return ViewerPowerOutcome.Rejected;
        var powerRevision = device.PowerOperationRevision;
        // Only a backend that reports PowerControlVersion 1 or higher returns a definite stopped
        // result. Version 0 leaves the outcome unconfirmed.
        var verifiedPowerResponse = device.Capabilities.PowerControlVersion >= 1;
        var requestSubmitted = false;
        var confirmedStop = false;
        var rejected = false;
        try
        {
            BeginBusyOperation(generation);
            device.IsLiveLoading = true;
            device.LiveStateText = "正在执行关机...";
            BeginPowerStatusMessage(
                device,
                generation,
                powerRevision,
                "正在关闭 " + device.DisplayName + "...");
            // This is set before the await, so a request that fails in transit still counts as
            // submitted and gets a status poll.
            requestSubmitted = true;
            await apiClient.StopDeviceAsync(LoginAccount.Trim(), device.SystemDeviceId);
            // While the request was in flight, the session, control rights, power revision or
            // lease may have changed. In that case nothing is written back to the device.
            if (!IsCurrentDevice(device, generation) ||
                !device.CanControl ||
                device.PowerOperationRevision != powerRevision ||
                (expectedLeaseToken.HasValue &&
                 !IsDetachedViewerLeaseCurrent(device, expectedLeaseToken.Value)))
            {
                return ViewerPowerOutcome.Superseded;
            }
            if (!verifiedPowerResponse)
            {
                // Without a verified response, the device shows a pending state. The finally block
                // then starts a poll waiting for "offline", because requestSubmitted is true and
                // neither confirmedStop nor rejected is set.
                device.PowerStateNotice = "操作结果未确认";
                device.LiveStateText = "正在关闭";
                FinishPowerStatusMessage(device, generation, powerRevision, string.Empty);
                return ViewerPowerOutcome.Pending;
            }
            // A verified power response is an explicit stopped result. Keep the
            // snapshot identity and clear the runtime session fields.
            device.IsOnline = false;
            device.ClearAcceptedStart();
            device.InvalidateLiveSession();
            device.ApplyVerifiedPowerState("offline", true);
            // Setting this flag keeps the finally block from starting a status poll for a stop
            // that is already confirmed.
            confirmedStop = true;
            device.LiveStateText = "已关闭";
            if (ReferenceEquals(FocusedDevice, device))
            {
                FocusWebViewUri = null;
            }

            RefreshVisibleDevices();
            FinishPowerStatusMessage(device, generation, powerRevision, string.Empty);
            return ViewerPowerOutcome.Completed;
        }
        catch (Exception exception)
        {
            // The same staleness check as after a successful await, so a late failure cannot
            // change a device that has moved on.
            if (!IsCurrentDevice(device, generation) ||
                !device.CanControl ||
                device.PowerOperationRevision != powerRevision ||
                (expectedLeaseToken.HasValue &&
                 !IsDetachedViewerLeaseCurrent(device, expectedLeaseToken.Value)))
            {
                return ViewerPowerOutcome.Superseded;
            }
            // A DevicePowerRequestException whose outcome is known means the backend did not run
            // the stop. Any other exception, or an unknown outcome, is treated as possibly
            // executed.
            if (exception is DevicePowerRequestException powerException &&
                !powerException.OutcomeUnknown)
            {
                rejected = true;
                // This rolls back the optimistic stop state for this token. It is only reached for
                // a definite refusal.
                device.RejectPowerAction(powerToken.Value);
                FinishPowerStatusMessage(device, generation, powerRevision, "关闭未执行，请稍后再试。");
                return ViewerPowerOutcome.Rejected;
            }
            // The outcome is unknown, so the notices say so, and the finally block starts a status
            // poll to find the real state.
            device.LiveStateText = "关闭结果未确认";
            device.PowerStateNotice = "操作结果未确认";
            device.SetPowerOutcomeNotice("关闭结果未确认");
            UpdatePowerStatusMessage(
                device,
                generation,
                powerRevision,
                "关闭结果未确认，正在后台同步。");
            return ViewerPowerOutcome.Pending;
        }
        finally
        {
            // Busy and loading flags belong to the session that set them. A newer session may
            // already have its own busy state, which must not be ended here.
            if (IsCurrentSession(generation))
            {
                device.IsLiveLoading = false;
                NotifyDeviceControlCommandState();
                EndBusyOperation(generation);
            }
            // The power action is ended for every path, including stale ones, so the device is
            // never left marked busy.
            device.EndPowerAction(powerToken.Value);
            // Follow-up polls are only arranged while this stop is still the latest power
            // operation and its lease, if any, is still valid.
            if (device.PowerOperationRevision == powerRevision &&
                (!expectedLeaseToken.HasValue ||
                 IsDetachedViewerLeaseCurrent(device, expectedLeaseToken.Value)))
            {
                // A readable rejection resumes the previous poll. An
                // unconfirmed outcome starts a status poll for the stop.
                if (requestSubmitted && !confirmedStop && !rejected)
                {
                    StartPowerStatusPoll(
                        device,
                        generation,
                        "offline",
                        "stop",
                        0);
                }
                if (rejected)
                    ResumePowerStatusPoll(device, generation, previousPoll);
            }
            else if (expectedLeaseToken.HasValue)
            {
                // When a detached viewer's lease has gone stale, only the status message started
                // for this stop is closed out. No poll is started or resumed.
                FinishPowerStatusMessage(
                    device,
                    generation,
                    powerRevision,
                    string.Empty);
            }
        }
    }

    /// <summary>
    /// Runs an action on the selected devices in the visible list. Devices hidden by filters are
    /// excluded because RefreshVisibleDevices deselects them.
    /// </summary>
    private async Task RunBatchActionAsync(string action)
    {
        var generation = sessionGeneration;
        if (string.IsNullOrWhiteSpace(action)) return;
        var targetIds = visibleDevices.Where(item => item.IsSelected).Select(item => item.SystemDeviceId).ToArray();
        if (targetIds.Length == 0)
        {
            StatusMessage = "请至少选择一台设备后再执行批量操作。";
            return;
        }
        try
        {
            BeginBusyOperation(generation);
            StatusMessage = $"正在执行批量{ToActionCaption(action)}...";
            // For example, 5 selected devices with result SuccessCount 4 and FailedCount 1 produce
            // the message with both counts. A FailedCount of 0 shows the success count only.
            var result = await apiClient.RunBatchActionAsync(action, targetIds);
            if (!IsCurrentSession(generation)) return;
            StatusMessage = result.FailedCount == 0
                ? $"批量{ToActionCaption(action)}完成：成功 {result.SuccessCount} 台。"
                : $"批量{ToActionCaption(action)}完成：成功 {result.SuccessCount} 台，失败 {result.FailedCount} 台。";
        }
        catch (Exception exception)
        {
            if (!IsCurrentSession(generation)) return;
            StatusMessage = $"批量{ToActionCaption(action)}失败：{TrimError(exception.Message)}";
        }
        finally
        {
            EndBusyOperation(generation);
        }

        // The workspace is resynchronized after both success and failure, and only once the busy
        // state has ended, provided the session has not changed.
        if (IsCurrentSession(generation)) await SyncWorkspaceAsync();
    }

    /// <summary>
    /// Selects only the visible devices, while ClearSelection below deselects every device,
    /// including hidden ones.
    /// </summary>
    private void SelectAllVisible()
    {
        foreach (var item in visibleDevices)
        {
            item.IsSelected = true;
        }

        // Aggregate counts depend on IsSelected, so they are recomputed after the bulk change.
        RefreshAggregateState();
        StatusMessage = string.Empty;
    }

    private void ClearSelection()
    {
        foreach (var item in devices)
        {
            item.IsSelected = false;
        }

        RefreshAggregateState();
        StatusMessage = string.Empty;
    }

    private void ClearFocus()
    {
        FocusedDevice = null;
        FocusWebViewUri = null;
        StatusMessage = string.Empty;
    }

    private void ChangeMode(string mode)
    {
        // Only the two known modes are accepted and saved to view preferences. Any other value
        // leaves the current mode and status unchanged.
        if (mode != ModeCards && mode != ModeSmall)
        {
            return;
        }

        CurrentMode = mode;
        viewPreferences.SaveMode(mode);
        StatusMessage = string.Empty;
    }

    private void ChangeScope(string scope)
    {
        if (string.IsNullOrWhiteSpace(scope))
        {
            return;
        }

        ActiveScope = ScopeMine;
        StatusMessage = string.Empty;
    }

    private void SelectDeviceGroup(DeviceGroupFilterModel group)
    {
        // The group must be one of the current filter entries. A stale reference from an earlier
        // refresh is ignored.
        if (group is null || !deviceGroups.Contains(group)) return;

        activeDeviceGroupKey = group.Key;
        RefreshVisibleDevices();
        StatusMessage = string.Empty;
    }

    private void SelectVisibleDevice(DevicePreviewModel device)
    {
        if (device is null || !visibleDevices.Contains(device))
        {
            return;
        }

        // A click toggles selection. Only selecting moves focus, and it keeps any loaded viewer
        // because clearViewer is false.
        device.IsSelected = !device.IsSelected;
        if (device.IsSelected)
        {
            SetFocusedDevice(device, clearViewer: false);
        }

        StatusMessage = string.Empty;
    }

    private void SetFocusedDevice(DevicePreviewModel device, bool clearViewer)
    {
        if (device is null)
        {
            FocusedDevice = null;
            if (clearViewer) FocusWebViewUri = null;
            return;
        }

        // A switch only counts when the caller asks for the viewer to be cleared. For example,
        // focusing device B while A is focused with clearViewer true clears the URL, but
        // refocusing A does not.
        var switchedDevice = clearViewer &&
            (FocusedDevice is null ||
             FocusedDevice.SystemDeviceId != device.SystemDeviceId);
        FocusedDevice = device;
        // Retain a loaded viewer across incidental selection changes, but
        // switching to a different device must not leave the previous
        // device's viewer visible. A device shown in a detached viewer has
        // no inline viewer URL either.
        if (switchedDevice || device.IsDetachedViewerOpen)
            FocusWebViewUri = null;
    }

    private void RefreshVisibleDevices()
    {
        // This is a re-entrancy guard. Property changes raised during a refresh may trigger
        // another refresh, which returns at once instead of recursing. The finally block always
        // releases the flag.
        if (isRefreshingVisibleDevices)
        {
            return;
        }

        isRefreshingVisibleDevices = true;

        try
        {
            var scopedDevices = devices.Where(MatchesMine).ToList();
            // Groups are refreshed before the group filter is applied, because the refresh may
            // reset activeDeviceGroupKey to the all-devices key when the selected group no longer
            // exists.
            RefreshDeviceGroups(scopedDevices);

            IEnumerable<DevicePreviewModel> query = scopedDevices;
            if (!string.Equals(activeDeviceGroupKey, DeviceGroupAllKey, StringComparison.OrdinalIgnoreCase))
                query = query.Where(MatchesActiveDeviceGroup);

            // The connection filter keys are matched case-insensitively. Any other key applies no
            // connection filter.
            if (string.Equals(activeConnectionFilterKey, "online", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(item => item.IsKnownOnline);
            }
            else if (string.Equals(activeConnectionFilterKey, "offline", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(item => item.IsKnownOffline);
            }
            else if (string.Equals(activeConnectionFilterKey, "pending", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(item => item.IsDeviceStatePending || item.IsAwaitingPowerStatus);
            }
            else if (string.Equals(activeConnectionFilterKey, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(item => item.HasUnknownPowerState && !item.IsDeviceStatePending);
            }

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // The keyword is trimmed, and matching is a case-insensitive substring search. For
                // example, the keyword "7" matches device number 7, number 17, or the label "设备
                // 7".
                var keyword = SearchQuery.Trim();
                query = query.Where(item =>
                    item.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    item.DefaultDisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    item.SerialNo.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    (item.IsIOS && item.IPhoneIdentityLabel.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                    item.EnvironmentSerial.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    deviceOrderStore.GetNumber(item.SystemDeviceId).ToString(CultureInfo.InvariantCulture).Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    ("设备 " + deviceOrderStore.GetNumber(item.SystemDeviceId).ToString(CultureInfo.InvariantCulture)).Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    item.DurationLabel.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    item.EffectiveGroupName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    item.StatusLabel.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            }

            // Devices are ordered by their stored number, then by display name in the current
            // culture, with the system id as a final tie-breaker so the order is stable.
            var filtered = query
                .OrderBy(item => deviceOrderStore.GetNumber(item.SystemDeviceId))
                .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.SystemDeviceId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var item in filtered)
            {
                item.CustomerDeviceNumber = deviceOrderStore.GetNumber(item.SystemDeviceId);
            }

            var visibleSet = new HashSet<DevicePreviewModel>(filtered);

            // Hidden devices are deselected so that batch actions and selection counts only ever
            // cover what the user can see.
            foreach (var item in devices.Where(item => !visibleSet.Contains(item)))
            {
                item.IsSelected = false;
            }

            // Reconcile existing items in place so realized tiles stay alive.
            DeviceCollectionReconciler.Apply(visibleDevices, filtered);
            // Drop pending tile gestures and detached viewer leases whose
            // devices are gone or no longer eligible.
            pendingTileResize.RemoveWhere(item => !devices.Contains(item));
            pendingTileRestore.RemoveWhere(
                item => !devices.Contains(item) || !item.CanEnterSession);
            // ToList takes a snapshot of the stale keys first, because removing entries while
            // enumerating the dictionary would throw.
            foreach (var staleOwner in detachedViewerLeases.Keys
                .Where(item => !devices.Contains(item) ||
                    !item.IsDetachedViewerOpen).ToList())
                detachedViewerLeases.Remove(staleOwner);
            ApplyCardMetrics();
            foreach (var device in visibleDevices)
            {
                // Pending restores run after card metrics are applied, so restored tiles use the
                // current sizes.
                RestorePendingTile(device);
            }
            RefreshDeviceWallItemMetrics();
            RefreshAggregateState();
            OnPropertyChanged(nameof(FocusCaption));
            OnPropertyChanged(nameof(FocusSubtitle));
            OnPropertyChanged(nameof(CanOpenFocusedDevice));
            NotifyDeviceControlCommandState();
        }
        finally
        {
            isRefreshingVisibleDevices = false;
        }
    }

    private void RefreshDeviceGroups(IReadOnlyCollection<DevicePreviewModel> scopedDevices)
    {
        var customNames = CustomGroupNames;
        // Counts are keyed by the normalized group name, case-insensitively, so names that differ
        // only in case share one bucket.
        var countsByGroup = scopedDevices
            .GroupBy(item => NormalizeDeviceGroupKey(item.EffectiveGroupName), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var onlineByGroup = scopedDevices
            .GroupBy(item => NormalizeDeviceGroupKey(item.EffectiveGroupName), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Count(item => item.IsKnownOnline),
                StringComparer.OrdinalIgnoreCase);
        var activeKeys = new HashSet<string>(
            new[] { DeviceGroupAllKey }.Concat(customNames),
            StringComparer.OrdinalIgnoreCase);
        // If the selected group was deleted or never existed, the filter falls back to all
        // devices.
        if (!activeKeys.Contains(activeDeviceGroupKey)) activeDeviceGroupKey = DeviceGroupAllKey;

        var nextGroups = new List<DeviceGroupFilterModel>();
        // The all-devices entry is added first, so it always heads the list with the total and
        // online counts for the scope.
        AddGroup(DeviceGroupAllKey, "我的设备", false, scopedDevices.Count,
            scopedDevices.Count(item => item.IsKnownOnline));

        void AddGroup(string key, string label, bool isCustom, int count, int online)
        {
            // An existing filter model with the same key is reused, so bound items keep their
            // identity and only their counts and selection change.
            var group = deviceGroups.FirstOrDefault(item =>
                string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase)) ??
                new DeviceGroupFilterModel { Key = key, Label = label, IsCustom = isCustom };
            group.Count = count;
            group.OnlineCount = online;
            group.IsSelected = string.Equals(activeDeviceGroupKey, key, StringComparison.OrdinalIgnoreCase);
            nextGroups.Add(group);
        }
        foreach (var name in customNames)
        {
            // A custom group with no devices is missing from the dictionaries, so TryGetValue
            // leaves both counts at 0 and the group still appears.
            countsByGroup.TryGetValue(name, out var count);
            onlineByGroup.TryGetValue(name, out var online);
            AddGroup(name, name, true, count, online);
        }
        DeviceCollectionReconciler.Apply(deviceGroups, nextGroups);
        OnPropertyChanged(nameof(SelectedGroup));
    }

    private bool MatchesActiveDeviceGroup(DevicePreviewModel item) =>
        string.Equals(
            NormalizeDeviceGroupKey(item.EffectiveGroupName),
            activeDeviceGroupKey,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank names are dropped, and names that differ only in case are collapsed, keeping the first
    /// one.
    /// </summary>
    public IReadOnlyList<string> CustomGroupNames =>
        deviceGroupStore.GroupNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static string? ValidateDeviceGroupName(string? groupName)
    {
        // Validation runs on the trimmed name. For example, "  Lab  " becomes "Lab", which is 3
        // characters and passes.
        var normalized = groupName?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return "分组名称不能为空。";
        if (normalized.Length > 80)
            return "分组名称不能超过80个字符。";
        if (normalized.Any(char.IsControl))
            return "分组名称不能包含换行或控制字符。";
        // Reserved labels and keys are refused case-insensitively, so a custom group cannot
        // collide with the built-in entries.
        if (new[] { "我的设备", "未分组", DeviceGroupAllKey, DeviceGroupUngroupedKey }
            .Contains(normalized, StringComparer.OrdinalIgnoreCase))
            return "这是保留名称，请换一个分组名。";
        return null;
    }

    public bool CreateDeviceGroup(string? groupName)
    {
        if (!CanEditAccountGroups()) return false;
        var normalized = groupName?.Trim();
        var validationError = ValidateDeviceGroupName(normalized);
        if (validationError is not null)
        {
            StatusMessage = validationError;
            return false;
        }
        // The limit of 100 is counted on distinct non-blank names, the same set the filter list
        // shows.
        if (CustomGroupNames.Count >= 100)
        {
            StatusMessage = "每个账号最多100个分组，请先删除不用的分组。";
            return false;
        }
        // A false result from the store is reported as a duplicate name.
        if (!deviceGroupStore.CreateGroup(normalized!))
        {
            StatusMessage = $"分组“{normalized}”已存在。";
            return false;
        }

        // The list is refreshed before saving, so the new empty group appears at once with zero
        // counts.
        RefreshVisibleDevices();
        const string saving = "正在保存账号分组…";
        var savedLocally = $"已在本机新建分组“{normalized}”。";
        // When automatic sync is on and supported, the message says the save is in progress.
        // Otherwise it says the group was created only on this machine.
        StatusMessage = automaticWorkspaceSynchronization && !workspaceSyncUnsupported ?
            saving : savedLocally;
        QueueAccountGroupSave();
        return true;
    }

    /// <summary>
    /// CreateDeviceGroup for the create dialog: a refusal hands back the reason it set as the
    /// status message, so the dialog can show it and stay open.
    /// </summary>
    public bool TryCreateDeviceGroup(string? groupName, out string? validationError)
    {
        var created = CreateDeviceGroup(groupName);
        validationError = created ? null : StatusMessage;
        return created;
    }

    public void DeleteDeviceGroup(DeviceGroupFilterModel group)
    {
        if (!CanEditAccountGroups()) return;
        // Only custom groups can be deleted. The all-devices entry is built with IsCustom false.
        if (!group.IsCustom)
        {
            StatusMessage = "只有自建分组可以删除。";
            return;
        }

        // The group is removed by its label. Devices assigned to it are moved back to no custom
        // group, matched case-insensitively.
        deviceGroupStore.DeleteGroup(group.Label);
        foreach (var item in devices.Where(item =>
            string.Equals(item.CustomGroupName, group.Label, StringComparison.OrdinalIgnoreCase)))
            item.CustomGroupName = null;
        // When the deleted group was the active filter, the view returns to all devices before the
        // refresh.
        if (string.Equals(activeDeviceGroupKey, group.Key, StringComparison.OrdinalIgnoreCase))
            activeDeviceGroupKey = DeviceGroupAllKey;

        RefreshVisibleDevices();
        const string saving = "正在保存账号分组…";
        var savedLocally = $"已在本机删除分组“{group.Label}”，组内设备回到我的设备。";
        StatusMessage = automaticWorkspaceSynchronization && !workspaceSyncUnsupported ?
            saving : savedLocally;
        QueueAccountGroupSave();
    }
}
