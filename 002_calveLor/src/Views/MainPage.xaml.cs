/*
 * Hosts the main workspace page: it builds a MainViewModel, or takes a supplied one as a selection
 * fixture, and makes it the DataContext. On the first Loaded event it resolves an account from the
 * navigation parameter or the saved session, starts the latency ticker and refreshes the
 * workspace, then either returns to login or starts announcements. Later Loaded events only
 * restart announcements, which every Unloaded stops. Network diagnostics combine a two-second
 * ticker for connection mode, screen latency and traffic rate with an on-demand speed test and
 * local network lookup. Device menus are shown, enabled and labelled per device from capability
 * flags, and batch actions carry the session generation captured when their menu opens.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Web;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.Storage.Pickers;
using calveLor.Models;
using calveLor.Services;
using calveLor.ViewModels;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    public MainPage() : this(null)
    {
    }

    /// <summary>
    /// A non-null fixture view model makes OnNavigatedTo and OnLoaded return early, so no account
    /// lookup, refresh or timers run for it.
    /// </summary>
    internal MainPage(MainViewModel fixtureViewModel)
    {
        isWorkspaceSelectionFixture = fixtureViewModel is not null;
        App.TraceVisualPreview("MainPage.InitializeComponent.begin");
        InitializeComponent();
        App.TraceVisualPreview("MainPage.InitializeComponent.end");
        // The preview's in-memory preferences do not restore the saved workspace view.
        ViewModel = fixtureViewModel ?? new MainViewModel(
            viewPreferences: App.IsWorkspaceVisualPreview ? WorkspaceViewPreferences.InMemory() : null);
        ViewModel.ConfirmIOSConnectionTakeoverAsync = ConfirmIOSConnectionTakeoverAsync;
        DataContext = ViewModel;
        App.TraceVisualPreview("MainPage.production-model.constructed");

        // Unloaded stops announcements; when the page loads again, OnLoaded's already-initialized
        // branch restarts them if the view model is still authenticated.
        Loaded += OnLoaded;
        Unloaded += (_, _) => StopAnnouncements();
        Unloaded += OnInlineUpdateUnloaded;
    }

    public MainViewModel ViewModel { get; }

    private void OnBrandImageOpened(object sender, RoutedEventArgs e)
    {
        BrandAssetImageEvents.OnOpened(sender, e);
    }

    private void OnBrandImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        BrandAssetImageEvents.OnFailed(sender, e);
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        if (App.IsWorkspaceVisualPreview || isWorkspaceSelectionFixture)
        {
            return;
        }

        // A non-blank string parameter wins; otherwise the saved account is used. A parameter of
        // any other type reads as null.
        pendingAccount = e.Parameter as string;
        if (string.IsNullOrWhiteSpace(pendingAccount))
        {
            pendingAccount = clientSessionService.GetSavedAccount();
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (isWorkspaceSelectionFixture)
        {
            return;
        }

        if (isWorkspaceClosing)
        {
            return;
        }

        if (TryShowVisualPreview())
        {
            // 预览跳过登录与设备列表，但内置刷新同样需要。
            AttachInlineUpdates();
            return;
        }

        AttachInlineUpdates();

        // Loaded can fire again after Unloaded; the initialized flag limits account resolution and
        // the first refresh to a single run.
        if (initialized)
        {
            if (ViewModel.IsAuthenticated)
            {
                StartAnnouncements();
            }
            return;
        }

        initialized = true;
        // The view model gets the device wall's current height before the first refresh; later
        // changes arrive through OnDeviceWallHostSizeChanged.
        ViewModel.UpdateDeviceWallViewportHeight(DeviceWallHost.ActualHeight);

        // Resolved again here because OnNavigatedTo may not have set pendingAccount; blank from
        // both sources sends the user to login.
        string account = string.IsNullOrWhiteSpace(pendingAccount)
            ? clientSessionService.GetSavedAccount()
            : pendingAccount;

        if (string.IsNullOrWhiteSpace(account))
        {
            NavigateToLogin();
            return;
        }

        ViewModel.SetLoginAccount(account);

        StartLatencyTicker();
        await ViewModel.RefreshWorkspaceCommand.ExecuteAsync(null);
        // The refresh may have taken long enough for the page to start closing, in which case
        // login navigation and announcements are skipped.
        if (isWorkspaceClosing)
        {
            return;
        }

        // A refresh that does not authenticate clears the saved account, so later loads do not
        // pick it up again, then returns to login.
        if (!ViewModel.IsAuthenticated)
        {
            clientSessionService.ClearSavedAccount();
            NavigateToLogin();
            return;
        }

        StartAnnouncements();
    }

    private void OnDeviceWallHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ViewModel.UpdateDeviceWallViewportHeight(e.NewSize.Height);
    }

    private void OnSidebarToggleClick(object sender, RoutedEventArgs e)
    {
        // The sidebar column is 0 or 220 wide; focus moves to whichever toggle button is now
        // visible, so keyboard focus is not left on a collapsed control.
        isSidebarCollapsed = !isSidebarCollapsed;
        SidebarColumn.Width = isSidebarCollapsed ? new GridLength(0) : new GridLength(220);
        SidebarPanel.Visibility = isSidebarCollapsed
            ? Visibility.Collapsed
            : Visibility.Visible;
        SidebarExpandButton.Visibility = isSidebarCollapsed
            ? Visibility.Visible
            : Visibility.Collapsed;
        RefreshCollapsedUpdateHint();
        (isSidebarCollapsed ? SidebarExpandButton : SidebarCollapseButton).Focus(FocusState.Programmatic);
    }

    private void OnDeviceGroupButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is DeviceGroupFilterModel group)
        {
            ViewModel.SelectDeviceGroupCommand.Execute(group);
        }
    }

    // 双击另行短暂抑制单击。
    private DateTime suppressNumberClicksUntil = DateTime.MinValue;

    private void OnSidebarDeviceNumberClick(object sender, RoutedEventArgs e)
    {
        // Clicks arriving within 500 ms of a double tap are ignored; the initial MinValue never
        // suppresses anything.
        if (DateTime.Now < suppressNumberClicksUntil)
        {
            return;
        }

        if (sender is FrameworkElement element &&
            element.DataContext is DevicePreviewModel device)
        {
            ViewModel.SelectVisibleDeviceCommand.Execute(device);
        }
    }

    private void OnSidebarDeviceNumberDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Opens the suppression window so a Click arriving just after the double tap does not run
        // SelectVisibleDeviceCommand over the select-all.
        suppressNumberClicksUntil = DateTime.Now.AddMilliseconds(500);
        ViewModel.SelectAllVisibleCommand.Execute(null);
        e.Handled = true;
    }

    private void OnConnectionFilterClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is DeviceGroupFilterModel filter)
        {
            ViewModel.SelectConnectionFilter(filter);
        }
    }

    private readonly ClientAnnouncementService announcementService = new();
    private readonly Dictionary<string, DeviceViewerWindow> detachedViewerWindows = new(StringComparer.Ordinal);
    private readonly HashSet<string> openingDetachedDeviceIds = new(StringComparer.Ordinal);
    private readonly HashSet<WebView2> trackedTileWebViews = new();
    private readonly Dictionary<WebView2, Task<bool>> pendingTileReleases = new();
    private readonly Dictionary<WebView2, DevicePreviewModel> tileDocumentOwners = new();
    private readonly ClientSessionService clientSessionService = new();
    private readonly NetworkDetectionService networkDetectionService = new();
    private readonly NetworkTrafficMonitorService trafficMonitorService = new();
    private readonly HashSet<WebView2> initializingTileWebViews = new();
    private readonly ConditionalWeakTable<CoreWebView2, Task<string>> viewerBootstraps = new();

    private void OnNetworkCheckClick(object sender, RoutedEventArgs e)
    {
        // 点开按钮时自动展开诊断块并滚动到可见位置。
        NetworkDiagnosticsExpander.IsExpanded = true;
        // Queued on the dispatcher so the scroll request runs after the expansion change has been
        // processed.
        DispatcherQueue.TryEnqueue(() =>
        {
            NetworkDiagnosticsExpander.StartBringIntoView();
        });

        RefreshConnectionMode();
        // The speed test and local lookup run as if their own button had been clicked, with the
        // same sender and arguments.
        OnDetectLocalNetworkClick(sender, e);
    }

    private void RefreshConnectionMode()
    {
        // Proxy use shows its endpoint in the muted colour; a direct connection is shown in the ok
        // colour.
        ConnectionModeResult result = networkDetectionService.DetectConnectionMode();
        if (result.ViaProxy)
        {
            ConnectionModeLive.Text = "系统代理";
            ConnectionModeLive.Foreground = NetMutedBrush;
            ConnectionModeHint.Text = $"当前使用系统代理（{result.ProxyEndpoint}）。网页连通耗时不等于视频延迟。";
        }
        else
        {
            ConnectionModeLive.Text = "本地直连";
            ConnectionModeLive.Foreground = NetOkBrush;
            ConnectionModeHint.Text = "当前使用本地直连。网页连通耗时不等于视频延迟。";
        }
    }

    private void StartLatencyTicker()
    {
        // At most one ticker: a second call returns while the timer exists, and none is created
        // once the page is closing.
        if (isWorkspaceClosing || latencyTimer is not null)
        {
            return;
        }

        RefreshConnectionMode();
        latencyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        latencyTimer.Tick += async (_, _) =>
        {
            if (isWorkspaceClosing)
            {
                return;
            }

            RefreshConnectionMode();
            double? latency = await networkDetectionService.ProbeScreenOnceAsync();
            // Re-checked after the probe await because the page may have started closing
            // meanwhile.
            if (isWorkspaceClosing)
            {
                return;
            }

            // A timeout returns before sampling traffic, so the rate line keeps its previous value
            // until a probe succeeds.
            if (latency is null)
            {
                ScreenLatencyLive.Text = "超时";
                ScreenLatencyLive.Foreground = NetErrBrush;
                return;
            }
            else
            {
                ScreenLatencyLive.Text = $"{latency.Value:0} ms";
                // Rounded to whole milliseconds; for example 95.6 shows as 96 ms in the ok colour,
                // 200 uses the muted colour, and 260 or more uses the error colour.
                ScreenLatencyLive.Foreground = latency.Value < 120 ? NetOkBrush
                    : latency.Value < 260 ? NetMutedBrush
                    : NetErrBrush;
            }

            TrafficRateSample traffic = trafficMonitorService.SampleRate();
            if (traffic.Ok)
            {
                TrafficRateLive.Text = $"↓{FormatRate(traffic.DownKBps)} ↑{FormatRate(traffic.UpKBps)}";
                TrafficRateLive.Foreground = NetOkBrush;
            }
            else
            {
                TrafficRateLive.Text = traffic.Message;
                TrafficRateLive.Foreground = NetMutedBrush;
            }
        };
        latencyTimer.Start();
    }

    /// <summary>
    /// Switches to MB/s at 1024 KB/s: 1536 gives 1.5 MB/s, while 1023.6 stays below the cutoff and
    /// prints as 1024 KB/s.
    /// </summary>
    private static string FormatRate(double kbps)
    {
        return kbps >= 1024 ? $"{kbps / 1024.0:0.0} MB/s" : $"{kbps:0} KB/s";
    }

    /// <summary>
    /// Runs in two stages. The speed test runs first, and on failure only its message is shown in
    /// the error colour while the result panel stays collapsed. On success the Mbps value appears
    /// (52.46 becomes 52.5) with placeholders while the local network lookup runs.
    /// </summary>
    private async void OnDetectLocalNetworkClick(object sender, RoutedEventArgs e)
    {
        LocalNetworkHint.Text = "正在测速（约 8 秒）...";
        LocalNetworkHint.Foreground = NetMutedBrush;
        LocalNetworkHint.Visibility = Visibility.Visible;
        LocalResultPanel.Visibility = Visibility.Collapsed;

        SpeedTestResult speed = await networkDetectionService.MeasureDownloadSpeedAsync();
        if (!speed.Ok)
        {
            LocalNetworkHint.Text = speed.Message;
            LocalNetworkHint.Foreground = NetErrBrush;
            return;
        }

        LocalNetworkHint.Visibility = Visibility.Collapsed;
        LocalResultPanel.Visibility = Visibility.Visible;
        LocalSpeedValue.Text = $"{speed.Mbps:0.#} Mbps";
        LocalIspValue.Text = "查询中...";
        LocalLocationValue.Text = "查询中...";
        LocalIpValue.Text = "查询中...";

        NetworkDetectionResult result = await networkDetectionService.DetectLocalAsync();
        if (result.Ok)
        {
            // The ISP is localized first; blank results for any field show as unknown, and a
            // failed lookup marks all three fields as failed.
            string? carrier = NetworkDetectionService.LocalizeCarrier(result.Isp);
            LocalIspValue.Text = string.IsNullOrWhiteSpace(carrier) ? "未知" : carrier;
            LocalLocationValue.Text = string.IsNullOrWhiteSpace(result.Location) ? "未知" : result.Location;
            LocalIpValue.Text = string.IsNullOrWhiteSpace(result.Ip) ? "未知" : result.Ip;
        }
        else
        {
            LocalIspValue.Text = "查询失败";
            LocalLocationValue.Text = "查询失败";
            LocalIpValue.Text = "查询失败";
        }
    }

    private async void OnPlaceholderTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // An open detached viewer is enough to act even when OpenDeviceCommand cannot execute; the
        // tap is marked handled only when acted on.
        if (sender is FrameworkElement element &&
            element.DataContext is DevicePreviewModel device &&
            (device.IsDetachedViewerOpen || ViewModel.OpenDeviceCommand.CanExecute(device)))
        {
            e.Handled = true;
            await OpenTileOrActivateDetachedViewerAsync(device);
        }
    }

    /// <summary>
    /// Maps a menu tag to a capability flag. Start needs only a non-iOS device, stop also needs the
    /// Stop flag, and untagged or unknown tags always count as supported.
    /// </summary>
    private static bool IsMenuCommandSupported(DevicePreviewModel device, string? tag)
    {
        return tag switch
        {
            "open" or "detach" => device.Capabilities.Enter,
            "start" => !device.IsIOS,
            "stop" => !device.IsIOS && device.Capabilities.Stop,
            "restart" => device.Capabilities.Restart,
            "reset" => device.Capabilities.Reset,
            "proxy" => device.Capabilities.Proxy,
            "energy-saving" => device.Capabilities.EnergySaving,
            _ => true
        };
    }

    /// <summary>
    /// An empty result means the item keeps its markup text. For open, all targets detached gives
    /// the return-to-window label, exactly one target gives that device's EnterActionLabel, and
    /// zero or several targets give the generic label.
    /// </summary>
    private static string MenuBaseLabel(string? tag, IReadOnlyCollection<DevicePreviewModel> targets)
    {
        return tag switch
        {
            "open" => targets.Count > 0 && targets.All(static device => device.IsDetachedViewerOpen)
                ? "返回独立窗口"
                : targets.Count == 1
                    ? targets.First().EnterActionLabel
                    : "打开画面",
            "remark" => targets.Count > 1 ? "批量修改备注" : "修改编号与备注",
            "detach" => "在独立窗口打开",
            "start" => "开机",
            "stop" => "关机",
            _ => string.Empty
        };
    }

    private void OnDeviceContextFlyoutOpening(object sender, object e)
    {
        if (sender is not MenuFlyout menu ||
            menu.Target is not FrameworkElement { DataContext: DevicePreviewModel device })
        {
            return;
        }

        // The target list holds only the right-clicked device, so supportedTargets has zero or one
        // entry and the count suffixes are not added here.
        IReadOnlyList<DevicePreviewModel> targets = [device];
        int targetCount = targets.Count;
        foreach (MenuFlyoutItem item in menu.Items.OfType<MenuFlyoutItem>())
        {
            // Each item carries the right-clicked device as its DataContext.
            item.DataContext = device;
            string? tag = item.Tag as string;
            List<DevicePreviewModel> supportedTargets = targets.Where(target => IsMenuCommandSupported(target, tag)).ToList();
            // Visible when some target supports the tag; detach is also hidden in card mode or
            // when every supported target already has a detached window.
            item.Visibility = supportedTargets.Count > 0 &&
                !(tag == "detach" && (ViewModel.IsCardMode || supportedTargets.All(static t => t.IsDetachedViewerOpen)))
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Open and detach need a target that can open a card action; start and stop defer to
            // the view model commands; other tags stay enabled.
            item.IsEnabled = tag switch
            {
                "open" or "detach" => supportedTargets.Any(static t => t.CanOpenCardAction),
                "start" => supportedTargets.Any(t => ViewModel.StartDeviceCommand.CanExecute(t)),
                "stop" => supportedTargets.Any(t => ViewModel.StopDeviceCommand.CanExecute(t)),
                _ => true
            };
            string label = MenuBaseLabel(tag, supportedTargets);
            if (!string.IsNullOrEmpty(label))
            {
                item.Text = supportedTargets.Count > 1 ? $"{label} ({supportedTargets.Count}台)" : label;
            }
        }

        foreach (MenuFlyoutSubItem subMenu in menu.Items.OfType<MenuFlyoutSubItem>())
        {
            // On each opening, the move submenu is relabelled and passed with the device to
            // RebuildMoveToGroupMenu.
            subMenu.Text = targetCount > 1 ? $"移动到分组 ({targetCount}台)" : "移动到分组";
            subMenu.IsEnabled = true;
            RebuildMoveToGroupMenu(subMenu, device);
        }
    }

    private void OnDeviceMoreClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element
            || element.DataContext is not DevicePreviewModel device) return;

        // A new flyout is built on every click with only remark and move-to-group entries, shown
        // at the clicked element.
        MenuFlyout menu = new();
        MenuFlyoutItem remarkItem = new()
        {
            Text = "编号与备注",
            DataContext = device,
            Icon = new FontIcon { Glyph = "\uE70F" },
        };
        remarkItem.Click += OnDeviceMenuRemarkClick;
        menu.Items.Add(remarkItem);
        MenuFlyoutSubItem moveRoot = new()
        {
            Text = "移动到分组",
            Icon = new FontIcon { Glyph = "\uE8F1" },
        };
        RebuildMoveToGroupMenu(moveRoot, device);
        menu.Items.Add(moveRoot);
        menu.ShowAt(element);
    }

    private void OnBatchManageClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement control)
        {
            return;
        }

        // Snapshot of the selected visible devices at click time; later selection changes do not
        // alter what the menu acts on, and no menu opens when nothing is selected.
        DevicePreviewModel[] targets = ViewModel.VisibleDevices.Where(device => device.IsSelected).ToArray();
        if (targets.Length == 0)
        {
            return;
        }
        // Captured before the menu opens so a click handled after an account switch leaves the
        // new session's devices untouched.
        long generation = ViewModel.SessionGeneration;

        MenuFlyout menu = new();
        MenuFlyoutItem remarkItem = new()
        {
            Text = $"修改备注 · {targets.Length} 台",
            Icon = new FontIcon { Glyph = "\uE70F" },
        };
        remarkItem.Click += (_, _) => EditDeviceRemarks(targets, generation);
        menu.Items.Add(remarkItem);
        MenuFlyoutSubItem groupRoot = new()
        {
            Text = $"移动到分组 · {targets.Length} 台",
            Icon = new FontIcon { Glyph = "\uE8F1" },
        };
        // One item per custom group; each click passes the group name its closure captured, and
        // the clear item passes null.
        foreach (string groupName in ViewModel.CustomGroupNames)
        {
            MenuFlyoutItem item = new() { Text = groupName };
            item.Click += (_, _) => AssignDevicesToGroup(targets, generation, groupName);
            groupRoot.Items.Add(item);
        }
        // Removing from a group is enabled only if at least one selected device has a non-blank
        // custom group.
        MenuFlyoutItem clearItem = new() { Text = "移出分组", IsEnabled = targets.Any(t => !string.IsNullOrWhiteSpace(t.CustomGroupName)) };
        clearItem.Click += (_, _) => AssignDevicesToGroup(targets, generation, null);
        groupRoot.Items.Add(clearItem);
        menu.Items.Add(groupRoot);
        menu.ShowAt(control);
    }

}
