/*
 * Keeps the main page's announcement panel current and drives the small edit button on card title
 * headers. StartAnnouncements creates a per-session CancellationTokenSource and a one-minute
 * timer, and each tick calls RefreshAnnouncementAsync, which writes the fetched announcement or a
 * fallback message into the panel. StopAnnouncements cancels that source, stops the timer, hides
 * open dialogs and restores the placeholders. The session's source doubles as an identity token,
 * so a fetch finishing after a stop or restart drops its result. Card headers keep their hover
 * state in Grid.Tag, and UpdateCardTitleEdit shows the edit button when the header is hovered or
 * the button has keyboard focus.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using calveLor.Models;
using calveLor.Services;
using calveLor.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Microsoft.UI.Windowing;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Non-null only between StartAnnouncements and StopAnnouncements; fetches compare against it
    /// by reference to tell whether their session is still current.
    /// </summary>
    private CancellationTokenSource? announcementLifetime;
    private DispatcherTimer? announcementTimer;
    private ClientAnnouncement? currentAnnouncement;
    /// <summary>
    /// Holds the session source while a fetch for it is in flight, so a tick arriving during a slow
    /// fetch returns instead of starting a second request.
    /// </summary>
    private CancellationTokenSource? announcementLoadingLifetime;
    private ContentDialog? announcementDialog;
    private ContentDialog? sidebarHelpDialog;
    private bool commerceOpening;
    private ContentDialog? commerceDialog;
    private ContentDialog? workspaceDialog;
    private bool isWorkspaceClosing;
    private readonly bool isWorkspaceSelectionFixture;
    private string? fixtureCopiedDeviceId;
    private InlineUpdateBinding? inlineUpdateBinding;
    private bool visualPreviewInitialized;
    private Flyout? cardCopyFeedback;
    private Task<CoreWebView2Environment>? sharedWebViewEnvironmentTask;
    private bool trafficMonitorStarted;
    private bool initialized;
    private bool isSidebarCollapsed;
    private string? pendingAccount;
    private DispatcherTimer? latencyTimer;

    private void StartAnnouncements()
    {
        // Returns when already running, so repeated Loaded events do not stack timers; the first
        // fetch runs at once rather than after one minute.
        if (!IsLoaded || !ViewModel.IsAuthenticated || announcementLifetime is not null)
        {
            return;
        }

        announcementLifetime = new CancellationTokenSource();
        announcementTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        announcementTimer.Tick += OnAnnouncementTick;
        announcementTimer.Start();
        _ = RefreshAnnouncementAsync();
    }

    private void OnAnnouncementTick(object? sender, object e)
    {
        _ = RefreshAnnouncementAsync();
    }

    private async Task RefreshAnnouncementAsync()
    {
        var lifetime = announcementLifetime;
        if (lifetime is null || announcementLoadingLifetime == lifetime)
        {
            return;
        }

        announcementLoadingLifetime = lifetime;
        try
        {
            var latest = await announcementService.FetchAsync(lifetime.Token);
            // After the await, StopAnnouncements may have cancelled or replaced the session;
            // writing now would overwrite the placeholders it restored.
            if (lifetime.IsCancellationRequested || announcementLifetime != lifetime)
            {
                return;
            }

            // Only a changed revision closes an open reading dialog; a refetch of the same
            // revision leaves it open, and a null result after one was shown counts as a change.
            if (latest?.Revision != currentAnnouncement?.Revision)
            {
                announcementDialog?.Hide();
            }

            currentAnnouncement = latest;
            AnnouncementTitle.Text = latest?.Title ?? "暂无公告";
            AnnouncementDate.Text = latest?.DateLabel ?? string.Empty;
            AnnouncementSummary.Text = latest?.Content ?? "管理员发布的通知将显示在这里。";
            AnnouncementSummary.Visibility = Visibility.Collapsed;
            AnnouncementReadButton.IsEnabled = latest is not null;
            AnnouncementFreshness.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Also reached by cancellations not raised by this session's source; results for stale
            // sessions are ignored here just as on success.
            if (lifetime.IsCancellationRequested || announcementLifetime != lifetime)
            {
                return;
            }

            // The last good announcement stays on screen; only when none was ever loaded does the
            // title switch to the failure text, and the freshness hint says which case applies.
            // The next tick retries.
            if (currentAnnouncement is null)
            {
                AnnouncementTitle.Text = "公告暂时无法更新";
            }

            AnnouncementFreshness.Text = currentAnnouncement is null
                ? "稍后自动重试，不影响云机使用"
                : "暂未更新，显示上次获取的公告";
            AnnouncementFreshness.Visibility = Visibility.Visible;
        }
        finally
        {
            // Cleared only if it is still this fetch's marker: StopAnnouncements nulls it, and a
            // restarted session may already have set its own.
            if (ReferenceEquals(announcementLoadingLifetime, lifetime))
            {
                announcementLoadingLifetime = null;
            }
        }
    }

    private void StopAnnouncements()
    {
        if (announcementTimer is not null)
        {
            announcementTimer.Stop();
            announcementTimer.Tick -= OnAnnouncementTick;
            announcementTimer = null;
        }

        announcementLifetime?.Cancel();
        announcementLifetime?.Dispose();
        announcementLifetime = null;
        // Clearing the marker lets a restarted session fetch immediately even while the old fetch
        // is still awaiting.
        announcementLoadingLifetime = null;
        workspaceDialog?.Hide();
        announcementDialog?.Hide();
        sidebarHelpDialog?.Hide();
        currentAnnouncement = null;
        AnnouncementTitle.Text = "暂无公告";
        AnnouncementDate.Text = string.Empty;
        AnnouncementSummary.Text = "管理员发布的通知将显示在这里。";
        AnnouncementSummary.Visibility = Visibility.Collapsed;
        AnnouncementReadButton.IsEnabled = false;
        AnnouncementFreshness.Text = string.Empty;
        AnnouncementFreshness.Visibility = Visibility.Collapsed;
    }

    private async void OnReadAnnouncementClick(object sender, RoutedEventArgs e)
    {
        // The dialog text comes from this snapshot, so a refresh while the dialog is open does not
        // change what it shows.
        if (currentAnnouncement is not { } announcement)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "公告",
            PrimaryButtonText = "关闭",
            DefaultButton = ContentDialogButton.Primary
        };
        var body = new TextBlock
        {
            Text = announcement.Content,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        };
        dialog.Content = body;
        announcementDialog = dialog;
        _ = await dialog.ShowAsync();
        // ShowAsync also returns after Hide; the field is cleared only if no newer dialog has
        // replaced it.
        if (ReferenceEquals(announcementDialog, dialog))
        {
            announcementDialog = null;
        }
    }

    private async void OnSidebarHelpClick(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "侧边栏功能",
            PrimaryButtonText = "关闭",
            DefaultButton = ContentDialogButton.Primary
        };
        var content = new StackPanel { MaxWidth = 440 };
        foreach (var (name, detail) in new[]
        {
            ("刷新云机", "刷新当前页面数据，并同时刷新设备与订单等聚合状态。"),
            ("账号管理", "在多个账号间切换，并添加或移除已保存的登录。"),
            ("内网 IP", "查看当前设备的内网 IP 地址（数字可复制）。修改网络配置需连接开发者分享的专属 WiFi，请查看本应用「一键通联」的接入说明。"),
            ("工单详情", "联系客服提交真机工单反馈和处理进度。"),
            ("下载工具", "进入应用市场页安装所需工具，界面底部会显示各项下载进度。")
        })
        {
            var block = new StackPanel();
            block.Children.Add(new TextBlock { Text = name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            block.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap });
            content.Children.Add(block);
        }
        dialog.Content = content;
        sidebarHelpDialog = dialog;
        _ = await dialog.ShowAsync();
        if (ReferenceEquals(sidebarHelpDialog, dialog))
        {
            sidebarHelpDialog = null;
        }
    }
    /// <summary>
    /// Loading or rebinding a header resets its hover state to false, so the button starts hidden
    /// unless it has keyboard focus.
    /// </summary>
    private void OnCardTitleLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Grid header)
        {
            UpdateCardTitleEdit(header, pointerOver: false);
        }
    }

    private void OnCardTitleDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs e)
    {
        if (sender is Grid header)
        {
            UpdateCardTitleEdit(header, pointerOver: false);
        }
    }

    private void OnCardTitlePointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Grid header)
        {
            UpdateCardTitleEdit(header, pointerOver: true);
        }
    }

    private void OnCardTitlePointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Grid header)
        {
            UpdateCardTitleEdit(header, pointerOver: false);
        }
    }

    private void OnCardTitleEditFocusChanged(object sender, RoutedEventArgs e)
    {
        // Passes no pointer state, so the hover flag already stored in the header's Tag is kept.
        if (sender is Button edit && VisualTreeHelper.GetParent(edit) is Grid header)
        {
            UpdateCardTitleEdit(header);
        }
    }

    /// <summary>
    /// Tag holds the last hover flag, and a null pointerOver keeps it. Example: the pointer leaves
    /// while the button has keyboard focus, so Tag becomes false but FocusState is Keyboard and the
    /// button stays visible. Opacity 0 with hit testing off hides it without changing layout;
    /// SingleOrDefault throws if the header has more than one Button.
    /// </summary>
    private static void UpdateCardTitleEdit(Grid header, bool? pointerOver = null)
    {
        if (pointerOver is bool over)
        {
            header.Tag = over;
        }

        if (header.Children.OfType<Button>().SingleOrDefault() is not Button edit)
        {
            return;
        }

        var visible = (header.Tag is true) || edit.FocusState == FocusState.Keyboard;
        edit.Opacity = visible ? 1 : 0;
        edit.IsHitTestVisible = visible;
    }
}
