/*
 * Builds offline demo devices and groups for the visual preview, checks device actions (start,
 * remarks, grouping, detached viewer) against the current session generation, and brings tile
 * WebView2 controls up. Tile setup runs a chain: mark the view as initializing, wait for any
 * pending release, get the shared environment, ensure the core, add the viewer bootstrap script,
 * then subscribe and navigate. After each await it checks again that the view is still loaded and
 * bound to the same device. Faulted environment or bootstrap tasks are dropped so a retry can
 * create them again. The commerce handler opens a configured link or falls back to a dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using calveLor.Models;
using calveLor.Services;
using Windows.System;
using WinUiVisibility = Microsoft.UI.Xaml.Visibility;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    /// <summary>离线视觉预览使用的演示设备与分组数据，不连接真实云机。</summary>
    private sealed class VisualPreviewBuilder
    {
        /// <summary>
        /// With CardsMode false, every per-number state flag in CreateDevice is false and
        /// PowerToggleIntent is empty, so only number-driven labels and PowerState vary.
        /// </summary>
        public bool CardsMode { get; init; }
        public Brush StrokeBrush { get; init; }
        public Brush OnlineBrush { get; init; }
        public Brush MutedBrush { get; init; }
        public Brush PanelBrush { get; init; }
        public Brush TextBrush { get; init; }
        public Brush SelectedBackground { get; init; }
        public Brush SelectedBorder { get; init; }
        public Brush GroupIdleBorder { get; init; }
        public Brush SelectedForeground { get; init; }
        /// <summary>
        /// CreateGroupWithSummary counts members from this array, so it must be filled before group
        /// summaries are built.
        /// </summary>
        public VisualPreviewDevice[] Devices { get; set; } = [];

        internal VisualPreviewDevice CreateDevice(int number)
        {
            // Example in cards mode: device 3 is forced Online even though 3 % 4 would give
            // Starting, and it gets OnlineBrush. Device 6 is Online by 6 % 4 == 2 but gets
            // MutedBrush because it is polling.
            var isConnectedDemo = CardsMode && (number is 3 or 5);
            var isPolling = CardsMode && (number is 6 or 7);
            // SerialNo example: number 5 gives "75", number 10 gives "--", and in cards mode
            // number 2 gives "2".
            return new VisualPreviewDevice
            {
                SidebarNumberLabel = number.ToString("00"),
                HeaderTitleText = number == 8 ? "长名称设备 · 用于检查文字截断与悬停提示" : $"演示 {number:00}",
                HeaderDeviceBadge = $"设备 {number:00}",
                FullDeviceTitle = $"选择演示设备 {number:00}",
                IsIOS = CardsMode && (number is 2 or 3),
                IsPreviewConnecting = CardsMode && number == 3,
                IsDetachedViewerOpen = CardsMode && number == 5,
                IsPowerStatusPolling = isPolling,
                PowerStatusTarget = number == 7 ? "offline" : "online",
                PowerToggleIntent = CardsMode && (number is 6 or 9)
                    ? "online"
                    : CardsMode && number == 7 ? "offline" : string.Empty,
                PowerTogglePending = CardsMode && (number is 7 or 9),
                IsBackgroundSync = CardsMode && number == 4,
                CardGroupLabel = number % 2 == 0 ? "运营一组" : "未分组",
                PowerState = isConnectedDemo
                    ? VisualPreviewPowerState.Online
                    : (number % 4) switch
                    {
                        1 => VisualPreviewPowerState.Offline,
                        2 => VisualPreviewPowerState.Online,
                        3 => VisualPreviewPowerState.Starting,
                        _ => VisualPreviewPowerState.Unknown,
                    },
                SerialNo = CardsMode && (number is 2 or 3)
                    ? number.ToString()
                    : number == 10 ? "--" : (number + 70).ToString(),
                CardDeviceIdLabel = number is 2 or 3 or 10 ? "--" : $"1000000000000000{number:00}",
                CardRegionLabel = number is 10 or 2 or 3 ? "--" : number % 2 == 0 ? "中国香港" : "新加坡",
                CardTagsLabel = number == 8 ? "演示标签 / 长标签用于检查省略布局" : "--",
                RenderCardWidth = 305d,
                CardHeight = 552d,
                PhoneViewportWidth = 297d,
                PhoneViewportHeight = 510d,
                PhoneFrameBorderThickness = new Thickness(1d),
                PhoneFrameCornerRadius = new Microsoft.UI.Xaml.CornerRadius(8d),
                SelectionBrush = StrokeBrush,
                SelectionBadgeVisibility = WinUiVisibility.Collapsed,
                LiveWebViewVisibility = WinUiVisibility.Collapsed,
                LivePlaceholderVisibility = WinUiVisibility.Visible,
                ContextMenuHint = "离线演示 · 不连接真实云机",
                ConnectionForeground = !isPolling && (number % 4 == 2 || isConnectedDemo) ? OnlineBrush : MutedBrush,
                SidebarNumberBackground = PanelBrush,
                SidebarNumberBorderBrush = StrokeBrush,
                SidebarNumberForeground = TextBrush,
            };
        }

        /// <summary>
        /// Index 0 is the all-devices group, so its members are every device. Other groups match
        /// CardGroupLabel. With devices 1–10, "运营一组" holds the five even numbers, giving a summary
        /// of "n / 5".
        /// </summary>
        internal VisualPreviewGroup CreateGroupWithSummary(string label, int index)
        {
            var members = index == 0 ? Devices : Devices.Where(device => device.CardGroupLabel == label).ToArray();
            return new VisualPreviewGroup
            {
                Label = label,
                OnlineSummary = $"{members.Count(device => device.IsKnownOnline)} / {members.Length}",
                Background = index == 0 ? SelectedBackground : PanelBrush,
                BorderBrush = index == 0 ? SelectedBorder : GroupIdleBorder,
                Foreground = index == 0 ? SelectedForeground : TextBrush,
                CountForeground = index == 0 ? SelectedForeground : MutedBrush,
            };
        }

        /// <summary>
        /// Same styling as CreateGroupWithSummary but without an online summary or count brush.
        /// </summary>
        internal VisualPreviewGroup CreateGroup(string label, int index) =>
            new()
            {
                Label = label,
                Background = index == 0 ? SelectedBackground : PanelBrush,
                BorderBrush = index == 0 ? SelectedBorder : GroupIdleBorder,
                Foreground = index == 0 ? SelectedForeground : TextBrush,
            };
    }

    /// <summary>
    /// Start is offered only for the selected device, and only when the command itself allows it.
    /// </summary>
    private bool CanStartSelectedDevice(DevicePreviewModel device) =>
        device.IsSelected && ViewModel.StartDeviceCommand.CanExecute(device);

    /// <summary>
    /// Like IsCurrentWorkspaceDevice, but also false once the workspace has left card mode.
    /// </summary>
    private bool IsCurrentCardWorkspaceDevice(DevicePreviewModel device, long generation) =>
        IsCurrentWorkspaceDevice(device, generation) && ViewModel.IsCardMode;

    /// <summary>
    /// Card mode is passed as the condition the detached viewer call is checked against.
    /// </summary>
    private Task OpenDetachedCardViewerAsync(DevicePreviewModel device) =>
        OpenDetachedViewerAsync(device, () => ViewModel.IsCardMode);

    private async void EditDeviceRemarks(DevicePreviewModel[] targets, long generation)
    {
        // A request from an older session, or one made while the workspace closes, is dropped
        // without opening the editor.
        if (generation != ViewModel.SessionGeneration || isWorkspaceClosing) return;
        await EditSelectedDeviceRemarksAsync(targets);
    }

    /// <summary>把仍属于当前会话的目标设备移入指定分组；分组为 null 时移出分组。</summary>
    private void AssignDevicesToGroup(DevicePreviewModel[] targets, long generation, string? groupName)
    {
        // The targets are the selection, so they move together through the first one still in this
        // session: one store update and one account save. One call per device would be refused
        // from the second on, while the first device's save is still running.
        var first = targets.FirstOrDefault(device => ViewModel.IsCurrentDevice(device, generation));
        // If no target belongs to this session, nothing is moved.
        if (first is not null && !isWorkspaceClosing)
            ViewModel.AssignDeviceToGroup(first, groupName, includeSelection: true);
    }

    /// <summary>
    /// Uses default environment options. The catch in InitializeTileWebViewAsync clears
    /// sharedWebViewEnvironmentTask when it faulted.
    /// </summary>
    private static async Task<CoreWebView2Environment> CreateWebViewEnvironmentAsync() =>
        await CoreWebView2Environment.CreateAsync();

    /// <summary>
    /// Adds the marker script an iPhone viewer page looks for (IOSViewerBridge.BootstrapScript) to
    /// every document this browser creates; the task is kept per CoreWebView2 in viewerBootstraps.
    /// </summary>
    private static async Task<string> CreateViewerBootstrap(CoreWebView2 core) =>
        await core.AddScriptToExecuteOnDocumentCreatedAsync(IOSViewerBridge.BootstrapScript);

    private async Task<bool> InitializeTileWebViewAsync(WebView2 webView)
    {
        // Add returns false when the view is already being set up, so a second concurrent call
        // exits at once instead of running a parallel initialization.
        if (!initializingTileWebViews.Add(webView)) return false;

        // The device and generation captured here are the identity checked after every await. If
        // the card was reused for another device, DataContext no longer matches.
        var device = webView.DataContext as DevicePreviewModel;
        var generation = ViewModel.SessionGeneration;
        try
        {
            // Alpha 0 makes the WebView2 background fully transparent.
            webView.DefaultBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            trackedTileWebViews.Add(webView);
            AttachDeviceSubscription(webView);
            // An earlier release of this same view must finish before the view is set up again.
            if (pendingTileReleases.TryGetValue(webView, out var pendingRelease))
                await pendingRelease;

            var environment = await GetSharedWebViewEnvironmentAsync();
            if (!webView.IsLoaded || !ReferenceEquals(webView.DataContext, device)) return false;

            await webView.EnsureCoreWebView2Async(environment);
            if (!webView.IsLoaded || !ReferenceEquals(webView.DataContext, device)) return false;

            // The bootstrap task is created once per core and stored. Later calls await the same
            // task instead of adding the script again.
            await viewerBootstraps.GetValue(webView.CoreWebView2, CreateViewerBootstrap);
            // Generation is checked here too, so a view from a previous session is never
            // subscribed or navigated.
            if (!webView.IsLoaded || !ReferenceEquals(webView.DataContext, device) ||
                generation != ViewModel.SessionGeneration)
                return false;

            AttachDeviceSubscription(webView);
            AttachDeviceWebMessageHandler(webView);
            // Navigation comes last, after the subscription and message handler are attached.
            NavigateDeviceWebView(webView);
            return true;
        }
        catch (Exception)
        {
            // A faulted cached environment task would fail every later call, so it is cleared to
            // let the next attempt create a new one.
            if (sharedWebViewEnvironmentTask?.IsFaulted ?? false)
                sharedWebViewEnvironmentTask = null;

            var core = webView.CoreWebView2;
            // A faulted bootstrap is removed for the same reason, so GetValue runs
            // CreateViewerBootstrap again next time.
            if (core is not null && viewerBootstraps.TryGetValue(core, out var bootstrap) && bootstrap.IsFaulted)
                viewerBootstraps.Remove(core);

            // The error text is shown only if the view still shows this device in the current
            // session and no detached viewer is open for it.
            if (device is not null && ReferenceEquals(webView.DataContext, device) &&
                IsCurrentWorkspaceDevice(device, generation) && !device.IsDetachedViewerOpen)
            {
                device.LiveViewUri = null;
                device.IsLiveLoading = false;
                device.LiveStateText = "画面组件未能启动，点击重试；再次失败请重启客户端。";
            }
            return false;
        }
        finally
        {
            // Removal must come before the re-initialization below; otherwise that call's Add
            // would fail and it would return false.
            initializingTileWebViews.Remove(webView);
            // 初始化期间卡片被复用给了另一台设备：为新设备重新初始化。
            if (!isWorkspaceClosing && webView.IsLoaded && webView.DataContext is DevicePreviewModel &&
                !ReferenceEquals(webView.DataContext, device))
                _ = InitializeTileWebViewAsync(webView);
        }
    }

    private async void OnCommerceClick(object sender, RoutedEventArgs e)
    {
        // Nothing happens in preview mode, when the page is not loaded or has no XamlRoot, while a
        // dialog is open or the workspace is closing, or when the user is signed out.
        if (App.IsWorkspaceVisualPreview || !IsLoaded || XamlRoot is null || IsWorkspaceDialogOccupied(true) ||
            isWorkspaceClosing || !ViewModel.IsAuthenticated)
            return;

        var generation = ViewModel.SessionGeneration;
        // Both buttons stay disabled until the finally block re-enables them, which blocks
        // repeated clicks while a launch or dialog is in progress.
        commerceOpening = true;
        CommerceButton.IsEnabled = false;
        CommerceMenuButton.IsEnabled = false;
        try
        {
            var home = CommerceLaunchService.GetConfiguredHome();
            // With no configured home, the dialog is shown with a null link.
            if (home is null)
            {
                await ShowCommerceDialogAsync(null);
                return;
            }

            var launched = false;
            // A launch that throws is treated the same as one that returns false.
            try { launched = await Launcher.LaunchUriAsync(home); }
            catch (Exception) { }

            // The fallback dialog is shown only if the page is still loaded and signed in, the
            // workspace is not closing, and the session has not changed since the click.
            if (!launched && IsLoaded && !isWorkspaceClosing && ViewModel.IsAuthenticated &&
                generation == ViewModel.SessionGeneration)
                await ShowCommerceDialogAsync(home);
        }
        finally
        {
            commerceOpening = false;
            CommerceButton.IsEnabled = true;
            CommerceMenuButton.IsEnabled = true;
        }
    }
}
