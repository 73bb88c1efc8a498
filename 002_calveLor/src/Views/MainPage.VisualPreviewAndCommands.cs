/*
 * Builds an offline demo workspace for screenshot mode and handles the workspace toolbar, selector
 * and device-card commands. TryShowVisualPreview runs only when App.IsWorkspaceVisualPreview is
 * set. It fills the page's DataContext with fixed devices, groups and filters coloured from theme
 * brushes, sets fixed status text, and starts background preview routines without waiting for
 * them. Selector handlers queue a dispatcher callback that copies the current choice from
 * whichever model is bound. Most command handlers do nothing in preview mode or while the
 * workspace is closing, and they check each device against the session generation current at click
 * time. Window actions look up detached viewers in detachedViewerWindows by SystemDeviceId.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using calveLor.Models;
using calveLor.Services;
using calveLor.ViewModels;
using System.Runtime.InteropServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media.Animation;
using CommunityToolkit.Mvvm.Input;
using Windows.ApplicationModel.Background;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Networking.Connectivity;
using Windows.UI.Popups;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
using System.Text.Json;
using Microsoft.UI.Windowing;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{

    /// <summary>
    /// Returns false outside preview mode so the caller can continue normal startup. Otherwise it
    /// returns true, building the fixtures only on the first call.
    /// </summary>
    private bool TryShowVisualPreview()
    {
        if (!App.IsWorkspaceVisualPreview) return false;
        // The flag is set before any fixture is built, so a repeated call returns true and never
        // rebinds or restarts the background preview tasks.
        if (visualPreviewInitialized) return true;
        visualPreviewInitialized = true;
        App.TraceVisualPreview("preview.fixtures.begin");
        // Relative offscreen pointer Y does not reliably address lower cards in a
        // running tall WinAppSDK Grid. Disable hit-testing for screenshot mode.
        IsHitTestVisible = false;
        // Marks every key as handled, so the screenshot page cannot be changed from the keyboard.
        PreviewKeyDown += OnVisualPreviewKeyDown;
        var text = PreviewBrush("PrimaryTextBrush");
        var muted = PreviewBrush("SecondaryTextBrush");
        var online = PreviewBrush("SuccessBrush");
        var stroke = PreviewBrush("PanelStrokeBrush");
        var panel = PreviewBrush("PanelBrush");
        var groupIdleBorder = PreviewBrush("GroupIdleBorderBrush");
        var selectedBackground = PreviewBrush("GroupSelectedBackgroundBrush");
        var selectedBorder = PreviewBrush("GroupSelectedBorderBrush");
        var selectedForeground = PreviewBrush("GroupSelectedForegroundBrush");
        // Two command-line switches choose the preview: --ui-preview-sidebar adds many extra
        // groups, and --ui-preview-cards switches from the screen wall to card layout and turns on
        // the per-device status variations below.
        bool sidebarPreview = Environment.GetCommandLineArgs().Contains("--ui-preview-sidebar", StringComparer.Ordinal);
        bool cardsMode = Environment.GetCommandLineArgs().Contains("--ui-preview-cards", StringComparer.Ordinal);
        // Builds ten devices numbered 1 to 10. Patterns such as "number is 2 or 3" bind tighter
        // than &&, so card-only states apply only when cardsMode is true. Worked example for
        // PowerState: device 5 in card mode is Online; without card mode, 5 % 4 = 1 gives Offline
        // and 8 % 4 = 0 gives Unknown. Device 8 has the long title and tags used to test
        // truncation. Only even-numbered devices get the "运营一组" group label.
        VisualPreviewDevice[] devices = Enumerable.Range(1, 10).Select(number => new VisualPreviewDevice
        {
            SidebarNumberLabel = number.ToString("00"), HeaderTitleText = number == 8 ? "长名称设备 · 用于检查文字截断与悬停提示" : $"演示 {number:00}", HeaderDeviceBadge = $"设备 {number:00}",
            FullDeviceTitle = $"选择演示设备 {number:00}",
            IsIOS = cardsMode && number is 2 or 3,
            IsPreviewConnecting = cardsMode && number == 3,
            IsDetachedViewerOpen = cardsMode && number == 5,
            IsPowerStatusPolling = cardsMode && number is 6 or 7,
            PowerStatusTarget = number == 7 ? "offline" : "online",
            PowerToggleIntent = cardsMode && number is 6 or 9 ? "online" : cardsMode && number == 7 ? "offline" : string.Empty,
            PowerTogglePending = cardsMode && number is 7 or 9,
            IsBackgroundSync = cardsMode && number == 4,
            CardGroupLabel = number % 2 == 0 ? "运营一组" : "未分组",
            PowerState = cardsMode && number is 3 or 5 ? VisualPreviewPowerState.Online : (number % 4) switch { 1 => VisualPreviewPowerState.Offline, 2 => VisualPreviewPowerState.Online, 3 => VisualPreviewPowerState.Starting, _ => VisualPreviewPowerState.Unknown },
            SerialNo = cardsMode && number is 2 or 3 ? number.ToString() : number == 10 ? "--" : (number + 70).ToString(),
            CardDeviceIdLabel = number is 2 or 3 or 10 ? "--" : $"1000000000000000{number:00}",
            CardRegionLabel = number == 10 || number is 2 or 3 ? "--" : number % 2 == 0 ? "中国香港" : "新加坡",
            CardTagsLabel = number == 8 ? "演示标签 / 长标签用于检查省略布局" : "--",
            RenderCardWidth = 305, CardHeight = 552, PhoneViewportWidth = 297, PhoneViewportHeight = 510,
            PhoneFrameBorderThickness = new Thickness(1), PhoneFrameCornerRadius = new CornerRadius(8),
            SelectionBrush = stroke, SelectionBadgeVisibility = Visibility.Collapsed,
            LiveWebViewVisibility = Visibility.Collapsed, LivePlaceholderVisibility = Visibility.Visible,
            ContextMenuHint = "离线演示 · 不连接真实云机",
            ConnectionForeground = cardsMode && (number % 4 == 2 || number is 3 or 5) ? online : muted,
            SidebarNumberBackground = panel, SidebarNumberBorderBrush = stroke, SidebarNumberForeground = text
        }).ToArray();
        // The four base sidebar groups. The first entry stands for all devices and is shown as
        // selected.
        string[] groupLabels = ["我的设备", "运营一组", "长名称分组 · 界面适配演示", "待配置设备"];
        // Range(5, 26) yields 5 through 30, so sidebar mode has 30 groups, enough to make the
        // group list scroll.
        if (sidebarPreview) groupLabels = [.. groupLabels, .. Enumerable.Range(5, 26).Select(index => $"演示分组 {index:00}")];
        VisualPreviewGroup[] groups = groupLabels.Select((label, index) =>
        {
            // The first group counts every device. Each other group keeps only devices whose
            // CardGroupLabel matches exactly, so only "运营一组" has members (the five even numbers);
            // the rest show 0 / 0.
            VisualPreviewDevice[] snapshot = index == 0 ? devices : devices.Where(device => device.CardGroupLabel == label).ToArray();
            // OnlineSummary is "online / total" based on IsKnownOnline. Only index 0 uses the
            // selected brushes; every other group uses idle colours.
            return new VisualPreviewGroup { Label = label, OnlineSummary = $"{snapshot.Count(device => device.IsKnownOnline)} / {snapshot.Length}", Background = index == 0 ? selectedBackground : panel, BorderBrush = index == 0 ? selectedBorder : groupIdleBorder, Foreground = index == 0 ? selectedForeground : text, CountForeground = index == 0 ? selectedForeground : muted };
        }).ToArray();
        // Five connection filters, with the first ("全部") shown as selected to match
        // SelectedConnectionFilter below.
        VisualPreviewGroup[] filters = new[] { "全部", "在线", "离线", "处理中", "待核实" }
            .Select((label, index) => new VisualPreviewGroup { Label = label, Background = index == 0 ? selectedBackground : panel, BorderBrush = index == 0 ? selectedBorder : groupIdleBorder, Foreground = index == 0 ? selectedForeground : text })
            .ToArray();
        // The card and screen-wall flags and visibilities are always opposites, driven by
        // cardsMode. Wall items are 311×558, six pixels larger in each direction than each
        // device's 305×552 card size.
        DataContext = new VisualPreviewWorkspace
        {
            AccountDisplayName = "UI PREVIEW · 演示数据",
            WorkspaceSubtitle = $"{devices.Length} 台设备 · {devices.Count(device => device.IsKnownOnline)} 台在线",
            MyDevicesSummary = "我的设备", SelectedDevicesSummary = "已选择：0",
            StatusMessage = "离线预览 · 不连接真实设备",
            IsCardMode = cardsMode, IsScreenWallMode = !cardsMode,
            CardsVisibility = cardsMode ? Visibility.Visible : Visibility.Collapsed,
            ScreenWallVisibility = cardsMode ? Visibility.Collapsed : Visibility.Visible,
            ZoomControlsVisibility = cardsMode ? Visibility.Collapsed : Visibility.Visible,
            ZoomLabel = "72%",
            ZoomPercent = 72,
            VisibleDevices = devices, DeviceGroups = groups, SelectedGroup = groups[0],
            ConnectionFilters = filters, SelectedConnectionFilter = filters[0],
            DeviceWallItemWidth = 311, DeviceWallItemHeight = 558,
            DeviceWallVisibility = Visibility.Visible,
            EmptyWorkspaceVisibility = Visibility.Collapsed
        };
        App.TraceVisualPreview("preview.fixtures.bound");
        // Fixed announcement and network text, so screenshots never depend on live data or network
        // probes.
        AnnouncementTitle.Text = "维护通知";
        AnnouncementSummary.Text = "今晚 23:00–23:10 例行维护。\n请提前保存任务，结束后重新连接。";
        AnnouncementDate.Text = "09-06 · 演示";
        AnnouncementFreshness.Visibility = Visibility.Collapsed;
        ScreenLatencyLive.Text = "-- ms";
        ConnectionModeLive.Text = "离线预览";
        ConnectionModeHint.Text = "演示数据，不进行网络探测";
        TrafficRateLive.Text = "未采集";
        LocalNetworkHint.Text = "截图模式不运行网速检测";
        LocalResultPanel.Visibility = Visibility.Collapsed;
        App.TraceVisualPreview("preview.fixtures.ready");
        // The four tasks are discarded without awaiting. They run in parallel on the UI context
        // while this method returns true at once.
        _ = TraceVisualPreviewFilterAsync();
        _ = RunFilterVisualPreviewAsync();
        _ = RunSidebarScrollPreviewAsync();
        _ = RunZoomFlyoutPreviewAsync();
        return true;
    }

    /// <summary>
    /// Waits 500 ms, then logs the filter combo's item count and selected index. It logs nothing if
    /// preview mode has ended or the DataContext is no longer the preview workspace.
    /// </summary>
    private async Task TraceVisualPreviewFilterAsync()
    {
        // ItemsSource and SelectedIndex are applied with the preview fixtures. WinUI can
        // display the current item before its item container materializes, so Items.Count
        // remains the stable launch contract for this launch-only diagnostic.
        await Task.Delay(500);
        if (!App.IsWorkspaceVisualPreview || DataContext is not VisualPreviewWorkspace) return;
        App.TraceVisualPreview($"preview.filter.items={WorkspaceFilterCombo.Items.Count};selectedIndex={WorkspaceFilterCombo.SelectedIndex}");
    }

    /// <summary>
    /// Reads the brush from the HighContrast or Default theme dictionary, chosen by the preview
    /// accessibility setting. A missing dictionary, missing key or non-brush value throws, so
    /// fixture building stops instead of binding a missing colour.
    /// </summary>
    private static Brush PreviewBrush(string key)
    {
        var resources = Application.Current.Resources;
        var themeName = previewAccessibilitySettings.Value.HighContrast ? "HighContrast" : "Default";
        if (resources.ThemeDictionaries.TryGetValue(themeName, out var theme) &&
            theme is ResourceDictionary dictionary &&
            dictionary.TryGetValue(key, out var value) &&
            value is Brush brush) return brush;
        throw new InvalidOperationException($"Missing preview theme brush: {key}");
    }

    /// <summary>
    /// Static handler attached only in preview mode to absorb all key presses.
    /// </summary>
    private static void OnVisualPreviewKeyDown(object sender, KeyRoutedEventArgs e) => e.Handled = true;

    private void OnWorkspaceSelectorLoaded(object sender, RoutedEventArgs e) => QueueWorkspaceSelection(sender);

    private void OnWorkspaceSelectorDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs e)
        => QueueWorkspaceSelection(sender);

    /// <summary>
    /// Called on both Loaded and DataContextChanged. The work is queued to the dispatcher so it
    /// runs after the combo has settled, and it is skipped if the combo has unloaded by then. The
    /// group and filter combos take SelectedItem and the mode combo takes SelectedValue; any other
    /// ComboBox or DataContext is left unchanged.
    /// </summary>
    private void QueueWorkspaceSelection(object sender)
    {
        if (sender is not ComboBox combo) return;
        // Apply the source's current choice once the selector has materialized; do not
        // select an arbitrary row or overwrite the current source choice.
        combo.DispatcherQueue.TryEnqueue(() =>
        {
            if (!combo.IsLoaded) return;
            if (combo.DataContext is MainViewModel viewModel)
            {
                if (combo == WorkspaceGroupCombo) combo.SelectedItem = viewModel.SelectedGroup;
                else if (combo == WorkspaceFilterCombo) combo.SelectedItem = viewModel.SelectedConnectionFilter;
                else if (combo == WorkspaceModeCombo) combo.SelectedValue = viewModel.SelectedWorkspaceMode;
            }
            else if (combo.DataContext is VisualPreviewWorkspace previewWorkspace)
            {
                if (combo == WorkspaceGroupCombo) combo.SelectedItem = previewWorkspace.SelectedGroup;
                else if (combo == WorkspaceFilterCombo) combo.SelectedItem = previewWorkspace.SelectedConnectionFilter;
                else if (combo == WorkspaceModeCombo) combo.SelectedValue = previewWorkspace.SelectedWorkspaceMode;
            }
        });
    }

    /// <summary>
    /// The filter bar goes compact below 760 px. Example: at width 700, the view fields move to row
    /// 1, column 1, spanning two columns and left-aligned, and the search fields also span two
    /// columns. At 760 or wider, they return to row 0, column 2, right-aligned.
    /// </summary>
    private void OnWorkspaceFilterBarSizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool compact = e.NewSize.Width < 760;
        Grid.SetRow(WorkspaceViewFields, compact ? 1 : 0);
        Grid.SetColumn(WorkspaceViewFields, compact ? 1 : 2);
        Grid.SetColumnSpan(WorkspaceSearchFields, compact ? 2 : 1);
        Grid.SetColumnSpan(WorkspaceViewFields, compact ? 2 : 1);
        WorkspaceViewFields.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    }

    private void OnClearSelectionClick(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview || isWorkspaceClosing) return;
        ViewModel.ClearSelectionCommand.Execute(null);
    }

    private async void OnStartSelectionClick(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview || isWorkspaceClosing) return;
        // The generation is captured before any await. Because devices start one at a time, each
        // later device is re-checked against this value and skipped if the session has changed in
        // the meantime.
        long observedGeneration = ViewModel.SessionGeneration;
        // The selection is copied into an array, so selection changes during the awaits below do
        // not affect which devices are processed.
        DevicePreviewModel[] targets = [.. ViewModel.VisibleDevices.Where(d => d.IsSelected)];
        foreach (var device in targets)
        {
            if (IsCurrentWorkspaceDevice(device, observedGeneration) && ViewModel.StartDeviceCommand.CanExecute(device))
            {
                // Card mode starts the device and opens its viewer window in one step, as a card's
                // own start button does, while the session is still in card mode; screen-wall mode
                // only runs the start command.
                if (ViewModel.IsCardMode)
                    await DeviceCardWindowActions.StartAndOpenAsync(device,
                        () => ViewModel.StartDeviceAsync(device),
                        () => IsCurrentCardWorkspaceDevice(device, observedGeneration),
                        () => OpenDetachedCardViewerAsync(device));
                else await ViewModel.StartDeviceCommand.ExecuteAsync(device);
            }
        }
    }

    private async void OnStopSelectionClick(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview || isWorkspaceClosing) return;
        // Takes a snapshot of the selected devices and passes them to ConfirmAndStopDevicesAsync,
        // which handles confirmation and stopping.
        DevicePreviewModel[] targets = [.. ViewModel.VisibleDevices.Where(d => d.IsSelected)];
        await ConfirmAndStopDevicesAsync(targets);
    }

    private void OnShowSelectionWindowsClick(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview || isWorkspaceClosing) return;
        long observedGeneration = ViewModel.SessionGeneration;
        // Only selected devices flagged with an open viewer are checked. A device with no
        // registered window in detachedViewerWindows is silently skipped.
        foreach (var device in ViewModel.VisibleDevices.Where(d => d.IsSelected && d.IsDetachedViewerOpen).ToArray())
        {
            if (IsCurrentWorkspaceDevice(device, observedGeneration) &&
                detachedViewerWindows.TryGetValue(device.SystemDeviceId, out var viewer))
                viewer.ShowExistingWindow();
        }
    }

    private async void OnManagementCardOpenClick(object sender, RoutedEventArgs e)
    {
        // No preview or closing check is made here; OpenManagementCardAsync chooses the action
        // from the device's own flags.
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device })
            await OpenManagementCardAsync(device);
    }

    private void OnCopyDeviceIdClick(object sender, RoutedEventArgs e)
    {
        // Needs a Button bound to a device that allows copying and still belongs to the current
        // session generation; otherwise nothing happens and no feedback is shown.
        if (App.IsWorkspaceVisualPreview || isWorkspaceClosing ||
            sender is not Button { DataContext: DevicePreviewModel device } button ||
            !device.CanCopyDeviceId || !IsCurrentWorkspaceDevice(device, ViewModel.SessionGeneration))
            return;
        string message = "已复制";
        // Any exception while building the package or writing to the clipboard changes the
        // feedback text to the failure message instead of propagating.
        try
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(device.CardDeviceIdLabel);
            // In selection-fixture mode, the ID is stored in fixtureCopiedDeviceId instead of
            // being written to the system clipboard.
            if (isWorkspaceSelectionFixture)
                fixtureCopiedDeviceId = device.CardDeviceIdLabel;
            else
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }
        catch { message = "复制失败，请重试"; }
        // The previous feedback flyout is hidden before a new one is created, so repeated clicks
        // show only one transient message, anchored to the clicked button.
        cardCopyFeedback?.Hide();
        cardCopyFeedback = new Flyout
        {
            Content = new TextBlock { Text = message },
            ShowMode = FlyoutShowMode.Transient
        };
        cardCopyFeedback.ShowAt(button);
    }

    private void OnManagementCardWindowClick(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview || isWorkspaceClosing) return;
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device } &&
            device.CanShowExistingWindow &&
            IsCurrentWorkspaceDevice(device, ViewModel.SessionGeneration) &&
            detachedViewerWindows.TryGetValue(device.SystemDeviceId, out var existingWindow))
            existingWindow.ShowExistingWindow();
    }

    private async void OnManagementCardDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Double-tap opens a card only if the card allows opening and the device is online, has
        // been accepted for start, or already has a viewer. Taps that land on a button inside the
        // card are ignored, so the button's own action is not followed by an open.
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device } &&
            device.CanOpenCardAction &&
            (device.IsOnline || device.IsStartAccepted || device.IsDetachedViewerOpen) &&
            !IsInteractiveCardChild(e.OriginalSource))
        {
            // Handled is set before the await, so the event stops bubbling before the viewer
            // opens.
            e.Handled = true;
            await OpenManagementCardAsync(device);
        }
    }

    /// <summary>
    /// Walks up the visual tree from the tap source, including the source itself. It returns true
    /// at the first ButtonBase, and false when it reaches the root or the source is not a
    /// DependencyObject.
    /// </summary>
    private static bool IsInteractiveCardChild(object source)
    {
        for (var node = source as DependencyObject; node is not null;
             node = VisualTreeHelper.GetParent(node))
            if (node is ButtonBase) return true;
        return false;
    }

    private async void OnWallPrimaryClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device })
            await OpenWallPrimaryAsync(device);
    }

    /// <summary>
    /// A device with an open viewer goes to OpenDetachedViewerAsync even when CanOpenCardAction is
    /// false. Otherwise it opens only if CanOpenCardAction is true, and does nothing when neither
    /// holds.
    /// </summary>
    private async Task OpenManagementCardAsync(DevicePreviewModel device)
    {
        if (device.IsDetachedViewerOpen)
            await OpenDetachedViewerAsync(device, null);
        else if (device.CanOpenCardAction)
        {
            await OpenDetachedViewerAsync(device, null);
        }
    }

    /// <summary>
    /// Wall tiles act only when CanOpenCardAction is true and then go to
    /// OpenTileOrActivateDetachedViewerAsync; there is no preview or closing check here.
    /// </summary>
    private async Task OpenWallPrimaryAsync(DevicePreviewModel device)
    {
        if (device.CanOpenCardAction) await OpenTileOrActivateDetachedViewerAsync(device);
    }
}
