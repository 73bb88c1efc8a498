/*
 * Exposes the workspace's state to data binding: stored flags (busy, signed in, zoom, tile size,
 * focused device, viewer URI) plus counts, labels and Visibility values that are recomputed from
 * the devices and visibleDevices collections on every get. Derived getters keep no state of their
 * own, so each stored setter raises change notifications for the properties that read it and tells
 * the affected commands to re-query CanExecute. The per-device predicates pass sessionGeneration
 * to IsCurrentDevice. ResetForLoggedOut increments that generation, cancels background polling,
 * releases iOS connections, unhooks and clears the device lists and restores defaults before
 * refreshing the aggregates.
 */
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using calveLor.Models;
using calveLor.Services;
using Microsoft.UI.Xaml;

namespace calveLor.ViewModels;

public sealed partial class MainViewModel
{
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // SetProperty returns false when the value is unchanged, so repeated assignments of
            // the same value raise no property or command notifications.
            if (SetProperty(ref isBusy, value, nameof(IsBusy)))
            {
                SyncWorkspaceCommand.NotifyCanExecuteChanged();
                RefreshWorkspaceCommand.NotifyCanExecuteChanged();
                OpenDeviceCommand.NotifyCanExecuteChanged();
                ReconnectDeviceCommand.NotifyCanExecuteChanged();
                StartDeviceCommand.NotifyCanExecuteChanged();
                StopDeviceCommand.NotifyCanExecuteChanged();
                RestartDeviceCommand.NotifyCanExecuteChanged();
                EnterFocusedDeviceCommand.NotifyCanExecuteChanged();
                RestartFocusedDeviceCommand.NotifyCanExecuteChanged();
                BatchActionCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsAuthenticated
    {
        get => isAuthenticated;
        private set
        {
            // CardsVisibility and ScreenWallVisibility are raised here as well because they pass
            // through DeviceWallVisibility, which reads IsAuthenticated.
            if (SetProperty(ref isAuthenticated, value, nameof(IsAuthenticated)))
            {
                OnPropertyChanged(nameof(AccountDisplayName));
                OnPropertyChanged(nameof(WorkspaceMaskVisibility));
                OnPropertyChanged(nameof(AuthenticatedVisibility));
                OnPropertyChanged(nameof(UnauthenticatedVisibility));
                OnPropertyChanged(nameof(DeviceWallVisibility));
                OnPropertyChanged(nameof(CardsVisibility));
                OnPropertyChanged(nameof(ScreenWallVisibility));
                OnPropertyChanged(nameof(EmptyWorkspaceVisibility));
            }
        }
    }

    public double ZoomPercent
    {
        get => zoomPercent;
        set
        {
            // ZoomLabel formats with no decimals, so 125 shows as "125%"; ApplyCardMetrics runs
            // after the new value is stored, so it reads the updated zoom.
            if (SetProperty(ref zoomPercent, value, nameof(ZoomPercent)))
            {
                OnPropertyChanged(nameof(ZoomLabel));
                ApplyCardMetrics();
            }
        }
    }

    public double DeviceWallItemWidth
    {
        get => deviceWallItemWidth;
        private set => SetProperty(ref deviceWallItemWidth, value, nameof(DeviceWallItemWidth));
    }

    public double DeviceWallItemHeight
    {
        get => deviceWallItemHeight;
        private set => SetProperty(ref deviceWallItemHeight, value, nameof(DeviceWallItemHeight));
    }

    public DevicePreviewModel? FocusedDevice
    {
        get => focusedDevice;
        private set
        {
            if (SetProperty(ref focusedDevice, value, nameof(FocusedDevice)))
            {
                OnPropertyChanged(nameof(HasFocusedDevice));
                OnPropertyChanged(nameof(FocusCaption));
                OnPropertyChanged(nameof(FocusSubtitle));
                OnPropertyChanged(nameof(CanOpenFocusedDevice));
                // The focused-device commands take FocusedDevice as their target, so their enabled
                // state must be re-queried whenever it changes.
                EnterFocusedDeviceCommand.NotifyCanExecuteChanged();
                RestartFocusedDeviceCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public Uri? FocusWebViewUri
    {
        get => focusWebViewUri;
        private set
        {
            // A non-null URI is silently dropped while the focused device reports an open detached
            // viewer, and no notification is raised; null always passes this check, so clearing
            // the embedded viewer still works.
            if (value is not null && FocusedDevice?.IsDetachedViewerOpen == true)
            {
                return;
            }

            if (SetProperty(ref focusWebViewUri, value, nameof(FocusWebViewUri)))
            {
                // The placeholder and the viewer are exact complements of each other, both keyed
                // on whether the URI is null.
                OnPropertyChanged(nameof(ViewerPlaceholderVisibility));
                OnPropertyChanged(nameof(ViewerVisibility));
            }
        }
    }

    public string AccountDisplayName => IsAuthenticated ? LoginAccount : "未登录";

    public string WalletSummary => WalletBalance.ToString();

    /// <summary>
    /// Compares against the same placeholder text that ResetForLoggedOut writes into LastSyncTime,
    /// so a reset session shows the not-synced form.
    /// </summary>
    public string LastSyncLabel => LastSyncTime == "未同步"
        ? "最近同步：未同步 | 版本：v0.1.105-preview-zh-cn"
        : "最近同步：" + LastSyncTime + " | 版本：v0.1.105-preview-zh-cn";

    public string ZoomLabel => $"{ZoomPercent:0}%";

    public string TotalDevicesSummary => $"全部设备：{TotalDevices}";

    public string MyDevicesSummary => "我的设备";

    public string SelectedDevicesSummary => $"已选择：{SelectedDevices}";

    public int VisibleDeviceCount => visibleDevices.Count;

    public bool HasVisibleDevices => VisibleDeviceCount > 0;

    /// <summary>
    /// VisibleDeviceCount counts the filtered list, while MyDevices counts every device that passes
    /// MatchesMine.
    /// </summary>
    public string WorkspaceFooterSummary => $"显示 {VisibleDeviceCount} / {MyDevices} 台 · 已选择 {SelectedDevices} 台";

    public Visibility AuthenticatedVisibility => IsAuthenticated ? Visibility.Visible : Visibility.Collapsed;

    public Visibility UnauthenticatedVisibility => IsAuthenticated ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// While signed in, exactly one of DeviceWallVisibility and EmptyWorkspaceVisibility is
    /// Visible; when signed out, both are Collapsed.
    /// </summary>
    public Visibility DeviceWallVisibility =>
        IsAuthenticated && visibleDevices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EmptyWorkspaceVisibility =>
        IsAuthenticated && visibleDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// MyDevices of zero means the account has no devices at all; any other value means the current
    /// filter hides every device.
    /// </summary>
    public string EmptyWorkspaceTitle => MyDevices == 0 ? "暂无设备" : "当前筛选没有设备";

    public string EmptyWorkspaceDescription => MyDevices == 0
        ? "当前账号暂未分配设备。分配后点击刷新即可查看。"
        : "试试其他关键词、分组或在线状态，也可以清除筛选查看全部设备。";

    /// <summary>
    /// The restore button appears only when owned devices exist but none pass the filter; for
    /// example, 8 owned and 0 visible shows it, while 0 owned hides it.
    /// </summary>
    public Visibility RestoreAllDevicesVisibility =>
        IsAuthenticated && MyDevices > 0 && visibleDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool IsSmallMode => CurrentMode == ModeSmall;

    public bool IsCardMode => CurrentMode == ModeCards;

    /// <summary>
    /// Screen-wall mode is the same state as small mode, so ScreenWallVisibility and
    /// ZoomControlsVisibility both follow ModeSmall.
    /// </summary>
    public bool IsScreenWallMode => IsSmallMode;

    public Visibility CardsVisibility => IsCardMode ? DeviceWallVisibility : Visibility.Collapsed;

    public Visibility ScreenWallVisibility => IsScreenWallMode ? DeviceWallVisibility : Visibility.Collapsed;

    public Visibility ZoomControlsVisibility => IsScreenWallMode ? Visibility.Visible : Visibility.Collapsed;

    public string CurrentModeLabel => IsCardMode ? "设备卡片" : "屏幕墙";

    /// <summary>
    /// Example: 12 visible of 12 owned gives the short form, and 5 of 12 gives the "显示 5 / 12"
    /// form; OnlineDevices counts over all devices, not only the visible ones.
    /// </summary>
    public string WorkspaceSubtitle => visibleDevices.Count == MyDevices
        ? $"{MyDevices} 台设备 · {OnlineDevices} 台在线"
        : $"显示 {visibleDevices.Count} / {MyDevices} 台 · {OnlineDevices} 台在线";

    public bool IsFocusMode => CurrentMode == ModeFocus;

    public bool IsOriginalMode => CurrentMode == ModeOriginal;

    public bool HasFocusedDevice => FocusedDevice is not null;

    public bool CanOpenFocusedDevice
    {
        get
        {
            var device = FocusedDevice;
            return device is not null && (device.CanRequestLiveSession || device.CanReuseAcceptedStartSession);
        }
    }

    public int TotalDevices => devices.Count;

    public int OnlineDevices => devices.Count(item => item.IsKnownOnline);

    public int OfflineDevices => devices.Count(item => item.IsKnownOffline);

    /// <summary>
    /// PendingDevices and UnknownDevices can overlap: a device awaiting power status with an
    /// unknown power state, but no pending device state, is counted in both.
    /// </summary>
    public int PendingDevices => devices.Count(item => item.IsDeviceStatePending || item.IsAwaitingPowerStatus);

    public int UnknownDevices => devices.Count(item => item.HasUnknownPowerState && !item.IsDeviceStatePending);

    /// <summary>
    /// Only visible devices count, so a selection hidden by the current filter is left out of
    /// SelectedDevices and HasSelection.
    /// </summary>
    public int SelectedDevices => visibleDevices.Count(item => item.IsSelected);

    public bool HasSelection => SelectedDevices > 0;

    public bool IsAllVisibleSelected
    {
        // An empty visible list reads as false. The setter stores nothing and instead selects or
        // clears through SelectAllVisible or ClearSelection.
        get => visibleDevices.Count > 0 && visibleDevices.All(item => item.IsSelected);
        set
        {
            if (value)
            {
                SelectAllVisible();
                return;
            }

            ClearSelection();
        }
    }

    public bool HasStartableSelection => visibleDevices.Any(item => item.IsSelected && CanStartDevice(item));

    public bool HasStoppableSelection => visibleDevices.Any(item => item.IsSelected && CanStopDevice(item));

    /// <summary>
    /// True when a selected current device that can enter a session already has its detached viewer
    /// window open.
    /// </summary>
    public bool HasExistingWindowSelection => visibleDevices.Any(item =>
        item.IsSelected &&
        IsCurrentDevice(item, sessionGeneration) &&
        item.CanEnterSession &&
        item.IsDetachedViewerOpen);

    public Visibility SelectionActionsVisibility => HasSelection ? Visibility.Visible : Visibility.Collapsed;

    public int MyDevices => devices.Count(MatchesMine);

    public Visibility WorkspaceMaskVisibility => IsAuthenticated ? Visibility.Collapsed : Visibility.Visible;

    public Visibility FocusAreaVisibility => Visibility.Collapsed;

    public Visibility ViewerPlaceholderVisibility => FocusWebViewUri is null ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ViewerVisibility => FocusWebViewUri is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The frame height is a fixed 900 in original mode and 680 in every other mode.
    /// </summary>
    public double ViewerFrameHeight => IsOriginalMode ? 900 : 680;

    public string ViewerModeSummary => IsCardMode
        ? "启动成功后打开独立窗口；卡片不会加载后台小屏。"
        : "屏幕墙按需连接画面；切换视图不会停止设备或关闭独立窗口。";

    public string FocusCaption => FocusedDevice is not null
        ? "当前聚焦：" + FocusedDevice.DisplayName + " / " + FocusedDevice.EnvironmentSerial
        : "当前未聚焦设备";

    public string FocusSubtitle
    {
        get
        {
            if (FocusedDevice is null)
            {
                return "请先选择一台设备，再手动连接画面。";
            }

            // iOS devices show their host and runtime status; every other device shows the
            // BratebexStatusLabel instead.
            return FocusedDevice.IsIOS
                ? $"{FocusedDevice.BrandModel} / {FocusedDevice.GroupName} / 绑定用户：{FocusedDevice.BoundUser} / iOS Host：{FocusedDevice.RuntimeStatus} / 宿主机：{FocusedDevice.HostStatus}"
                : $"{FocusedDevice.BrandModel} / {FocusedDevice.GroupName} / 绑定用户：{FocusedDevice.BoundUser} / BrateBex：{FocusedDevice.BratebexStatusLabel}";
        }
    }

    /// <summary>
    /// Unlike CanOpenFocusedDevice, this also requires the device to belong to the current session
    /// generation and refuses a device whose detached viewer is already open.
    /// </summary>
    private bool CanOpenDevice(DevicePreviewModel? device) =>
        device is not null &&
        (device.CanRequestLiveSession || device.CanReuseAcceptedStartSession) &&
        IsCurrentDevice(device, sessionGeneration) &&
        !device.IsDetachedViewerOpen;

    private bool CanReconnectDevice(DevicePreviewModel? device) =>
        device?.CanReconnectLiveView == true && device.CanRequestLiveSession && IsCurrentDevice(device, sessionGeneration);

    /// <summary>
    /// Start and stop are never offered for iOS devices, whatever CanStartAction or CanStopAction
    /// report.
    /// </summary>
    private bool CanStartDevice(DevicePreviewModel? device) =>
        device is not null && IsCurrentDevice(device, sessionGeneration) && !device.IsIOS && device.CanStartAction;

    private bool CanStopDevice(DevicePreviewModel? device) =>
        device is not null && IsCurrentDevice(device, sessionGeneration) && !device.IsIOS && device.CanStopAction;

    private bool CanRestartFocusedDevice() =>
        CanRestartDevice(FocusedDevice);

    private bool CanRestartDevice(DevicePreviewModel? device) =>
        device?.CanRestartPower == true && IsCurrentDevice(device, sessionGeneration);

    /// <summary>
    /// Called when device state changes outside the setters above; it refreshes every per-device
    /// command and then the three selection flags.
    /// </summary>
    private void NotifyDeviceControlCommandState()
    {
        OpenDeviceCommand.NotifyCanExecuteChanged();
        ReconnectDeviceCommand.NotifyCanExecuteChanged();
        StartDeviceCommand.NotifyCanExecuteChanged();
        StopDeviceCommand.NotifyCanExecuteChanged();
        RestartDeviceCommand.NotifyCanExecuteChanged();
        EnterFocusedDeviceCommand.NotifyCanExecuteChanged();
        RestartFocusedDeviceCommand.NotifyCanExecuteChanged();
        RefreshSelectionActionState();
    }

    private void RefreshSelectionActionState()
    {
        OnPropertyChanged(nameof(HasStartableSelection));
        OnPropertyChanged(nameof(HasStoppableSelection));
        OnPropertyChanged(nameof(HasExistingWindowSelection));
    }

    public void SetLoginAccount(string account)
    {
        // A null account becomes an empty string, and surrounding whitespace is trimmed.
        LoginAccount = account?.Trim() ?? string.Empty;
    }

    public void ResetForLoggedOut(bool preserveIOSConnections = false, bool clearLogin = true)
    {
        // The generation is incremented first, so every IsCurrentDevice check made from here on
        // receives the new value.
        sessionGeneration++;
        StopWorkspaceSynchronization();
        // Iterates over a snapshot copy, so the devices list itself is not enumerated while
        // CancelLineQualityCheck runs.
        foreach (var device in devices.ToArray())
        {
            CancelLineQualityCheck(device);
        }
        powerStatusMessageOwner = null;
        foreach (var poll in powerStatusPolls.Values.ToArray())
        {
            // TrySetResult resolves every awaiter of a pending poll with Superseded before its
            // token is cancelled; a poll that has already completed keeps its existing result.
            poll.Completion.TrySetResult(ViewerPowerOutcome.Superseded);
            poll.Cancellation.Cancel();
        }
        powerStatusPolls.Clear();
        foreach (var cancellation in powerStatusReadCancellations.Values.ToArray())
        {
            cancellation.Cancel();
        }
        authenticatedAccount = string.Empty;
        activeOperationCount = 0;
        savedRemarkRevisions.Clear();
        deviceGroupStore.ClearAccount();
        // Cancel comes before Dispose, and the field is then nulled so later code does not touch
        // the disposed source.
        liveResizeDebounceSource?.Cancel();
        liveResizeDebounceSource?.Dispose();
        liveResizeDebounceSource = null;
        pendingTileResize.Clear();
        pendingTileRestore.Clear();
        detachedViewerLeases.Clear();
        detachedIOSSessionRequests.Clear();
        var preservedLocalDataCleanupRequired = false;
        try
        {
            // The flag is inverted: preserveIOSConnections=true passes false. An IOException does
            // not abort the reset; it only switches the final status message.
            ReleaseIOSConnections(!preserveIOSConnections);
        }
        catch (IOException)
        {
            preservedLocalDataCleanupRequired = true;
        }
        foreach (var device in devices)
        {
            // The handler is detached before the lists are cleared, so devices removed here no
            // longer raise changes into this view model.
            device.PropertyChanged -= OnDevicePropertyChanged;
            device.InvalidateLiveSession();
            device.CanControl = false;
        }
        devices.Clear();
        visibleDevices.Clear();
        deviceGroups.Clear();
        ownedDeviceIds.Clear();
        SearchQuery = string.Empty;
        activeDeviceGroupKey = DeviceGroupAllKey;
        // FocusedDevice is cleared before FocusWebViewUri, and null passes the detached-viewer
        // guard, so the viewer URI is always reset.
        FocusedDevice = null;
        FocusWebViewUri = null;
        WalletBalance = 0;
        LastSyncTime = "未同步";
        IsAuthenticated = false;
        if (clearLogin) LoginAccount = string.Empty;
        activeConnectionFilterKey = "all";
        // Only the filter item keyed "all" is left selected, matching activeConnectionFilterKey.
        foreach (var item in connectionFilters)
        {
            item.IsSelected = item.Key == "all";
        }
        // Setting IsBusy back to false refreshes every command's CanExecute. The tile size is
        // written directly to 174 by 570 without calling ApplyCardMetrics.
        IsBusy = false;
        DeviceWallItemWidth = 174d;
        DeviceWallItemHeight = 570d;
        StatusMessage = preservedLocalDataCleanupRequired
            ? "账号已退出，但本机连接记录未能清除，请检查存储权限后重试。"
            : "请先登录 RalteVel 账号，然后再进入云手机工作台。";
        // Runs last, so the aggregate values are recomputed from the cleared collections and reset
        // fields.
        RefreshAggregateState();
    }
}
