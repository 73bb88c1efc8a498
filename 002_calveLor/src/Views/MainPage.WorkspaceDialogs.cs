/*
 * Shows the workspace's modal dialogs: a client announcement, sidebar help, a per-device line
 * check, and a fallback for when the recharge and purchase page cannot open. Each method first
 * returns early when the page is unloaded, closing or signed out, has no XamlRoot, or
 * IsWorkspaceDialogOccupied reports a dialog. It then keeps its dialog in its own field while
 * ShowAsync runs. In finally, each field is cleared only while it still holds that same dialog, so
 * a newer dialog's entry is never erased. ShowWorkspaceDialogAsync is the shared path that also
 * returns which button closed the dialog and sets initial focus.
 */
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using calveLor.Models;
using calveLor.Services;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    private async void ShowClientAnnouncementIfNeeded()
    {
        // Read once into a local so the null check and the title and content below all refer to
        // the same announcement.
        var announcement = currentAnnouncement;
        if (announcement is null || XamlRoot is null || IsWorkspaceDialogOccupied(countAnnouncement: true) || isWorkspaceClosing || !IsLoaded || !ViewModel.IsAuthenticated)
        {
            return;
        }

        var body = new TextBlock
        {
            Text = announcement.Content,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };

        // Caps the height at 55% of the window but never below 120: an 800-pixel root gives 440,
        // and a 200-pixel root gives 120 rather than 110. Long text scrolls vertically, and with
        // horizontal scrolling off the text wraps instead.
        var scrollViewer = new ScrollViewer
        {
            Content = body,
            MaxHeight = Math.Max(120, XamlRoot.Size.Height * 0.55),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = announcement.Title,
            Content = scrollViewer,
            CloseButtonText = "关闭",
            DefaultButton = ContentDialogButton.Close
        };

        // Set before showing so the page can tell an announcement is open while the await is
        // pending.
        announcementDialog = dialog;
        try
        {
            // ShowAsync throws InvalidOperationException when another ContentDialog is already
            // open on the same XamlRoot. The catch drops the announcement quietly rather than
            // letting the exception escape this async void method.
            await dialog.ShowAsync();
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            // A dialog shown later may already have replaced the field, and only this dialog's own
            // entry is cleared.
            if (announcementDialog == dialog)
            {
                announcementDialog = null;
            }
        }
    }

    private async void ShowSidebarHelp()
    {
        if (XamlRoot is null || IsWorkspaceDialogOccupied(countAnnouncement: true) || isWorkspaceClosing || !IsLoaded || !ViewModel.IsAuthenticated)
        {
            return;
        }

        var body = new TextBlock
        {
            Text = "顶部可按分组、名称和状态筛选设备，右侧切换卡片或屏幕墙。切换视图不会关闭已打开的设备窗口。\n\n勾选设备后，第二排操作栏启用；底部全选只选择当前可见设备。分组与备注可批量修改。\n\n双击在线卡片可打开独立窗口。黄色“显示窗口”按钮只找回已有窗口，包括已最小化的窗口。\n\n安卓独立窗口右上角 × 会先询问是否关闭云机；取消不影响窗口，确认才关机。只想收起窗口请用最小化。iPhone 的 × 只关闭窗口。\n\n设备“更多”可修改编号与分组；右键自建分组可删除分组，不删除设备。",
            TextWrapping = TextWrapping.Wrap
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "工作台操作",
            Content = new ScrollViewer
            {
                Content = body,
                MaxHeight = Math.Max(120, XamlRoot.Size.Height * 0.55),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            },
            CloseButtonText = "知道了"
        };

        // Uses the same slot handling as the announcement, but with its own field.
        sidebarHelpDialog = dialog;
        try
        {
            await dialog.ShowAsync();
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            if (sidebarHelpDialog == dialog)
            {
                sidebarHelpDialog = null;
            }
        }
    }

    /// <summary>
    /// Returns None without showing anything when a guard fails or ShowAsync throws, so callers
    /// cannot tell a refused dialog from one that was dismissed. workspaceDialog is set before the
    /// first await, so a caller that has not yet awaited the task can already check whether its
    /// dialog took the slot.
    /// </summary>
    private async Task<ContentDialogResult> ShowWorkspaceDialogAsync(ContentDialog dialog, Control? initialFocus = null)
    {
        if (IsWorkspaceDialogOccupied(countAnnouncement: true) || isWorkspaceClosing || !IsLoaded || !ViewModel.IsAuthenticated || XamlRoot is null)
        {
            return ContentDialogResult.None;
        }

        workspaceDialog = dialog;
        dialog.XamlRoot = XamlRoot;
        // Focus waits for Opened because the control is not on screen before then. A TextBox also
        // gets its text selected, so typing replaces the current value.
        dialog.Opened += (_, _) =>
        {
            initialFocus?.Focus(FocusState.Programmatic);
            if (initialFocus is TextBox textBox)
            {
                textBox.SelectAll();
            }
        };

        try
        {
            return await dialog.ShowAsync();
        }
        catch (InvalidOperationException)
        {
            return ContentDialogResult.None;
        }
        finally
        {
            if (workspaceDialog == dialog)
            {
                workspaceDialog = null;
            }
        }
    }

    /// <summary>
    /// Checks one card's line in the single workspace dialog slot. The check starts with the dialog;
    /// retry runs it again in place and stays disabled while a check is pending, and closing the
    /// dialog cancels a pending check. Failures show only the view model's safe message.
    /// </summary>
    private async void OnCheckDeviceLineQualityClick(object sender, RoutedEventArgs e)
    {
        // Returns early in visual preview or while closing. It also returns unless the clicked
        // element's DataContext is a DevicePreviewModel that allows a check and still belongs to
        // the current session generation.
        if (App.IsWorkspaceVisualPreview || isWorkspaceClosing
            || sender is not FrameworkElement { DataContext: DevicePreviewModel device }
            || !device.CanCheckLineQuality
            || !IsCurrentWorkspaceDevice(device, ViewModel.SessionGeneration))
        {
            return;
        }

        // Each result line wraps and carries an automation id so UI automation can find it.
        TextBlock Line(string automationId)
        {
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetAutomationId(line, automationId);
            return line;
        }
        // Rounds to whole milliseconds: 12.6 becomes "13 ms", and a missing value shows "--".
        static string Milliseconds(double? value) => value is { } ms ? $"{ms:0} ms" : "--";
        var title = Line("LineQualityResultTitle");
        var median = Line("LineQualityMedian");
        var successRate = Line("LineQualitySuccessRate");
        var jitter = Line("LineQualityJitter");
        var samples = Line("LineQualitySamples");
        var error = CreateDialogError();
        AutomationProperties.SetAutomationId(error, "LineQualityErrorText");
        var progress = new ProgressRing { HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetAutomationId(progress, "LineQualityProgress");
        var dialog = new ContentDialog
        {
            Title = "线路检测 · " + device.DeviceNumberBadge,
            PrimaryButtonText = "重新检测",
            CloseButtonText = "关闭",
            DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel
            {
                Spacing = 8,
                Children = { MutedText("服务器经云机代理的 HTTP 质量，非画面延迟。"), progress, title, median, successRate, jitter, samples, error }
            }
        };
        AutomationProperties.SetAutomationId(dialog, "LineQualityDialog");
        // Holds the source for the check in flight, or null when none is running; the end of this
        // method uses it to cancel on close.
        CancellationTokenSource? pending = null;

        async Task RunCheckAsync()
        {
            // Each run gets its own source, which is disposed when the run ends. Runs never
            // overlap, because the retry button stays disabled until the current run finishes.
            using var cancellation = new CancellationTokenSource();
            pending = cancellation;
            dialog.IsPrimaryButtonEnabled = false;
            progress.IsActive = true;
            progress.Visibility = Visibility.Visible;
            title.Text = "正在检测…";
            // Clears the previous result lines and error so a retry starts from an empty view.
            median.Text = successRate.Text = jitter.Text = samples.Text = string.Empty;
            SetDialogError(error, null);
            await ViewModel.CheckDeviceLineQualityAsync(device, cancellation.Token);
            pending = null;
            // Closing the dialog cancelled this check: nothing is left to show.
            if (cancellation.IsCancellationRequested) return;
            progress.IsActive = false;
            progress.Visibility = Visibility.Collapsed;
            // A result stored on the device takes precedence. Otherwise the device's error text is
            // shown, or the message for LINE_QUALITY_UNCONFIRMED when that text is empty.
            if (device.LineQualityResult is { } result)
            {
                title.Text = "线路" + device.LineQualitySummary;
                median.Text = $"中位延迟 {Milliseconds(result.MedianLatencyMs)} · P95 {Milliseconds(result.P95LatencyMs)}";
                // The "0.#" format keeps at most one decimal: 87.5 shows as "87.5" and 90 as "90".
                successRate.Text = $"成功率 {result.SuccessRate:0.#}%";
                jitter.Text = $"抖动 {Milliseconds(result.JitterMs)}";
                samples.Text = $"样本 {result.SuccessCount}/{result.SampleCount} 成功，{result.TimeoutCount} 次超时";
            }
            else
            {
                title.Text = "检测未完成";
                SetDialogError(error, device.LineQualityError.Length > 0
                    ? device.LineQualityError
                    : DeviceLineQualityResponse.SafeMessage("LINE_QUALITY_UNCONFIRMED"));
            }
            dialog.IsPrimaryButtonEnabled = true;
        }

        dialog.PrimaryButtonClick += (sender, args) =>
        {
            // Retry keeps the dialog open.
            args.Cancel = true;
            // Not awaited, so the click handler returns at once and the dialog stays responsive
            // while the check runs.
            _ = RunCheckAsync();
        };
        // Not awaited yet: the call has already run up to ShowAsync, so the slot check below sees
        // its outcome before the dialog closes.
        var shown = ShowWorkspaceDialogAsync(dialog);
        // The slot took the dialog only if it holds it now; a refused dialog starts no check.
        if (workspaceDialog == dialog)
        {
            _ = RunCheckAsync();
        }
        // Completes when the dialog closes or is refused.
        await shown;
        // A check still awaiting is cancelled; pending is null when no run is in flight, so then
        // nothing is cancelled.
        pending?.Cancel();
    }

    private async Task ShowCommerceDialogAsync(Uri? home)
    {
        // Called with no argument, unlike the other dialogs, so neither the announcement nor the
        // commerce opening that shows this dialog counts as occupying the workspace here.
        if (!IsLoaded || XamlRoot is null || IsWorkspaceDialogOccupied() || isWorkspaceClosing || !ViewModel.IsAuthenticated)
        {
            return;
        }

        // Without a link the text only says the page is not open yet; with a link it shows the
        // absolute URI so it can be selected and copied by hand.
        var message = new TextBlock
        {
            Text = home is null
                ? "充值与购机页面尚未开放，请稍后再试。"
                : $"请重试，或复制以下充值与购机页面链接到浏览器打开。\n\n{home.AbsoluteUri}",
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };

        // An empty PrimaryButtonText hides that button, so without a link the dialog offers only
        // Close.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = home is null ? "充值与购机未开放" : "浏览器未打开，请重试",
            Content = message,
            PrimaryButtonText = home is null ? string.Empty : "复制页面链接",
            CloseButtonText = "关闭",
            DefaultButton = ContentDialogButton.Close
        };
        if (home is not null)
        {
            dialog.PrimaryButtonClick += (_, args) =>
            {
                // Cancelling the click keeps the dialog open, so the updated message stays visible
                // and the copy can be repeated.
                args.Cancel = true;
                try
                {
                    var package = new DataPackage();
                    package.SetText(home.AbsoluteUri);
                    Clipboard.SetContent(package);
                    message.Text = $"页面链接已复制，请粘贴到浏览器打开。\n\n{home.AbsoluteUri}";
                }
                catch (Exception)
                {
                    // If the clipboard call throws, the text stays selectable
                    // (IsTextSelectionEnabled), so the link can still be copied manually.
                    message.Text = $"暂时无法复制，请选中以下链接手动复制。\n\n{home.AbsoluteUri}";
                }
            };
        }
        // Tracked like the other dialogs and released in finally only while it still holds this
        // dialog.
        commerceDialog = dialog;
        try
        {
            await dialog.ShowAsync();
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            if (commerceDialog == dialog)
            {
                commerceDialog = null;
            }
        }
    }
}
