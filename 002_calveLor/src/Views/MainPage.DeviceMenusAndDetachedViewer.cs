/*
 * Drives the device and group context menus, the group create and delete dialogs, batch remark
 * editing, the lifecycle and navigation tracking of each tile's WebView2, and the opening of
 * detached viewer windows. Menu handlers read a device or group model from the clicked element's
 * DataContext and pass it to the view model or to other page helpers. The group dialogs capture
 * ViewModel.SessionGeneration before awaiting and check it again, together with sign-in state and
 * isWorkspaceClosing, before they change anything. Each tile WebView2 keeps a DeviceWebViewBinding
 * in its Tag, and the navigation handlers use the navigation ids stored there to match a
 * completion to the navigation they recorded. OpenDetachedViewerAsync takes a per-device opening
 * guard and a view-model lease, releases the tile browsers, then gives ownership to a
 * DeviceViewerWindow that is tracked in detachedViewerWindows.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml.Media;
using calveLor.Models;
using calveLor.Services;
using calveLor.ViewModels;
using WebMessage = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;
using WindowsVirtualKey = Windows.System.VirtualKey;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Builds the "move to group" submenu for one device. Because targets holds only that device,
    /// All and Any reduce to checks on it alone. Example: if the device's group is "sales" and the
    /// groups are "Sales" and "Ops", "Sales" gets the check glyph, since the comparison ignores
    /// case.
    /// </summary>
    private void RebuildMoveToGroupMenu(MenuFlyoutSubItem subItem, DevicePreviewModel device)
    {
        // Clears the submenu first so that rebuilding it again does not add its entries a second
        // time.
        subItem.Items.Clear();
        IReadOnlyList<DevicePreviewModel> targets = new[] { device };
        var groups = ViewModel.CustomGroupNames;
        if (groups.Count == 0)
        {
            // With no custom groups, a disabled hint item takes the place of the group list, but
            // the separator and the clear item are still added below it.
            subItem.Items.Add(new MenuFlyoutItem { Text = "暂无分组，先点侧栏“+”新建", IsEnabled = false });
        }
        else
        {
            foreach (var name in groups)
            {
                var isCurrent = targets.All(target => string.Equals(target.CustomGroupName, name, StringComparison.OrdinalIgnoreCase));
                // The item carries the device in DataContext and the exact group name in Text, and
                // OnDeviceMenuMoveToGroupClick reads both back, so Text must stay the plain group
                // name.
                var item = new MenuFlyoutItem { Text = name, DataContext = device, Icon = isCurrent ? new FontIcon { Glyph = "\uE73E" } : null };
                item.Click += OnDeviceMenuMoveToGroupClick;
                subItem.Items.Add(item);
            }
        }
        subItem.Items.Add(new MenuFlyoutSeparator());
        // Clearing is only enabled when the device has a group name that is not blank.
        var clear = new MenuFlyoutItem { Text = "移出分组", DataContext = device, IsEnabled = targets.Any(target => !string.IsNullOrWhiteSpace(target.CustomGroupName)) };
        clear.Click += OnDeviceMenuClearGroupClick;
        subItem.Items.Add(clear);
    }
    private void OnDeviceMenuMoveToGroupClick(object sender, RoutedEventArgs e)
    {
        // Clicks whose sender is not a MenuFlyoutItem holding a device model are ignored.
        if (sender is MenuFlyoutItem { DataContext: DevicePreviewModel device } item)
        {
            ViewModel.AssignDeviceToGroup(device, item.Text, false);
        }
    }

    private void OnDeviceMenuClearGroupClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem { DataContext: DevicePreviewModel device })
        {
            // Passing null as the group name takes the device out of its group.
            ViewModel.AssignDeviceToGroup(device, null, false);
        }
    }

    private void OnGroupContextFlyoutOpening(object sender, object e)
    {
        // Leaves the menu unchanged when the flyout was not opened on a group filter item.
        if (sender is not MenuFlyout flyout || flyout.Target?.DataContext is not DeviceGroupFilterModel group)
            return;
        // Copies the right-clicked group into every plain item so that handlers such as
        // OnDeleteGroupClick can read it from their own DataContext. Items are disabled for
        // built-in groups. Separators and sub-items are not MenuFlyoutItem and are skipped.
        foreach (var item in flyout.Items.OfType<MenuFlyoutItem>())
        {
            item.DataContext = group;
            item.IsEnabled = group.IsCustom;
        }
    }

    /// <summary>
    /// As in delete, Create does nothing once the session, sign-in state or workspace has changed
    /// since the dialog opened.
    /// </summary>
    private async void OnCreateGroupClick(object sender, RoutedEventArgs e)
    {
        // Captured before the dialog is shown so the primary-button handler can tell whether the
        // session changed while the dialog was open.
        var generation = ViewModel.SessionGeneration;
        var input = new TextBox
        {
            Header = "分组名称",
            PlaceholderText = "请输入分组名称，例如：分组1",
            MaxLength = 20
        };
        var error = CreateDialogError();
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "新建分组",
            PrimaryButtonText = "创建",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "用分组按业务整理设备。创建后右键设备即可移入，保存与同步结果可查看左栏状态。", TextWrapping = TextWrapping.Wrap },
                    input,
                    error
                }
            }
        };
        // Any edit clears the error shown for the previous attempt.
        input.TextChanged += (_, _) => ClearDialogError(dialog);
        dialog.PrimaryButtonClick += (_, args) =>
        {
            ClearDialogError(dialog);
            // In this stale case the handler returns without setting Cancel, so the dialog closes
            // and no group is created.
            if (generation != ViewModel.SessionGeneration || !ViewModel.IsAuthenticated || isWorkspaceClosing)
                return;
            // The deferral is completed in finally, so the dialog is released even if
            // TryCreateDeviceGroup throws.
            var deferral = args.GetDeferral();
            try
            {
                if (!ViewModel.TryCreateDeviceGroup(input.Text, out var validationError))
                {
                    // Falls back to a generic message when validation fails without giving a
                    // reason.
                    SetDialogError(error, validationError ?? "分组名称无效");
                    dialog.DataContext = validationError;
                    input.Focus(FocusState.Programmatic);
                    // Cancelling keeps the dialog open with focus in the box so the name can be
                    // corrected.
                    args.Cancel = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        };
        await ShowWorkspaceDialogAsync(dialog, input);
    }

    private async void OnDeleteGroupClick(object sender, RoutedEventArgs e)
    {
        // Only custom groups can be deleted, which matches the items the flyout-opening handler
        // leaves enabled.
        if (sender is not FrameworkElement { DataContext: DeviceGroupFilterModel group } || !group.IsCustom)
            return;
        var generation = ViewModel.SessionGeneration;
        // Cancel is the default button, so pressing Enter does not delete the group.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"删除分组“{group.Label}”？",
            PrimaryButtonText = "删除分组",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            Content = new TextBlock { Text = "只删除分组本身，组内设备不会受影响，会回到“我的设备”。", TextWrapping = TextWrapping.Wrap }
        };
        var result = await ShowWorkspaceDialogAsync(dialog);
        // Deletes only when the dialog was confirmed and the session, sign-in and workspace state
        // are all unchanged since it opened.
        if (result == ContentDialogResult.Primary &&
            generation == ViewModel.SessionGeneration &&
            ViewModel.IsAuthenticated &&
            !isWorkspaceClosing)
        {
            ViewModel.DeleteDeviceGroup(group);
        }
    }

    private async void OnDeviceMenuOpenClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device })
        {
            // In card mode the management card opens. Otherwise the device opens as the primary
            // tile of the wall.
            if (ViewModel.IsCardMode)
            {
                await OpenManagementCardAsync(device);
            }
            else
            {
                await OpenWallPrimaryAsync(device);
            }
        }
    }

    private async void OnDeviceMenuRemarkClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device })
        {
            await EditDeviceRemarkAsync(device);
        }
    }

    private async Task EditSelectedDeviceRemarksAsync(IReadOnlyList<DevicePreviewModel> targets)
    {
        // An empty selection does nothing, and a single device uses the single-device remark
        // editor instead of this batch dialog.
        if (targets.Count == 0) return;
        if (targets.Count == 1)
        {
            await EditDeviceRemarkAsync(targets[0]);
            return;
        }

        var input = new TextBox
        {
            Header = "备注",
            PlaceholderText = "请输入备注，将应用到所有选中设备；留空恢复默认名称",
            MaxLength = 40
        };
        var error = CreateDialogError();
        var generation = ViewModel.SessionGeneration;
        // Holds the ids of devices already written with the current text, so a retry after a
        // partial failure only writes the rest. Example: with three devices where the second
        // update fails, only the first id is stored, and the next Save writes the second and
        // third.
        var savedTargets = new HashSet<string>(StringComparer.Ordinal);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"编辑 {targets.Count} 台设备的备注",
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "同一备注会写入所有选中设备，只对当前客户账号可见。", TextWrapping = TextWrapping.Wrap },
                    input,
                    error
                }
            }
        };
        // Changing the text empties the set so the new text is written to every device again.
        input.TextChanged += (_, _) => savedTargets.Clear();
        PrepareDialogSubmission(
            dialog,
            new[] { input },
            error,
            () => null,
            async () =>
            {
                foreach (var target in targets)
                {
                    // Stops and reports failure as soon as a target is no longer current for the
                    // captured generation or the workspace is closing.
                    if (!ViewModel.IsCurrentDevice(target, generation) || isWorkspaceClosing)
                    {
                        return false;
                    }
                    if (savedTargets.Contains(target.SystemDeviceId)) continue;
                    // The first failed update ends the loop, leaving the later targets unwritten
                    // until the next attempt.
                    if (!await ViewModel.UpdateDeviceRemarkAsync(target, input.Text)) return false;
                    savedTargets.Add(target.SystemDeviceId);
                }
                return true;
            });
        await ShowWorkspaceDialogAsync(dialog, input);
    }

    private async void OnDeviceMenuDetachedClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device })
        {
            await OpenManagementCardAsync(device);
        }
    }

    private async void OnDeviceMenuStartClick(object sender, RoutedEventArgs e)
    {
        // Start is never offered to iOS devices, and it runs only when the command says it can
        // execute for this device.
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device } &&
            !device.IsIOS &&
            ViewModel.StartDeviceCommand.CanExecute(device))
        {
            await ViewModel.StartDeviceCommand.ExecuteAsync(device);
        }
    }

    private async void OnDeviceMenuStopClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device })
        {
            // Wraps the single device in a collection because the stop confirmation works on a
            // list.
            await ConfirmAndStopDevicesAsync([device]);
        }
    }

    private async void OnDeviceWebViewLoaded(object sender, RoutedEventArgs e)
    {
        // Preview and selection-fixture modes never create live tile browsers.
        if (App.IsWorkspaceVisualPreview || isWorkspaceSelectionFixture) return;
        if (sender is WebView2 webView)
        {
            await InitializeTileWebViewAsync(webView);
        }
    }

    private void OnDeviceWebViewUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not WebView2 webView) return;
        // On unload the subscription and binding are removed before the browser is released, and
        // the release task is not awaited.
        DetachDeviceSubscription(webView);
        webView.Tag = null;
        _ = ReleaseInactiveTileWebViewAsync(webView);
    }

    private async void OnDeviceWebViewDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        if (App.IsWorkspaceVisualPreview || isWorkspaceSelectionFixture) return;
        if (sender is not WebView2 webView) return;
        var device = webView.DataContext;
        // When the tile now shows a different device, the old binding is torn down and its browser
        // released first.
        if (webView.Tag is DeviceWebViewBinding existingBinding && !ReferenceEquals(existingBinding.Device, device))
        {
            DetachDeviceSubscription(webView);
            webView.Tag = null;
            // Stops if the release failed, or if the DataContext changed again during the await,
            // because a later change event handles the newer device.
            if (!await ReleaseTileWebViewAsync(webView)) return;
            if (!ReferenceEquals(webView.DataContext, device)) return;
        }
        AttachDeviceSubscription(webView);
        // When the core browser does not exist yet, only the subscription is attached here.
        if (webView.CoreWebView2 is not null)
        {
            AttachDeviceWebMessageHandler(webView);
            NavigateDeviceWebView(webView);
        }
    }

    private void OnDeviceWebViewNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Blank-page navigations always go through, so resetting a tile is never cancelled.
        if (string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
        // A WebView that does not own its tile browser is not allowed to navigate anywhere else.
        if (!OwnsTileBrowser(sender))
        {
            args.Cancel = true;
            return;
        }
        // For a non-iOS device, only the navigation id is recorded so the completion handler can
        // match it, and the iOS tracking below is skipped.
        if (sender.DataContext is DevicePreviewModel brateBexDevice && !brateBexDevice.IsIOS &&
            sender.Tag is DeviceWebViewBinding brateBexBinding)
        {
            brateBexBinding.BrateBexNavigationId = args.NavigationId;
            return;
        }
        // A new iOS navigation resolves any pending wait as false so earlier waiters do not hang.
        // The new source runs continuations asynchronously so they do not run inside this event
        // handler.
        if (sender.Tag is DeviceWebViewBinding binding &&
            binding.IOSNavigationId != args.NavigationId)
        {
            binding.IOSNavigationCompletion?.TrySetResult(false);
            binding.IOSNavigationId = args.NavigationId;
            binding.IOSNavigationCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Records the starting address too, so an iOS session address is known before the
        // navigation completes.
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var finalUri))
        {
            RecordIOSSessionNavigation(sender, finalUri);
        }
    }

    private void OnDeviceWebViewNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (isWorkspaceClosing) return;
        // Resolves the iOS wait with the result before the ownership check, so waiters are
        // released even for a tile that no longer owns its browser.
        if (sender.Tag is DeviceWebViewBinding binding && binding.IOSNavigationId == args.NavigationId)
        {
            binding.IOSNavigationCompletion?.TrySetResult(args.IsSuccess);
        }
        // Nothing more is done for a browser that is not owned or a page that is blank.
        if (!OwnsTileBrowser(sender) ||
            string.Equals(sender.Source?.AbsoluteUri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
        if (args.IsSuccess && sender.Source is { } navigationUri)
        {
            RecordIOSSessionNavigation(sender, navigationUri);
        }
        // For a non-iOS tile, only the completion of its own recorded navigation continues. A
        // failed one clears the active address and sets the failure flag.
        if (sender.DataContext is not DevicePreviewModel d ||
            !d.IsIOS)
        {
            if (sender.Tag is not DeviceWebViewBinding brateBexBinding ||
                brateBexBinding.BrateBexNavigationId != args.NavigationId)
            {
                return;
            }
            if (!args.IsSuccess)
            {
                brateBexBinding.ActiveBrateBexNavigationUri = null;
                brateBexBinding.BrateBexNavigationFailed = true;
            }
        }
        // The traffic monitor is started once, on the first completion that reaches here with a
        // core browser, using that browser's environment. The flag is set before the calls.
        if (!trafficMonitorStarted && sender.CoreWebView2 is not null)
        {
            trafficMonitorStarted = true;
            trafficMonitorService.AttachWebViewEnvironment(sender.CoreWebView2.Environment);
            trafficMonitorService.Start(out _);
        }
    }

    private void RecordIOSSessionNavigation(WebView2 sender, Uri finalUri)
    {
        // Only an owned iOS tile on a session RTC address updates the binding and the device's
        // live-view addresses.
        if (!OwnsTileBrowser(sender) ||
            sender.DataContext is not DevicePreviewModel device ||
            !device.IsIOS ||
            !IOSRemoteUri.IsSessionRtc(finalUri))
        {
            return;
        }
        if (sender.Tag is DeviceWebViewBinding binding)
        {
            binding.ActiveIOSNavigationUri = finalUri;
        }
        // Both the raw and the displayed live-view address take the final address of the
        // navigation.
        device.RawLiveViewUri = finalUri;
        device.LiveViewUri = finalUri;
    }

    private async void OnOpenDetachedViewerClick(object sender, RoutedEventArgs e)
    {
        // This button goes through the management card and does not call OpenDetachedViewerAsync
        // directly.
        if (sender is FrameworkElement { DataContext: DevicePreviewModel device })
        {
            await OpenManagementCardAsync(device);
        }
    }

    /// <summary>
    /// Opens or reactivates the detached window for a device. Every await is followed by a
    /// staleness check, a lease protects the hand-off, and the finally block undoes the reservation
    /// unless the window was activated.
    /// </summary>
    private async Task OpenDetachedViewerAsync(DevicePreviewModel device, Func<bool>? canPresent = null)
    {
        var generation = ViewModel.SessionGeneration;
        // When canPresent is supplied it replaces the device-current check. The other conditions
        // always apply.
        bool isCurrentPresentation() =>
            !isWorkspaceClosing &&
            ViewModel.IsAuthenticated &&
            ViewModel.SessionGeneration == generation &&
            (canPresent?.Invoke() ?? ViewModel.IsCurrentDevice(device, generation));
        // Add returns false while an open for the same device is already running, so overlapping
        // calls are dropped. The id is removed again in finally.
        if (!isCurrentPresentation() ||
            !openingDetachedDeviceIds.Add(device.SystemDeviceId))
        {
            return;
        }

        long? lease = null;
        DeviceViewerWindow? openedWindow = null;
        bool viewerActivated = false;
        try
        {
            // A window still registered for the device is either brought forward or closed before
            // a new one is built.
            if (detachedViewerWindows.TryGetValue(device.SystemDeviceId, out var existingViewer))
            {
                // This device still owns its detached viewer; activate it rather than
                // launching a second one.
                if (device.IsDetachedViewerOpen)
                {
                    existingViewer.ShowExistingWindow();
                    return;
                }

                // Never create a second worker behind a live dictionary entry.
                detachedViewerWindows.Remove(device.SystemDeviceId);
                existingViewer.CloseForCleanup();
            }
            if (!ViewModel.OpenDeviceCommand.CanExecute(device))
            {
                return;
            }

            bool usedDeferredLaunch = device.IsStartAccepted;
            long openingPowerRevision = device.PowerOperationRevision;
            var cachedLiveViewUri = device.RawLiveViewUri;
            Uri? openUri;
            // The cached address is reused only for an online, non-iOS device that has one, is not
            // start-accepted and does not need a fresh session. All other cases ask the view model
            // for a launch address.
            if (usedDeferredLaunch || device.IsIOS || cachedLiveViewUri is null || device.RequiresFreshSession || !device.IsOnline)
            {
                var launchUriTask = ViewModel.EnsureDetachedLiveViewAsync(device);
                // The revision is read again after the call has started but before the await, so
                // changes made in the call's synchronous part count as the baseline for the
                // window's validity check.
                openingPowerRevision = device.PowerOperationRevision;
                openUri = await launchUriTask;
            }
            else
            {
                openUri = cachedLiveViewUri;
            }
            // A missing address or a stale state ends the open quietly, without reporting a
            // failure.
            if (openUri is null || !isCurrentPresentation())
            {
                return;
            }
            // Checked again after the await, because another call may have registered a window
            // meanwhile.
            if (detachedViewerWindows.TryGetValue(device.SystemDeviceId, out var existingViewerAfterOpen))
            {
                // A viewer may already have been opened meanwhile. Do not create a second
                // viewer or record another active one, and do not touch the browser.
                existingViewerAfterOpen.ShowExistingWindow();
                return;
            }

            var environment = await GetSharedWebViewEnvironmentAsync();
            if (!isCurrentPresentation())
            {
                return;
            }
            // A session that is not ready throws, which leads to the failure report in the catch
            // block.
            bool browserSessionReady = await WaitForDeviceTileSessionReadyAsync(device);
            if (!isCurrentPresentation())
            {
                return;
            }
            if (!browserSessionReady)
            {
                throw new InvalidOperationException("The tile session redirect did not complete.");
            }

            // A null lease means the view model refused the viewer. Finally then has no lease to
            // undo.
            lease = ViewModel.BeginDetachedViewer(device);
            if (lease is null) return;
            long leaseToken = lease.Value;

            // The tile browsers are released before the window is created, and the lease is
            // checked again afterwards because the await may have let it lapse.
            bool browserReleased = await ReleaseDeviceTileBrowsersAsync(device);
            if (!isCurrentPresentation() || !ViewModel.IsDetachedViewerLeaseCurrent(device, leaseToken))
            {
                return;
            }
            if (!browserReleased)
            {
                throw new InvalidOperationException("Could not release the tile browser.");
            }

            // Re-read the live view address at the presentation boundary.
            if (device.RawLiveViewUri is not { } liveViewUri)
            {
                return;
            }

            // The window gets a validity check that holds only while the power revision and the
            // lease are unchanged, a relaunch function, an opened report and a stop callback.
            var viewerWindow = new DeviceViewerWindow(
                device,
                liveViewUri,
                environment,
                () => openingPowerRevision == device.PowerOperationRevision &&
                    ViewModel.IsDetachedViewerLeaseCurrent(device, leaseToken),
                // An iPhone launch ticket is used once, so a retry asks for a fresh session under
                // this lease.
                device.IsIOS
                    ? () => ViewModel.RequestFreshDetachedIOSSessionAsync(device, leaseToken)
                    : () => ViewModel.EnsureDetachedLiveViewAsync(device),
                () => ViewModel.ReportDetachedViewerOpened(device, leaseToken),
                () => ViewModel.StopDeviceForViewerOutcomeAsync(device, leaseToken));
            // iOS devices get viewer recovery and the dual viewer, except in radar-preview mode.
            if (device.IsIOS && !App.IsIPhoneRadarPreview)
            {
                viewerWindow.EnableIOSViewerRecovery(ViewModel.CreateIOSViewerBridge(device, liveViewUri));
                viewerWindow.EnableIPhoneDualViewer();
            }
            openedWindow = viewerWindow;
            // Reconnect reopens through this same method, and the handler is removed when the
            // window closes.
            EventHandler reconnectHandler = (_, _) => _ = OpenDetachedViewerAsync(device);
            viewerWindow.ReconnectRequested += reconnectHandler;
            // Closing removes the dictionary entry and ends the lease, passing on whether the tile
            // should be restored.
            viewerWindow.Closed += (_, _) =>
            {
                viewerWindow.ReconnectRequested -= reconnectHandler;
                detachedViewerWindows.Remove(device.SystemDeviceId);
                ViewModel.EndDetachedViewer(device, leaseToken, viewerWindow.RestoreTileOnClose);
            };
            // The window is registered before Activate so a call arriving meanwhile finds it.
            detachedViewerWindows[device.SystemDeviceId] = viewerWindow;
            viewerWindow.Activate();
            // From this point the window's own close path releases ownership.
            viewerActivated = true;
        }
        catch
        {
            // A partly built window is closed, and the failure is reported only when the
            // presentation is still current.
            openedWindow?.CloseForCleanup();
            if (isCurrentPresentation())
            {
                ViewModel.ReportDetachedViewerOpenFailure(device, generation);
            }
        }
        finally
        {
            // When the window was never activated, the lease is cancelled if no window took the
            // browser. Otherwise the lease is ended without restoring the tile.
            if (!viewerActivated && lease is not null)
            {
                long failedToken = lease.Value;
                if (openedWindow is null || openedWindow.BrowserSessionReleased)
                {
                    ViewModel.CancelDetachedViewer(device, failedToken);
                }
                else
                {
                    // The window has taken browser ownership; end its reservation.
                    ViewModel.EndDetachedViewer(device, failedToken, false);
                }
            }
            openingDetachedDeviceIds.Remove(device.SystemDeviceId);
        }
    }

    private async Task OpenTileOrActivateDetachedViewerAsync(DevicePreviewModel device)
    {
        // A device whose detached viewer is open goes through the viewer path, which activates the
        // existing window.
        if (device.IsDetachedViewerOpen)
        {
            await OpenDetachedViewerAsync(device);
            return;
        }

        // The tile browser is prepared only when the open command can execute, and the device
        // opens only if that preparation succeeded.
        bool prepared = ViewModel.OpenDeviceCommand.CanExecute(device) && await PrepareTileBrowserAsync(device);
        if (prepared)
        {
            await ViewModel.OpenDeviceCommand.ExecuteAsync(device);
        }
    }
}
