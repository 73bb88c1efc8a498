/*
 * Manages the per-device WebView2 tiles on the main workspace page, along with the device card
 * actions and workspace exit. Tile browsers follow their device through a PropertyChanged
 * subscription kept in each WebView's Tag. Every change leads to NavigateDeviceWebView, which
 * either navigates the tile (iOS through a viewer bridge, other devices directly) or releases it.
 * Releases are deduplicated through pendingTileReleases, and tileDocumentOwners records which
 * device a tile's loaded document belongs to. Actions that await a dialog or a service capture
 * ViewModel.SessionGeneration first and recheck it afterwards, so nothing is applied to a device
 * from a session that has since ended or a workspace that is closing.
 */
using calveLor.Models;
using calveLor.Services;
using calveLor.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Initializes, one at a time, each loaded tile bound to this device that has no CoreWebView2
    /// yet, and returns false at the first failure. The matches are copied with ToList so that the
    /// awaits do not enumerate a collection that releases can change meanwhile.
    /// </summary>
    private async Task<bool> PrepareTileBrowserAsync(DevicePreviewModel device)
    {
        foreach (var webView in trackedTileWebViews
            .Where(tile => tile.IsLoaded
                && ReferenceEquals(tile.DataContext, device)
                && tile.CoreWebView2 is null)
           .ToList())
        {
            if (!await InitializeTileWebViewAsync(webView))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Releases every tile tied to the device in any of three ways: its DataContext is the device,
    /// its Tag binding follows the device, or tileDocumentOwners still maps it to the device. The
    /// last case catches a tile that has already been rebound to another device but still holds
    /// this device's document. Tiles are released one after another, and the method returns false
    /// as soon as one release fails.
    /// </summary>
    private async Task<bool> ReleaseDeviceTileBrowsersAsync(DevicePreviewModel device)
    {
        var webViews = trackedTileWebViews
            .Where(webView =>
            {
                if (!ReferenceEquals(webView.DataContext, device)
                    && (webView.Tag is not DeviceWebViewBinding binding
                        || !ReferenceEquals(binding.Device, device)))
                {
                    return (tileDocumentOwners.TryGetValue(webView, out var owner)
                        && ReferenceEquals(owner, device));
                }
                return true;
            })
            .ToList();
        foreach (var webView in webViews)
        {
            if (!await ReleaseTileWebViewAsync(webView))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only live iOS tiles wait. For each tracked tile whose binding follows this device and has a
    /// navigation in flight, it waits up to 10 seconds for that tile. A timeout or a false result
    /// returns false. Because the waits are sequential, three pending tiles could take up to 30
    /// seconds in total.
    /// </summary>
    private async Task<bool> WaitForDeviceTileSessionReadyAsync(DevicePreviewModel device)
    {
        if (!device.IsIOS || !device.TileLiveActive)
        {
            return true;
        }

        foreach (var webView in trackedTileWebViews.ToList())
        {
            if (webView.Tag is not DeviceWebViewBinding binding
                || !ReferenceEquals(binding.Device, device)
                || binding.IOSNavigationCompletion is not { } completion)
            {
                continue;
            }

            var timedOut = await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(10)))
                != completion.Task;
            if (timedOut || !await completion.Task)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A second call for the same WebView while a release is running awaits the first release's
    /// task instead of suspending the tile again.
    /// </summary>
    private async Task<bool> ReleaseTileWebViewAsync(WebView2 webView)
    {
        if (pendingTileReleases.TryGetValue(webView, out var pending))
        {
            return await pending;
        }

        // RunContinuationsAsynchronously keeps callers that await this task from running inline
        // inside TrySetResult, before this method has finished its bookkeeping.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        pendingTileReleases[webView] = completion.Task;
        try
        {
            var suspended = await DeviceTileWebViewHandoff.SuspendAsync(webView);
            completion.TrySetResult(suspended);
            // Ownership and tracking are dropped only after a successful suspend. A tile that is
            // still loaded stays tracked so it can be navigated again later.
            if (suspended)
            {
                tileDocumentOwners.Remove(webView);
                if (!webView.IsLoaded)
                {
                    trackedTileWebViews.Remove(webView);
                }
            }
            return suspended;
        }
        finally
        {
            completion.TrySetResult(false);
            pendingTileReleases.Remove(webView);
        }
    }

    /// <summary>
    /// Discards the bool result so the release can be started without being awaited.
    /// </summary>
    private async Task ReleaseInactiveTileWebViewAsync(WebView2 webView)
    {
        await ReleaseTileWebViewAsync(webView);
    }

    private async Task NavigateAfterTileReleaseAsync(
        WebView2 webView,
        DevicePreviewModel device,
        Task<bool> release)
    {
        // The tile may have been rebound to another device, or may have lost its claim, while the
        // release was running. In that case navigating would load this device's view into the
        // wrong tile.
        if (!await release
            || !ReferenceEquals(webView.DataContext, device)
            || !OwnsTileBrowser(webView))
        {
            return;
        }

        NavigateDeviceWebView(webView);
    }

    /// <summary>
    /// A tile owns its browser only while it is loaded, its device is not shown in a detached
    /// viewer, the device's tile live view is active, and the device belongs to the current session
    /// generation of a workspace that is open.
    /// </summary>
    private bool OwnsTileBrowser(WebView2 webView) => webView.IsLoaded
        && webView.DataContext is DevicePreviewModel device
        && !device.IsDetachedViewerOpen
        && device.TileLiveActive
        && IsCurrentWorkspaceDevice(device, ViewModel.SessionGeneration);

    /// <summary>
    /// Callers pass a generation captured before an await, so a device from an earlier session
    /// fails this check even if the same object is still shown.
    /// </summary>
    private bool IsCurrentWorkspaceDevice(DevicePreviewModel device, long generation) =>
        !isWorkspaceClosing && IsLoaded && ViewModel.IsCurrentDevice(device, generation);

    private async void OnEditDeviceRemarkClick(object sender, RoutedEventArgs e)
    {
        // Ignored in visual preview, while closing, when another workspace dialog holds the
        // screen, or for a device that is no longer current.
        if (App.IsWorkspaceVisualPreview
            || isWorkspaceClosing
            || IsWorkspaceDialogOccupied(true)
            || sender is not FrameworkElement { DataContext: DevicePreviewModel device }
            || !IsCurrentWorkspaceDevice(device, ViewModel.SessionGeneration))
        {
            return;
        }

        await EditDeviceRemarkAsync(device);
    }

    private async void OnStopDeviceClick(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview || isWorkspaceClosing)
        {
            return;
        }

        if (sender is FrameworkElement { DataContext: DevicePreviewModel device }
            && ViewModel.StopDeviceCommand.CanExecute(device))
        {
            await ViewModel.StopDeviceCommand.ExecuteAsync(device);
        }
    }

    /// <summary>
    /// Outside card mode the device is only started. In card mode a detached viewer is opened after
    /// the start, but only while the captured generation still matches and card mode is still on.
    /// </summary>
    private async void OnStartDeviceClick(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview
            || isWorkspaceClosing
            || sender is not FrameworkElement { DataContext: DevicePreviewModel device }
            || !ViewModel.StartDeviceCommand.CanExecute(device))
        {
            return;
        }

        if (!ViewModel.IsCardMode)
        {
            await ViewModel.StartDeviceCommand.ExecuteAsync(device);
            return;
        }

        var generation = ViewModel.SessionGeneration;
        await DeviceCardWindowActions.StartAndOpenAsync(
            device,
            () => ViewModel.StartDeviceAsync(device),
            () => IsCurrentWorkspaceDevice(device, generation) && ViewModel.IsCardMode,
            () => OpenDetachedViewerAsync(device, () => ViewModel.IsCardMode));
    }

    private async Task EditDeviceRemarkAsync(DevicePreviewModel device)
    {
        var generation = ViewModel.SessionGeneration;
        var remarkInput = new TextBox
        {
            PlaceholderText = "请输入备注，留空则恢复默认名称",
            Text = string.Equals(device.DisplayName, device.DefaultDisplayName, StringComparison.Ordinal)
                ? string.Empty
                : device.DisplayName,
            MaxLength = 40
        };
        AutomationProperties.SetName(remarkInput, "设备备注");
        // The trimmed starting text is used later to decide whether the remark has to be saved at
        // all.
        var originalRemark = remarkInput.Text.Trim();
        var numberBox = new NumberBox
        {
            Minimum = 1,
            Maximum = Math.Max(1, ViewModel.DeviceCount),
            SmallChange = 1,
            LargeChange = 1,
            Value = ViewModel.GetDeviceNumber(device),
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 140,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(numberBox, device.IsIOS ? "屏幕墙排序" : "设备编号");
        var errorText = CreateDialogError();
        var content = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = device.IsIOS ? "排序" : "编号", VerticalAlignment = VerticalAlignment.Center, MinWidth = 40 },
                        numberBox
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "备注", VerticalAlignment = VerticalAlignment.Center, MinWidth = 40 },
                        remarkInput,
                    }
                },
                new TextBlock
                {
                    Text = device.IsIOS
                        ? device.SerialSummary + "，不可修改。排序只调整当前账号屏幕墙中的位置，不会改变固定序号。备注只对当前账号可见。"
                        : "编号用于给屏幕墙排序，改成其它编号会与该编号的设备互换位置；上游序号不可更改。备注只对当前账号可见。",
                    FontSize = 12,
                    Foreground = NetMutedBrush,
                    TextWrapping = TextWrapping.Wrap
                },
                errorText
            }
        };
        remarkInput.Width = 260;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = device.IsIOS ? "修改排序与备注" : "修改编号与备注",
            PrimaryButtonText = "确定",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Content = content
        };
        // The validator returns null when the value is valid and an error message otherwise. For
        // example, 2.5 fails the truncation check, NaN fails IsFinite, and 6 fails when
        // DeviceCount is 5.
        var refreshValidation = PrepareDialogSubmission(
            dialog,
            [remarkInput, numberBox],
            errorText,
            () => numberBox.Value is var number
                    && double.IsFinite(number)
                    && number == Math.Truncate(number)
                    && number is >= 1 && number <= ViewModel.DeviceCount
                ? null
                : device.IsIOS
                    ? $"请输入 1 到 {ViewModel.DeviceCount} 的整数排序位置。"
                    : $"请输入 1 到 {ViewModel.DeviceCount} 的整数编号。",
            async () =>
            {
                // The session is checked before and after the remark save, because that await can
                // outlive the session. A failed save returns false before the number is changed.
                if (!ViewModel.IsCurrentDevice(device, generation) || isWorkspaceClosing)
                {
                    return false;
                }

                if (!string.Equals(remarkInput.Text.Trim(), originalRemark, StringComparison.Ordinal)
                    && !await ViewModel.UpdateDeviceRemarkAsync(device, remarkInput.Text))
                {
                    return false;
                }
                if (!ViewModel.IsCurrentDevice(device, generation) || isWorkspaceClosing)
                {
                    return false;
                }
                // The cast is exact here, because validation has already proved the value is a
                // whole number in range.
                ViewModel.ChangeDeviceNumber(device, (int)numberBox.Value);
                return true;
            });
        // Validation is refreshed on every value change, so the error text follows the spin
        // buttons as well as typing.
        numberBox.ValueChanged += (_, _) => refreshValidation();

        await ShowWorkspaceDialogAsync(dialog, remarkInput);
    }

    private void OnCardBarTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device })
        {
            ViewModel.SelectVisibleDeviceCommand.Execute(device);
        }
    }

    private void OnCardActionTapped(object sender, TappedRoutedEventArgs e)
    {
        // Marking the tap as handled stops it from routing up to the Tapped handlers of ancestor
        // elements.
        e.Handled = true;
    }

    private async Task ConfirmAndStopDeviceAsync(DevicePreviewModel device)
    {
        await ConfirmAndStopDevicesAsync([device]);
    }

    private async Task ConfirmAndStopDevicesAsync(IReadOnlyCollection<DevicePreviewModel> requestedTargets)
    {
        var generation = ViewModel.SessionGeneration;
        // iOS devices and devices that cannot be stopped right now are dropped. If none remain, no
        // dialog is shown.
        var targets = requestedTargets
            .Where(device => !device.IsIOS && ViewModel.StopDeviceCommand.CanExecute(device))
            .ToList();
        if (targets.Count == 0)
        {
            return;
        }

        var (title, actionText, description) = BuildStopConfirmation(targets);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            PrimaryButtonText = actionText,
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            Content = new TextBlock
            {
                Text = description,
                TextWrapping = TextWrapping.Wrap
            }
        };

        if (await ShowWorkspaceDialogAsync(dialog) == ContentDialogResult.Primary)
        {
            foreach (var target in targets)
            {
                // Each target is checked again after the dialog, against the generation captured
                // before it opened, because the session or a device's state may have changed while
                // the user decided. Targets are stopped one at a time.
                if (IsCurrentWorkspaceDevice(target, generation)
                    && ViewModel.StopDeviceCommand.CanExecute(target))
                {
                    await ViewModel.StopDeviceCommand.ExecuteAsync(target);
                    CloseDetachedViewerIfSessionEnded(target);
                }
            }
        }
    }

    private static (string Title, string Action, string Description) BuildStopConfirmation(
        IReadOnlyCollection<DevicePreviewModel> targets)
    {
        // One target names its badge in the title; with three targets, the title gives the count 3
        // instead.
        if (targets.Count == 1)
        {
            var target = targets.First();
            return (
                $"确认对 {target.DeviceNumberBadge} 执行关机？",
                "确认关机",
                "这台云机上的任务会中断，画面也会断开。需要时点击“启动”恢复使用。"
            );
        }

        return (
            $"确认对 {targets.Count} 台选中设备执行关机？",
            "确认关机",
            "关机后会立即断开这些设备的真实画面。需要时可再次批量开机恢复使用。"
        );
    }

    private void CloseDetachedViewerIfSessionEnded(DevicePreviewModel device)
    {
        // The viewer is closed only if the device no longer has a raw live view URI, and it is
        // removed from the dictionary keyed by SystemDeviceId before it is closed.
        if (device.RawLiveViewUri is null
            && detachedViewerWindows.Remove(device.SystemDeviceId, out var viewer))
        {
            viewer.CloseForCleanup();
        }
    }

    public void CloseWorkspaceForExit()
    {
        // The flag makes repeated exit calls do nothing, for example from logout followed by
        // NavigateToLogin.
        if (isWorkspaceClosing)
        {
            return;
        }
        isWorkspaceClosing = true;

        // Each step runs in its own guard, so one failing cleanup does not skip the steps after
        // it.
        TryFinishLocalCleanup(() => workspaceDialog?.Hide());
        TryFinishLocalCleanup(() => commerceDialog?.Hide());
        TryFinishLocalCleanup(StopAnnouncements);
        TryFinishLocalCleanup(DetachInlineUpdates);
        TryFinishLocalCleanup(() => latencyTimer?.Stop());
        latencyTimer = null;
        TryFinishLocalCleanup(trafficMonitorService.Dispose);
        // The viewers are copied before closing, and the dictionary is cleared afterwards rather
        // than during the loop.
        foreach (var viewer in detachedViewerWindows.Values.ToList())
        {
            TryFinishLocalCleanup(viewer.CloseForCleanup);
        }

        detachedViewerWindows.Clear();
        ViewModel.ResetForLoggedOut(true);
    }

    private static void TryFinishLocalCleanup(Action cleanup)
    {
        // Every exception from a cleanup step is swallowed.
        try { cleanup(); } catch (Exception) { }
    }

    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        if (isWorkspaceClosing)
        {
            return;
        }

        // The account is read before the workspace is reset, because the reset may clear it.
        var account = ViewModel.LoginAccount;
        try
        {
            ViewModel.ForgetSavedIOSConnections();
        }
        catch (IOException)
        {
            // If the saved iOS connections cannot be forgotten, the logout stops here and the
            // workspace stays open.
            return;
        }
        CloseWorkspaceForExit();
        clientSessionService.ClearSavedAccount();
        // The logout request starts before navigation but is awaited only afterwards, so reaching
        // the login page does not wait on the network. Failures are ignored.
        var logout = new RalteVelApiClient(ClientEnvironment.ApiBaseUrl).LogoutAsync(account);
        NavigateToLogin();
        try
        {
            await logout;
        }
        catch
        {
        }
    }

    private void NavigateToLogin()
    {
        CloseWorkspaceForExit();
        pendingAccount = null;
        // Navigation happens only when the frame is not already on the login page, so no duplicate
        // page is pushed.
        if (Frame?.CurrentSourcePageType != typeof(LoginPage))
        {
            Frame?.Navigate(typeof(LoginPage));
        }
    }

    private void AttachDeviceSubscription(WebView2 webView)
    {
        // A tile already bound to its current DataContext keeps its subscription. Any other
        // binding is detached before a new one is made.
        if (webView.Tag is DeviceWebViewBinding { Device: var current }
            && ReferenceEquals(current, webView.DataContext))
        {
            return;
        }

        DetachDeviceSubscription(webView);
        if (webView.DataContext is not DevicePreviewModel device)
        {
            return;
        }

        PropertyChangedEventHandler handler = (_, args) =>
        {
            // Only the three properties that affect what the tile should show trigger navigation.
            if (args.PropertyName is not (nameof(DevicePreviewModel.LiveViewUri)
                or nameof(DevicePreviewModel.IsDetachedViewerOpen)
                or nameof(DevicePreviewModel.TileLiveActive)))
            {
                return;
            }

            // The work is queued on the page's dispatcher rather than handled inline. The queued
            // code checks again that the tile still shows this device and is loaded, since the
            // tile may have been rebound in between.
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (ReferenceEquals(webView.DataContext, device) && webView.IsLoaded)
                {
                    NavigateDeviceWebView(webView);
                }
            });
        };
        device.PropertyChanged += handler;
        webView.Tag = new DeviceWebViewBinding(device, handler);
    }

    private static void DetachDeviceSubscription(WebView2 webView)
    {
        if (webView.Tag is not DeviceWebViewBinding binding)
        {
            return;
        }
        binding.Device.PropertyChanged -= binding.Handler;
        // The web message handler can only be removed while a CoreWebView2 exists. Otherwise it
        // stays recorded in the binding.
        if (binding.WebMessageHandler is not null && webView.CoreWebView2 is not null)
        {
            webView.CoreWebView2.WebMessageReceived -= binding.WebMessageHandler;
            binding.WebMessageHandler = null;
        }
    }

    private void AttachDeviceWebMessageHandler(WebView2 webView)
    {
        // Web messages are wired only for iOS tiles that already have a core and a binding.
        if (webView.CoreWebView2 is not { } core
            || webView.DataContext is not DevicePreviewModel { IsIOS: true } device
            || webView.Tag is not DeviceWebViewBinding binding)
        {
            return;
        }

        core.Settings.IsWebMessageEnabled = true;
        // Any earlier handler is removed first, so at most one handler from this binding stays
        // attached to the core.
        if (binding.WebMessageHandler is { } previous)
        {
            core.WebMessageReceived -= previous;
        }
        TypedEventHandler<CoreWebView2, CoreWebView2WebMessageReceivedEventArgs> handler = (sender, args) =>
        {
            // Messages are ignored once the tile is no longer tracked, when they come from a core
            // the bridge is not attached to, or when the tile now shows another device.
            if (!trackedTileWebViews.Contains(webView)
                || !ReferenceEquals(binding.ViewerBridge?.CoreWebView2, sender)
                || !ReferenceEquals(webView.DataContext, device))
            {
                return;
            }

            binding.ViewerBridge?.HandleMessage(args.WebMessageAsJson);
        };
        core.WebMessageReceived += handler;
        binding.WebMessageHandler = handler;
    }

    private void NavigateDeviceWebView(WebView2 webView)
    {
        if (!webView.IsLoaded || webView.DataContext is not DevicePreviewModel device)
        {
            return;
        }

        var source = device.LiveViewUri;
        // With no live view URI or no ownership, all recorded navigation state is reset. A pending
        // iOS completion is resolved as false, so WaitForDeviceTileSessionReadyAsync stops
        // waiting, and the browser is released.
        if (source is null || !OwnsTileBrowser(webView))
        {
            if (webView.Tag is DeviceWebViewBinding suspendedBinding)
            {
                suspendedBinding.ActiveIOSNavigationUri = null;
                suspendedBinding.IOSNavigationId = null;
                _ = suspendedBinding.IOSNavigationCompletion?.TrySetResult(false);
                suspendedBinding.IOSNavigationCompletion = null;
                suspendedBinding.ActiveBrateBexNavigationUri = null;
                suspendedBinding.BrateBexNavigationId = null;
                suspendedBinding.BrateBexNavigationFailed = false;
            }
            _ = ReleaseInactiveTileWebViewAsync(webView);
            return;
        }
        // Without a core nothing can be navigated yet. This call does nothing until the tile is
        // initialized.
        if (webView.CoreWebView2 is null)
        {
            return;
        }
        // While a release is pending, navigation waits for it to finish so the document is not
        // loaded into a browser that is being suspended.
        if (pendingTileReleases.TryGetValue(webView, out var releaseCompletion))
        {
            _ = NavigateAfterTileReleaseAsync(webView, device, releaseCompletion);
        }
        else if (device.IsIOS)
        {
            if (webView.Tag is not DeviceWebViewBinding binding)
            {
                return;
            }
            // iOS navigation needs this core's viewer bootstrap to have completed successfully.
            // Otherwise the tile is initialized instead.
            if (viewerBootstraps.TryGetValue(webView.CoreWebView2, out var bootstrap)
                && bootstrap.IsCompletedSuccessfully)
            {
                // A repeated change that points to the same URI, compared case-insensitively, does
                // not reload the viewer.
                if (binding.ActiveIOSNavigationUri is not null
                    && UriEquals(binding.ActiveIOSNavigationUri, source))
                {
                    return;
                }
                // The bridge is created once per binding and then reused. Its callback reads the
                // binding's current navigation ID, URI and ownership each time it is called, not
                // values captured here.
                binding.ViewerBridge ??= ViewModel.CreateIOSViewerBridge(device, source);
                binding.ViewerBridge.Attach(webView.CoreWebView2, () =>
                    (binding.IOSNavigationId, binding.ActiveIOSNavigationUri, OwnsTileBrowser(webView)));
                binding.ActiveIOSNavigationUri = source;
                // The owner is recorded before Navigate, so a release started during navigation
                // can still find this tile for the device.
                tileDocumentOwners[webView] = device;
                webView.CoreWebView2.Navigate(source.AbsoluteUri);
            }
            else
            {
                _ = InitializeTileWebViewAsync(webView);
            }
        }
        else
        {
            var target = source.AbsoluteUri;
            var initialNavigation = false;
            var retryingFailedProxy = false;
            if (webView.Tag is DeviceWebViewBinding brateBexBinding)
            {
                // The same URI is not navigated twice while it is active. This check uses
                // Uri.Equals rather than UriEquals.
                if (brateBexBinding.ActiveBrateBexNavigationUri?.Equals(source) == true)
                {
                    return;
                }
                brateBexBinding.ActiveBrateBexNavigationUri = source;
                // A failure flag is read and cleared here, so a previous failed load forces a
                // single reload even if Source already matches.
                retryingFailedProxy = brateBexBinding.BrateBexNavigationFailed;
                brateBexBinding.BrateBexNavigationFailed = false;
            }
            if (retryingFailedProxy
                || !string.Equals(webView.Source?.AbsoluteUri, target, StringComparison.OrdinalIgnoreCase))
            {
                if (webView.Tag is DeviceWebViewBinding navigationBinding)
                {
                    navigationBinding.BrateBexNavigationId = null;
                }
                tileDocumentOwners[webView] = device;
                webView.CoreWebView2.Navigate(target);
            }
        }
    }

    /// <summary>
    /// Compares the AbsoluteUri strings ignoring case, so two URIs whose hosts differ only in
    /// letter case count as equal.
    /// </summary>
    private static bool UriEquals(Uri left, Uri right) =>
        string.Equals(left.AbsoluteUri, right.AbsoluteUri, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kept in a tile WebView2's Tag: the device whose changes the tile follows, and what the tile
    /// knows of its current navigation (iPhone and Android live views are tracked apart).
    /// </summary>
    private sealed class DeviceWebViewBinding
    {
        public DeviceWebViewBinding(DevicePreviewModel device, PropertyChangedEventHandler handler)
        {
            Device = device;
            Handler = handler;
        }

        public DevicePreviewModel Device { get; }
        public PropertyChangedEventHandler Handler { get; }
        /// <summary>
        /// Kept so the handler can later be removed from the same core it was added to.
        /// </summary>
        public TypedEventHandler<CoreWebView2, CoreWebView2WebMessageReceivedEventArgs>? WebMessageHandler { get; set; }
        /// <summary>
        /// Created on the first iOS navigation and reused after that. It handles the web messages
        /// from this tile's core.
        /// </summary>
        public IOSViewerBridge? ViewerBridge { get; set; }
        public ulong? IOSNavigationId { get; set; }
        /// <summary>
        /// Resolved as false when the tile stops owning its browser.
        /// WaitForDeviceTileSessionReadyAsync waits up to 10 seconds on it.
        /// </summary>
        public TaskCompletionSource<bool>? IOSNavigationCompletion { get; set; }
        public Uri? ActiveIOSNavigationUri { get; set; }
        public ulong? BrateBexNavigationId { get; set; }
        public Uri? ActiveBrateBexNavigationUri { get; set; }
        /// <summary>
        /// When true, the next navigation to the same URI reloads the tile. NavigateDeviceWebView
        /// resets it to false whenever it records a new URI.
        /// </summary>
        public bool BrateBexNavigationFailed { get; set; }
    }
}
