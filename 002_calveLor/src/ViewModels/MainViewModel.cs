/*
 * Holds the state behind the device wall: the full device list, the filtered visible list, the
 * group and connection filters, the view mode, the status text, and per-device bookkeeping for
 * detached viewer windows and power status. A session generation counter goes up when the login
 * account really changes, and leases and busy operations carry it, so results that finish after
 * the session changed are ignored by IsCurrentSession and IsCurrentDevice. A detached viewer goes
 * through BeginDetachedViewer, then ReportDetachedViewerOpened, then EndDetachedViewer or
 * CancelDetachedViewer, and each step is checked against the lease token. Status text carries a
 * revision number, so a power operation only updates or clears a message it set itself. Changing
 * the search text, the scope or the connection filter re-runs RefreshVisibleDevices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using calveLor.Models;
using calveLor.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using Windows.Storage.Pickers;

namespace calveLor.ViewModels
{
    public sealed partial class MainViewModel : BaseViewModel
    {
        public const string ScopeMine = "mine";
        public const string ModeCards = "cards";
        public const string ModeSmall = "small";
        public const string ModeFocus = "focus";
        public const string ModeOriginal = "original";
        private const int IOSSessionRedirectWaitMs = 15000;
        /// <summary>
        /// Keys for the "all" and "ungrouped" group filters; the group filter starts on the all
        /// key.
        /// </summary>
        private const string DeviceGroupAllKey = "__all";
        private const string DeviceGroupUngroupedKey = "__ungrouped";

        private readonly RalteVelApiClient apiClient;
        private readonly DeviceGroupStore deviceGroupStore;
        private readonly DeviceOrderStore deviceOrderStore;
        private readonly WorkspaceViewPreferences viewPreferences;
        private readonly DispatcherQueue dispatcherQueue;
        /// <summary>
        /// devices is the full set and visibleDevices the filtered subset exposed as
        /// VisibleDevices. IsCurrentDevice requires membership in devices, so a device dropped from
        /// it fails every lease and power-message check.
        /// </summary>
        private readonly ObservableCollection<DevicePreviewModel> devices = new();
        private readonly ObservableCollection<DevicePreviewModel> visibleDevices = new();
        private readonly ObservableCollection<DeviceGroupFilterModel> deviceGroups = new();
        private readonly ObservableCollection<DeviceGroupFilterModel> connectionFilters = new();
        /// <summary>
        /// Ids compare case-insensitively, so ids that differ only in letter case count as one
        /// entry.
        /// </summary>
        private readonly HashSet<string> ownedDeviceIds = new(StringComparer.OrdinalIgnoreCase);
        private bool isRefreshingVisibleDevices;
        private string loginAccount = string.Empty;
        private string searchQuery = string.Empty;
        private string activeScope = ScopeMine;
        private string activeDeviceGroupKey = DeviceGroupAllKey;
        private string activeConnectionFilterKey = "all";
        private string currentMode = ModeCards;
        private string statusMessage = "请先登录 RalteVel 账号，然后进入云手机工作台。";
        /// <summary>
        /// Goes up on every StatusMessage write, even when the text is unchanged; a power-status
        /// owner keeps the revision it was given to detect later writes by anyone else.
        /// </summary>
        private long statusMessageRevision;
        /// <summary>
        /// Set only by BeginPowerStatusMessage and reset to null by every StatusMessage write.
        /// </summary>
        private PowerStatusMessageOwner powerStatusMessageOwner;
        private string lastSyncTime = "未同步";
        private int walletBalance;
        private readonly Dictionary<DevicePreviewModel, long> savedRemarkRevisions = new();
        private bool isBusy;
        /// <summary>
        /// Number of overlapping busy operations; IsBusy stays true while it is above zero.
        /// </summary>
        private int activeOperationCount;
        private long nextRemarkRevision;
        private bool isAuthenticated;
        private double zoomPercent = 72;
        private double deviceWallItemWidth = 174;
        private double deviceWallItemHeight = 570;
        private DevicePreviewModel? focusedDevice;
        private Uri? focusWebViewUri;
        /// <summary>
        /// Devices waiting for a tile resize or a tile restore; RestorePendingTile consumes restore
        /// entries only once the device is visible.
        /// </summary>
        private readonly HashSet<DevicePreviewModel> pendingTileResize = new();
        private readonly HashSet<DevicePreviewModel> pendingTileRestore = new();
        /// <summary>
        /// At most one detached viewer lease per device; BeginDetachedViewer overwrites the entry
        /// and ReleaseDetachedViewer removes it.
        /// </summary>
        private readonly Dictionary<DevicePreviewModel, DetachedViewerLease> detachedViewerLeases = new();
        private readonly Dictionary<DevicePreviewModel, DetachedIOSSessionRequest> detachedIOSSessionRequests = new();
        private readonly HashSet<DevicePreviewModel> activePowerStatusQueries = new();
        private readonly Dictionary<DevicePreviewModel, CancellationTokenSource> powerStatusReadCancellations = new();
        private readonly Dictionary<DevicePreviewModel, PowerStatusPoll> powerStatusPolls = new();
        private readonly Dictionary<DevicePreviewModel, LineQualityCheck> lineQualityChecks = new();
        private CancellationTokenSource? liveResizeDebounceSource;
        private long nextLineQualityRevision;
        /// <summary>
        /// Clock used for power status timing; defaults to TimeProvider.System when none is
        /// injected.
        /// </summary>
        private readonly TimeProvider powerStatusTimeProvider;
        private readonly bool automaticPowerStatusQueries;
        private readonly bool automaticWorkspacePowerRecovery;
        private long nextDetachedViewerLease;
        /// <summary>
        /// Goes up in the LoginAccount setter; compared by IsCurrentSession against the generation
        /// captured when work began.
        /// </summary>
        private long sessionGeneration;
        private string authenticatedAccount = string.Empty;
        private readonly IOSConnectionStore iosConnectionStore;
        /// <summary>
        /// iOS connection state keyed by both account and device id, so the same device id under
        /// two accounts keeps separate entries.
        /// </summary>
        private readonly Dictionary<(string Account, string DeviceId), IOSConnectionState> iosConnections = new();
        private readonly bool automaticWorkspaceSynchronization;
        private CancellationTokenSource? workspaceSyncCancellation;
        private Task workspaceSyncTask = Task.CompletedTask;
        /// <summary>
        /// Lets only one holder in at a time; workspaceSyncTask starts as already completed, so
        /// awaiting it before the first sync returns at once.
        /// </summary>
        private readonly SemaphoreSlim workspaceSyncGate = new(1, 1);
        private bool workspaceSyncUnsupported;
        private bool legacyPowerUnsupported;
        private bool accountGroupsReady;
        private bool localGroupMigrationBlocked;
        private bool accountGroupsSaving;
        private long accountGroupRevision;
        private int fallbackPowerIndex;
        /// <summary>
        /// Latest power fact per device: when it was checked and when it was observed.
        /// </summary>
        private readonly Dictionary<DevicePreviewModel, (long CheckedAt, DateTimeOffset ObservedAt)> workspacePowerFacts = new();
        private string groupSyncNotice = string.Empty;

        /// <summary>
        /// Every dependency is optional and falls back to a default instance. The automatic* flags
        /// switch background power queries, power recovery and workspace sync on or off. When no
        /// IOSConnectionStore is passed and persistIOSConnections is false, the store field is left
        /// null.
        /// </summary>
        public MainViewModel(RalteVelApiClient? apiClient = null, DeviceGroupStore? deviceGroupStore = null, DeviceOrderStore? deviceOrderStore = null, WorkspaceViewPreferences? viewPreferences = null, TimeProvider? powerStatusTimeProvider = null, bool automaticPowerStatusQueries = true, bool automaticWorkspacePowerRecovery = true, bool automaticWorkspaceSynchronization = true, IOSConnectionStore? iosConnectionStore = null, bool persistIOSConnections = true)
        {
            this.apiClient = apiClient ?? new RalteVelApiClient(ClientEnvironment.ApiBaseUrl);
            this.iosConnectionStore = iosConnectionStore ?? (persistIOSConnections ? new IOSConnectionStore() : null!);
            this.deviceGroupStore = deviceGroupStore ?? new DeviceGroupStore(null);
            this.deviceOrderStore = deviceOrderStore ?? new DeviceOrderStore(null);
            this.viewPreferences = viewPreferences ?? new WorkspaceViewPreferences(null, true);
            this.powerStatusTimeProvider = powerStatusTimeProvider ?? TimeProvider.System;
            this.automaticPowerStatusQueries = automaticPowerStatusQueries;
            this.automaticWorkspacePowerRecovery = automaticWorkspacePowerRecovery;
            this.automaticWorkspaceSynchronization = automaticWorkspaceSynchronization;
            // The stored preference replaces the ModeCards default before any binding reads
            // CurrentMode.
            currentMode = this.viewPreferences.Mode;
            Title = "RalteVel Windows 群控端 v0.1.105-preview-zh-cn";
            // Captures the dispatcher of the constructing thread; GetForCurrentThread returns null
            // on a thread that has no dispatcher queue.
            dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            // SyncWorkspaceCommand, exposed again as LoginCommand, only needs the view model to be
            // idle; RefreshWorkspaceCommand also needs a signed-in session and runs the same
            // SyncWorkspaceAsync.
            SyncWorkspaceCommand = new AsyncRelayCommand(SyncWorkspaceAsync, () => !IsBusy);
            RefreshWorkspaceCommand = new AsyncRelayCommand(SyncWorkspaceAsync, () => !IsBusy && IsAuthenticated);
            FocusDeviceCommand = new AsyncRelayCommand<DevicePreviewModel?>(FocusDeviceAsync);
            // Per-device commands allow concurrent runs, so actions on different tiles do not wait
            // for each other.
            OpenDeviceCommand = new AsyncRelayCommand<DevicePreviewModel?>(OpenDeviceAsync, CanOpenDevice, AsyncRelayCommandOptions.AllowConcurrentExecutions);
            ReconnectDeviceCommand = new AsyncRelayCommand<DevicePreviewModel?>(ReconnectDeviceLiveViewAsync, CanReconnectDevice, AsyncRelayCommandOptions.AllowConcurrentExecutions);
            StartDeviceCommand = new AsyncRelayCommand<DevicePreviewModel?>(StartDeviceAsync, CanStartDevice, AsyncRelayCommandOptions.AllowConcurrentExecutions);
            StopDeviceCommand = new AsyncRelayCommand<DevicePreviewModel?>(async (DevicePreviewModel? device) => await StopDeviceAsync(device), CanStopDevice, AsyncRelayCommandOptions.AllowConcurrentExecutions);
            RestartDeviceCommand = new AsyncRelayCommand<DevicePreviewModel?>(RestartDeviceAsync, CanRestartDevice, AsyncRelayCommandOptions.AllowConcurrentExecutions);
            EnterFocusedDeviceCommand = new AsyncRelayCommand(EnterFocusedDeviceAsync, () => CanOpenFocusedDevice);
            RestartFocusedDeviceCommand = new AsyncRelayCommand(RestartFocusedDeviceAsync, CanRestartFocusedDevice);
            BatchActionCommand = new AsyncRelayCommand<string?>(RunBatchActionAsync, _ => !IsBusy);
            SelectAllVisibleCommand = new RelayCommand(SelectAllVisible);
            ClearSelectionCommand = new RelayCommand(ClearSelection);
            SelectDeviceGroupCommand = new RelayCommand<DeviceGroupFilterModel?>(SelectDeviceGroup);
            SelectVisibleDeviceCommand = new RelayCommand<DevicePreviewModel?>(SelectVisibleDevice);
            ClearFocusCommand = new RelayCommand(ClearFocus);
            ChangeModeCommand = new RelayCommand<string?>(ChangeMode);
            ChangeScopeCommand = new RelayCommand<string?>(ChangeScope);
            RestoreAllDevicesCommand = new RelayCommand(RestoreAllDevices);
            // The five fixed connection filters; "all" starts selected to match the initial
            // activeConnectionFilterKey.
            connectionFilters.Add(new DeviceGroupFilterModel { Key = "all", Label = "全部", IsSelected = true });
            connectionFilters.Add(new DeviceGroupFilterModel { Key = "online", Label = "在线" });
            connectionFilters.Add(new DeviceGroupFilterModel { Key = "offline", Label = "离线" });
            connectionFilters.Add(new DeviceGroupFilterModel { Key = "pending", Label = "处理中" });
            connectionFilters.Add(new DeviceGroupFilterModel { Key = "unknown", Label = "待核实" });
        }

        public ObservableCollection<DevicePreviewModel> VisibleDevices => visibleDevices;
        public ObservableCollection<DeviceGroupFilterModel> DeviceGroups => deviceGroups;
        /// <summary>
        /// Selection is derived from the IsSelected flags instead of a stored field; the setter
        /// ignores null and the filter that is already selected.
        /// </summary>
        public DeviceGroupFilterModel? SelectedGroup
        {
            get => deviceGroups.FirstOrDefault(item => item.IsSelected);
            set { if (value is not null && value != SelectedGroup) SelectDeviceGroup(value); }
        }
        public ObservableCollection<DeviceGroupFilterModel> ConnectionFilters => connectionFilters;
        public DeviceGroupFilterModel? SelectedConnectionFilter
        {
            get => connectionFilters.FirstOrDefault(item => item.IsSelected);
            set { if (value is not null && value != SelectedConnectionFilter) SelectConnectionFilter(value); }
        }

        /// <summary>
        /// Filters not in connectionFilters are ignored. Flags are reset by key,
        /// case-insensitively, so every item sharing the chosen key ends up selected and all others
        /// cleared.
        /// </summary>
        public void SelectConnectionFilter(DeviceGroupFilterModel filter)
        {
            if (filter is null || !connectionFilters.Contains(filter)) return;
            activeConnectionFilterKey = filter.Key;
            foreach (var item in connectionFilters)
                item.IsSelected = string.Equals(item.Key, activeConnectionFilterKey, StringComparison.OrdinalIgnoreCase);
            OnPropertyChanged(nameof(SelectedConnectionFilter));
            RefreshVisibleDevices();
            // Writing StatusMessage, even to empty text, also drops any power-message ownership.
            StatusMessage = string.Empty;
        }

        public IAsyncRelayCommand LoginCommand => SyncWorkspaceCommand;
        public IAsyncRelayCommand SyncWorkspaceCommand { get; }
        public IAsyncRelayCommand RefreshWorkspaceCommand { get; }
        public IAsyncRelayCommand<DevicePreviewModel?> FocusDeviceCommand { get; }
        public IAsyncRelayCommand<DevicePreviewModel?> OpenDeviceCommand { get; }
        public IAsyncRelayCommand<DevicePreviewModel?> ReconnectDeviceCommand { get; }
        public IAsyncRelayCommand<DevicePreviewModel?> StartDeviceCommand { get; }
        public IAsyncRelayCommand<DevicePreviewModel?> StopDeviceCommand { get; }
        public IAsyncRelayCommand<DevicePreviewModel?> RestartDeviceCommand { get; }
        public IAsyncRelayCommand EnterFocusedDeviceCommand { get; }
        public IAsyncRelayCommand RestartFocusedDeviceCommand { get; }
        public IAsyncRelayCommand<string?> BatchActionCommand { get; }
        public IRelayCommand SelectAllVisibleCommand { get; }
        public IRelayCommand ClearSelectionCommand { get; }
        public IRelayCommand<DeviceGroupFilterModel?> SelectDeviceGroupCommand { get; }
        public IRelayCommand<DevicePreviewModel?> SelectVisibleDeviceCommand { get; }
        public IRelayCommand ClearFocusCommand { get; }
        public IRelayCommand<string?> ChangeModeCommand { get; }
        public IRelayCommand<string?> ChangeScopeCommand { get; }
        public IRelayCommand RestoreAllDevicesCommand { get; }

        public long SessionGeneration => sessionGeneration;
        /// <summary>
        /// A device is current only if the generation matches, the user is signed in and the device
        /// is still in the full list.
        /// </summary>
        public bool IsCurrentDevice(DevicePreviewModel device, long generation) =>
            IsCurrentSession(generation) && IsAuthenticated && devices.Contains(device);

        /// <summary>
        /// Returns null when the device is stale, cannot enter a session, has no raw live URI or
        /// already has a viewer open. It also returns null for an iOS device whose tile is live on
        /// a launch-ticket URI. Tokens come from a pre-increment starting at 0, so the first lease
        /// is 1 and no lease is ever 0. WasTileActive records whether the tile was live or waiting
        /// for restore, so releasing the lease can bring it back.
        /// </summary>
        public long? BeginDetachedViewer(DevicePreviewModel device)
        {
            if (!IsCurrentDevice(device, sessionGeneration) || !device.CanEnterSession ||
                device.RawLiveViewUri is null || device.IsDetachedViewerOpen ||
                (device.IsIOS && device.TileLiveActive && IOSRemoteUri.IsLaunchTicket(device.RawLiveViewUri)))
                return null;
            var lease = new DetachedViewerLease(
                ++nextDetachedViewerLease,
                sessionGeneration,
                device.TileLiveActive || pendingTileRestore.Contains(device));
            detachedViewerLeases[device] = lease;
            pendingTileResize.Remove(device);
            pendingTileRestore.Remove(device);
            device.SetDetachedViewerLease(lease.Token);
            // The tile's live view is turned off and its URI cleared so the device is shown in a
            // single place; the focus pane's web view is cleared too when this device is focused.
            device.TileLiveActive = false;
            device.LiveViewUri = null;
            if (ReferenceEquals(FocusedDevice, device))
                FocusWebViewUri = null;
            return lease.Token;
        }

        /// <summary>
        /// The lease must match the dictionary entry and the device's own lease, and the session
        /// that created it must still be the current one.
        /// </summary>
        public bool IsDetachedViewerLeaseCurrent(DevicePreviewModel device, long lease) =>
            detachedViewerLeases.TryGetValue(device, out var current) &&
            current.Token == lease &&
            IsCurrentDevice(device, current.Generation) &&
            device.CanEnterSession &&
            device.HasDetachedViewerLease(lease);

        /// <summary>
        /// Returns false without touching the UI for a stale lease, so a late open report from an
        /// old window changes nothing.
        /// </summary>
        public bool ReportDetachedViewerOpened(DevicePreviewModel device, long lease)
        {
            if (!IsDetachedViewerLeaseCurrent(device, lease)) return false;
            device.LiveStateText = "已打开设备窗口";
            StatusMessage = $"{device.DisplayName} 已打开设备窗口。";
            return true;
        }

        /// <summary>
        /// End and Cancel both go through ReleaseDetachedViewer; Cancel marks the opening as
        /// failed, which skips the iOS launch-ticket branch.
        /// </summary>
        public bool EndDetachedViewer(DevicePreviewModel device, long lease, bool restoreTile = true) =>
            ReleaseDetachedViewer(device, lease, restoreTile, openingFailed: false);

        public bool CancelDetachedViewer(DevicePreviewModel device, long lease) =>
            ReleaseDetachedViewer(device, lease, restoreTile: true, openingFailed: true);

        private bool ReleaseDetachedViewer(DevicePreviewModel device, long lease, bool restoreTile, bool openingFailed)
        {
            // A missing entry or wrong token returns false and changes nothing, so a second
            // release of the same lease has no effect.
            if (!detachedViewerLeases.TryGetValue(device, out var pendingLease) || pendingLease.Token != lease)
                return false;
            // Computed before the dictionary entry is removed, because
            // IsDetachedViewerLeaseCurrent looks the lease up there.
            var current = IsDetachedViewerLeaseCurrent(device, lease);
            CancelDetachedIOSSessionRequest(device);
            detachedViewerLeases.Remove(device);
            // The dictionary entry is already gone at this point, so when the device holds a
            // different lease only the bookkeeping is dropped.
            if (!device.HasDetachedViewerLease(lease)) return false;
            device.SetDetachedViewerLease(0);
            pendingTileResize.Remove(device);
            // After a normal close of an iOS viewer on a launch ticket, the raw URI is cleared and
            // the user is asked to reconnect; the tile is not restored.
            if (!openingFailed && device.IsIOS && IOSRemoteUri.IsLaunchTicket(device.RawLiveViewUri))
            {
                device.RawLiveViewUri = null;
                device.LiveStateText = "iPhone 连接已关闭，点击重新连接";
                return true;
            }
            // The tile is restored only for a current lease whose tile was live when the viewer
            // opened and when the caller asked for it.
            if (!current || !restoreTile || !pendingLease.WasTileActive) return true;
            pendingTileRestore.Add(device);
            RestorePendingTile(device);
            return true;
        }

        /// <summary>
        /// A device that is not visible keeps its queued restore. Once it is visible, the entry is
        /// consumed even when a later check stops the restore, so each queued restore is tried at
        /// most once.
        /// </summary>
        private void RestorePendingTile(DevicePreviewModel device)
        {
            if (!pendingTileRestore.Contains(device) || !visibleDevices.Contains(device)) return;
            pendingTileRestore.Remove(device);
            if (!IsCurrentDevice(device, sessionGeneration) || !device.CanEnterSession ||
                device.IsDetachedViewerOpen || device.RawLiveViewUri is null ||
                device.HasUnknownPowerState || device.RequiresFreshSession) return;
            // Requested width follows the current zoom, and the measured viewport is reset to 0 so
            // the tile is measured again before it is resized.
            device.RequestedPhoneContentWidth = BrateBexLiveViewUriBuilder.PhoneWidthForZoom(ZoomPercent);
            device.MeasuredViewportWidth = 0;
            device.MeasuredViewportHeight = 0;
            device.TileLiveActive = true;
            device.LiveViewUri = BuildTileLiveViewUri(device, device.RawLiveViewUri);
            device.LiveStateText = "已从独立窗口返回小屏";
            ApplyCardHeight(device);
        }

        /// <summary>
        /// Failures for stale devices or sessions are dropped silently.
        /// </summary>
        public void ReportDetachedViewerOpenFailure(DevicePreviewModel device, long generation)
        {
            if (IsCurrentDevice(device, generation))
                StatusMessage = "独立窗口未能打开，请稍后重试。";
        }

        private bool IsCurrentSession(long generation) => generation == sessionGeneration;

        /// <summary>
        /// Calls from an old generation are ignored. For example, two operations that begin in the
        /// same generation make the count 2; when one ends the count is 1 and IsBusy stays true.
        /// </summary>
        private void BeginBusyOperation(long generation)
        {
            if (!IsCurrentSession(generation)) return;
            activeOperationCount++;
            IsBusy = true;
        }

        private void EndBusyOperation(long generation)
        {
            if (!IsCurrentSession(generation)) return;
            // Math.Max keeps the count at zero or above when more operations end than began.
            activeOperationCount = Math.Max(0, activeOperationCount - 1);
            IsBusy = activeOperationCount > 0;
        }

        public string LoginAccount
        {
            get => loginAccount;
            set
            {
                // Accounts compare trimmed and case-insensitively: changing "user " to "User"
                // keeps the session and only stores the new text, while a different account bumps
                // the generation and signs out.
                var normalized = value ?? string.Empty;
                if (!string.Equals(loginAccount.Trim(), normalized.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    sessionGeneration++;
                    if (IsAuthenticated)
                        ResetForLoggedOut(clearLogin: false);
                }
                if (SetProperty(ref loginAccount, normalized))
                    OnPropertyChanged(nameof(AccountDisplayName));
            }
        }

        public string SearchQuery
        {
            get => searchQuery;
            set
            {
                // Null becomes an empty string; SearchText is an alias, so its change event is
                // raised along with this one.
                if (SetProperty(ref searchQuery, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(SearchText));
                    RefreshVisibleDevices();
                }
            }
        }

        public string SearchText
        {
            get => SearchQuery;
            set => SearchQuery = value;
        }

        public string ActiveScope
        {
            get => activeScope;
            // Scope changes re-filter the visible devices right away.
            private set { if (SetProperty(ref activeScope, value)) RefreshVisibleDevices(); }
        }

        public string CurrentMode
        {
            get => currentMode;
            private set
            {
                // Every property derived from the mode is raised together so that bindings update
                // in one pass.
                if (SetProperty(ref currentMode, value))
                {
                    OnPropertyChanged(nameof(IsSmallMode));
                    OnPropertyChanged(nameof(IsFocusMode));
                    OnPropertyChanged(nameof(IsOriginalMode));
                    OnPropertyChanged(nameof(FocusAreaVisibility));
                    OnPropertyChanged(nameof(ViewerFrameHeight));
                    OnPropertyChanged(nameof(ViewerModeSummary));
                    OnPropertyChanged(nameof(IsCardMode));
                    OnPropertyChanged(nameof(IsScreenWallMode));
                    OnPropertyChanged(nameof(CardsVisibility));
                    OnPropertyChanged(nameof(ScreenWallVisibility));
                    OnPropertyChanged(nameof(ZoomControlsVisibility));
                    OnPropertyChanged(nameof(CurrentModeLabel));
                    OnPropertyChanged(nameof(SelectedWorkspaceMode));
                    OnPropertyChanged(nameof(WorkspaceSubtitle));
                }
            }
        }

        public string SelectedWorkspaceMode
        {
            get => CurrentMode;
            // Writes go through ChangeMode instead of setting CurrentMode directly.
            set => ChangeMode(value);
        }

        public string StatusMessage
        {
            get => statusMessage;
            private set
            {
                statusMessageRevision++;
                powerStatusMessageOwner = null;
                // The revision bump and the owner reset happen even when SetProperty sees the same
                // text, so repeating a message still ends power-message ownership.
                SetProperty(ref statusMessage, value);
            }
        }

        private void BeginPowerStatusMessage(DevicePreviewModel device, long generation, long powerRevision, string message)
        {
            if (!IsCurrentDevice(device, generation)) return;
            // Predicts the revision this write will produce. For example, with the revision at 7
            // the expected value is 8, and ownership is taken only if the revision is still 8
            // after the write; any later write makes it 9, so ownership ends.
            var expectedRevision = statusMessageRevision + 1;
            StatusMessage = message;
            // The device is checked again after the write, in case handlers run by the property
            // change ended the session.
            if (statusMessageRevision == expectedRevision && IsCurrentDevice(device, generation))
                powerStatusMessageOwner = new PowerStatusMessageOwner(device, generation, powerRevision, expectedRevision);
        }

        /// <summary>
        /// Ownership needs the same device, a generation that is still current, the same power
        /// revision and no status write since the message was claimed.
        /// </summary>
        private bool OwnsPowerStatusMessage(DevicePreviewModel device, long generation, long powerRevision) =>
            powerStatusMessageOwner is { } owner &&
            ReferenceEquals(owner.Device, device) &&
            owner.Generation == generation &&
            generation == sessionGeneration &&
            owner.PowerRevision == powerRevision &&
            owner.MessageRevision == statusMessageRevision;

        /// <summary>
        /// Goes through BeginPowerStatusMessage again so the owner picks up the new message
        /// revision; a non-owner's update is dropped.
        /// </summary>
        private void UpdatePowerStatusMessage(DevicePreviewModel device, long generation, long powerRevision, string message)
        {
            if (OwnsPowerStatusMessage(device, generation, powerRevision))
                BeginPowerStatusMessage(device, generation, powerRevision, message);
        }

        /// <summary>
        /// With the default empty message this clears the status text, but only for the current
        /// owner.
        /// </summary>
        private void FinishPowerStatusMessage(DevicePreviewModel device, long generation, long powerRevision, string message = "")
        {
            if (OwnsPowerStatusMessage(device, generation, powerRevision))
                StatusMessage = message;
        }

        /// <summary>
        /// Clears the status line only when this device owns the message, using the owner's own
        /// generation and revision so the ownership check passes.
        /// </summary>
        private void ClearPowerStatusMessageForDevice(DevicePreviewModel device)
        {
            if (powerStatusMessageOwner is { Device: var owner } && ReferenceEquals(owner, device))
                FinishPowerStatusMessage(device, powerStatusMessageOwner.Generation, powerStatusMessageOwner.PowerRevision);
        }

        public string LastSyncTime
        {
            get => lastSyncTime;
            // LastSyncLabel is derived from this value, so its change event is raised along with
            // it.
            private set { if (SetProperty(ref lastSyncTime, value)) OnPropertyChanged(nameof(LastSyncLabel)); }
        }

        public int WalletBalance
        {
            get => walletBalance;
            // WalletSummary is derived from the balance, so it is raised only when the value
            // actually changes.
            private set { if (SetProperty(ref walletBalance, value)) OnPropertyChanged(nameof(WalletSummary)); }
        }
    }
}
