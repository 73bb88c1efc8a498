using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using calveLor.Models;
using calveLor.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using WinRT.Interop;

namespace calveLor.Views;

/// <summary>
/// 独立窗口中的设备画面。窗口持有设备会话的浏览器，直到关闭时交还；安卓窗口的 × 先询问是否关闭云机，
/// 只有关机确认成功后才关闭窗口，iPhone 窗口的 × 只关闭窗口。
/// </summary>
public sealed partial class DeviceViewerWindow : Window
{
    // The Android provider page is a phone beside its 42 px tool rail, twice as tall as wide.
    private const int ToolbarWidth = 42;
    private const double HeightRatio = 2.0;
    private const int MinimumPhoneWidth = 220;
    private const int MaximumPhoneWidth = 720;
    private const int PreferredViewportWidth = 402;
    private const uint WmGetMinMaxInfo = 0x0024, WmNcDestroy = 0x0082, WmSizing = 0x0214;
    private const string CloseFeedbackPending = "正在停止，窗口将在确认成功后关闭";

    /// <summary>
    /// The iPhone page reports its RTC state through window.CalveLor.setRtcState; the host answers
    /// with the DOM event raltevel:ios-remote-control (DispatchIOSControl).
    /// </summary>
    private const string IOSHostScript =
        "if (window === window.top && !('CalveLor' in window)) Object.defineProperty(window, 'CalveLor', { value: Object.freeze({ " +
        "setRtcState: state => window.chrome?.webview?.postMessage({ type: 'raltevel:rtc-state', state: String(state) }) }) });";

    /// <summary>
    /// The Android sidebar adapter: two inline actions at the end of the provider's tool rail,
    /// put back once whenever the provider redraws it. Reconnect posts the one message
    /// BrateBexSidebarBridge accepts for this document's nonce; restart opens the provider's own
    /// restart confirmation (its "重启" item, behind "更多" when the menu is not built yet).
    /// </summary>
    private const string SidebarScript = """
        (() => {
          if (window !== window.top || window.RalteVelAndroidSidebar) return;
          const nonce = __NONCE__;
          let busy = __BUSY__, actions = null;
          const label = node => (node.getAttribute('aria-label') || node.title || node.textContent || '').trim();
          const find = text => [...document.querySelectorAll('button,a,li,span,div,[role]')].find(node =>
            !node.closest('#raltevel-android-sidebar-actions') && node.children.length === 0 && label(node) === text);
          const restart = () => {
            let item = find('重启');
            if (!item) { find('更多')?.click(); item = find('重启'); }
            item?.click();
          };
          const button = (id, text, title, run) => {
            const node = Object.assign(document.createElement('button'), { id, type: 'button', textContent: text, title });
            node.style.cssText = 'display:block;box-sizing:border-box;width:42px;height:44px;margin:0;padding:0;border:0;background:none;font:12px sans-serif;cursor:pointer';
            node.addEventListener('click', () => { if (!busy) run(); });
            return node;
          };
          const sync = () => actions?.querySelectorAll('button').forEach(node => node.disabled = busy);
          const ensure = () => {
            const rail = document.querySelector('[class*="_tool_bar_"]');
            if (!rail || actions?.parentNode === rail) return;
            document.querySelectorAll('#raltevel-android-sidebar-actions').forEach(node => node.remove());
            if (!actions) {
              actions = Object.assign(document.createElement('div'), { id: 'raltevel-android-sidebar-actions' });
              actions.append(
                button('raltevel-sidebar-reconnect', '重连', '重新连接画面', () =>
                  window.chrome.webview.postMessage({ type: 'raltevel:android-sidebar', version: 1, action: 'reconnect', nonce })),
                button('raltevel-sidebar-restart', '重启', '重启云机', restart));
            }
            rail.append(actions);
            sync();
          };
          new MutationObserver(ensure).observe(document.documentElement, { childList: true, subtree: true });
          window.RalteVelAndroidSidebar = Object.freeze({
            getState: () => ({ status: !actions?.isConnected ? 'waiting' : busy ? 'busy' : 'ready' }),
            setBusy: value => { busy = !!value; sync(); }
          });
          ensure();
        })();
        """;

    private readonly DevicePreviewModel device;
    private readonly CoreWebView2Environment environment;
    private readonly Func<bool>? holdsLease;
    private readonly Func<Task<Uri?>>? endpoint;
    private readonly Action? recordOpenedRuntime;
    private readonly Func<Task<ViewerPowerOutcome>>? requestStopAsync;
    private readonly BrateBexSidebarBridge sidebarBridge = new();
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer resizeTimer;
    private readonly nint windowHandle;
    private readonly SubclassProc? windowProc;
    private Uri? rawLiveViewUri;
    private Uri? navigatedUri;
    private ulong? navigationId;
    private Uri? iosSessionUri;
    private IOSViewerBridge? iosBridge;
    private bool dualViewer;
    private string? dualHeader;
    private int phoneWidth;
    private int navigatedPhoneWidth;
    private ViewerStatus status;
    private bool retrying;
    private bool sidebarBusy;
    private bool openedReported;
    private bool closed;
    private ContentDialog? closeConfirmationDialog;
    private TextBlock? closeFeedback;
    private ProgressRing? closeProgress;
    private bool closeStopInFlight;
    private string? closeFailure;

    public DeviceViewerWindow(
        DevicePreviewModel device,
        Uri liveViewUri,
        CoreWebView2Environment environment,
        Func<bool>? holdsLease = null,
        Func<Task<Uri?>>? endpoint = null,
        Action? recordOpenedRuntime = null,
        Func<Task<ViewerPowerOutcome>>? requestStopAsync = null)
    {
        InitializeComponent();
        this.device = device;
        this.environment = environment;
        this.holdsLease = holdsLease;
        this.endpoint = endpoint;
        this.recordOpenedRuntime = recordOpenedRuntime;
        this.requestStopAsync = requestStopAsync;
        rawLiveViewUri = liveViewUri;
        sidebarBusy = device.PowerTogglePending;
        Title = device.FullDeviceTitle;
        windowHandle = WindowNative.GetWindowHandle(this);

        resizeTimer = DispatcherQueue.CreateTimer();
        resizeTimer.Interval = TimeSpan.FromMilliseconds(BrateBexLiveViewUriBuilder.DetachedResizeDebounceMilliseconds);
        resizeTimer.IsRepeating = false;
        resizeTimer.Tick += OnResizeSettled;

        if (device.IsIOS)
        {
            // The iPhone page scales its own video, so it takes the whole client area.
            ViewerWebView.HorizontalAlignment = HorizontalAlignment.Stretch;
            ViewerWebView.VerticalAlignment = VerticalAlignment.Stretch;
        }
        else
        {
            // Native sizing keeps the window on the phone's proportions and above its minimum.
            windowProc = OnWindowMessage;
            SetWindowSubclass(windowHandle, windowProc, 1, 0);
            var size = DeviceViewerGeometry.InitialOuterSize(PreferredViewportWidth, WorkArea(), Chrome(),
                ToolbarWidth, HeightRatio, MinimumPhoneWidth, MaximumPhoneWidth);
            AppWindow.Resize(new SizeInt32(size.Width, size.Height));
        }

        ViewerScrollViewer.SizeChanged += (_, _) => OnViewportChanged();
        ViewerWebView.NavigationStarting += OnNavigationStarting;
        ViewerWebView.NavigationCompleted += OnNavigationCompleted;
        RetryViewerButton.Click += OnRetryViewerClick;
        ((FrameworkElement)Content).Loaded += OnContentLoaded;
        device.PropertyChanged += OnDevicePropertyChanged;
        Activated += OnActivated;
        AppWindow.Closing += OnAppWindowClosing;
        Closed += OnClosed;
    }

    private enum ViewerStatus { None, Loading, Failed }

    /// <summary>
    /// True once the window has closed its browser, so the device session it hosted is free.
    /// </summary>
    public bool BrowserSessionReleased { get; private set; }

    /// <summary>
    /// Whether this window's close only stopped the session it hosted, so the tile may take the
    /// device back; false once the close powered the phone off.
    /// </summary>
    public bool RestoreTileOnClose { get; private set; } = true;

    public event EventHandler? BrowserSessionReleasedEvent;

    /// <summary>
    /// Raised after the window closed because its session can no longer be reused, so its owner
    /// opens the device again with a fresh lease.
    /// </summary>
    public event EventHandler? ReconnectRequested;

    private bool HoldsLease => !closed && (holdsLease?.Invoke() ?? true);

    /// <summary>
    /// Brings the open window back, restoring it from minimized but keeping maximized; the page,
    /// its session and the lease stay as they are. False once the window has closed.
    /// </summary>
    public bool ShowExistingWindow()
    {
        if (closed)
            return false;
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
        SetForegroundWindow(windowHandle);
        return true;
    }

    /// <summary>
    /// Closes without asking and without any power command, even while the close confirmation is
    /// open.
    /// </summary>
    public void CloseForCleanup() => CloseViewer();

    /// <summary>
    /// Loads the given live view address now, replacing the page; a closed window ignores it.
    /// </summary>
    public void UpdateLiveView(Uri liveViewUri)
    {
        if (closed)
            return;
        rawLiveViewUri = liveViewUri;
        NavigateLiveView();
    }

    /// <summary>
    /// Lets the iPhone page ask this window for its viewer identity (IOSViewerBridge), so it can
    /// resume its own session. Call before the window is activated.
    /// </summary>
    internal void EnableIOSViewerRecovery(IOSViewerBridge bridge)
    {
        iosBridge = bridge;
        if (ViewerWebView.CoreWebView2 is { } core)
            bridge.Attach(core, IOSBrowserState);
    }

    /// <summary>
    /// The iPhone dual viewer names the window after the page's table state: the document title
    /// follows the device badge.
    /// </summary>
    public void EnableIPhoneDualViewer()
    {
        dualViewer = true;
        ApplyTitle();
    }

    public WebView2 GetIPhoneRadarPreviewBrowser() => ViewerWebView;

    private (ulong? NavigationId, Uri? ExpectedUri, bool OwnsBrowser) IOSBrowserState()
        => (navigationId, iosSessionUri, HoldsLease);

    private async void OnContentLoaded(object sender, RoutedEventArgs e)
    {
        ((FrameworkElement)Content).Loaded -= OnContentLoaded;
        await InitializeBrowserAsync();
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            await ViewerWebView.EnsureCoreWebView2Async(environment);
            if (closed || ViewerWebView.CoreWebView2 is not { } core)
                return;
            core.WebMessageReceived -= OnWebMessageReceived;
            core.WebMessageReceived += OnWebMessageReceived;
            core.DocumentTitleChanged -= OnDocumentTitleChanged;
            core.DocumentTitleChanged += OnDocumentTitleChanged;
            if (device.IsIOS)
                await core.AddScriptToExecuteOnDocumentCreatedAsync(IOSHostScript);
            if (iosBridge is { } bridge)
            {
                await core.AddScriptToExecuteOnDocumentCreatedAsync(IOSViewerBridge.BootstrapScript);
                bridge.Attach(core, IOSBrowserState);
            }
            if (!closed && !NavigateLiveView())
                ShowStatus(ViewerStatus.Failed);
        }
        catch (Exception)
        {
            // A browser that cannot start leaves the retry action, which starts it again.
            if (!closed)
                ShowStatus(ViewerStatus.Failed);
        }
    }

    /// <summary>
    /// Navigates to the live view: the Android page at the current phone width with a fresh
    /// timestamp, the iPhone address as given. Only the lease holder navigates.
    /// </summary>
    private bool NavigateLiveView()
    {
        if (!HoldsLease || rawLiveViewUri is not { } raw || ViewerWebView.CoreWebView2 is not { } core)
            return false;
        resizeTimer.Stop();
        if (device.IsIOS)
        {
            navigatedUri = raw;
        }
        else
        {
            if (phoneWidth == 0)
                LayoutViewport();
            navigatedPhoneWidth = phoneWidth;
            navigatedUri = BrateBexLiveViewUriBuilder.BuildDetachedUri(raw, phoneWidth);
        }
        core.Navigate(navigatedUri.AbsoluteUri);
        return true;
    }

    private void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Redirects keep their navigation id; any new document drops the sidebar's nonce.
        navigationId = args.NavigationId;
        sidebarBridge.Invalidate();
        if (device.IsIOS)
            iosSessionUri = Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && IOSRemoteUri.IsSessionRtc(uri) ? uri : null;
    }

    private void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // A navigation replaced by a newer one completes unsuccessfully too; only the latest counts.
        if (closed || args.NavigationId != navigationId)
            return;
        if (!args.IsSuccess)
        {
            ShowStatus(ViewerStatus.Failed);
            return;
        }
        ShowStatus(ViewerStatus.None);
        if (device.IsIOS)
            DispatchIOSControl("load");
        else
            InstallSidebar(args.NavigationId);
    }

    private void InstallSidebar(ulong documentNavigationId)
    {
        if (ViewerWebView.CoreWebView2 is not { } core || navigatedUri is null || rawLiveViewUri is null ||
            !Uri.TryCreate(core.Source, UriKind.Absolute, out var source))
            return;
        // Begin refuses anything but the trusted provider page this window navigated to.
        if (sidebarBridge.Begin(documentNavigationId, source, navigatedUri, rawLiveViewUri, HoldsLease) is not { } document)
            return;
        sidebarBusy = device.PowerTogglePending;
        RunScript(SidebarScript
            .Replace("__NONCE__", JsonSerializer.Serialize(document.Nonce), StringComparison.Ordinal)
            .Replace("__BUSY__", sidebarBusy ? "true" : "false", StringComparison.Ordinal));
    }

    private void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (closed)
            return;
        var json = args.WebMessageAsJson;
        if (device.IsIOS)
        {
            iosBridge?.HandleMessage(json);
            // Only the top document reports its RTC state; a failed call offers the retry.
            if (args.Source == sender.Source && ReadRtcState(json) is { } state)
            {
                if (state == "connected")
                    ShowStatus(ViewerStatus.None);
                else if (state is "failed" or "closed")
                    ShowStatus(ViewerStatus.Failed);
            }
            return;
        }
        // The in-page reconnect reloads the same address in this window, once per document.
        if (Uri.TryCreate(sender.Source, UriKind.Absolute, out var current) && rawLiveViewUri is not null &&
            sidebarBridge.TryConsumeReconnect(json, args.Source, navigationId, current, rawLiveViewUri,
                HoldsLease, !device.PowerTogglePending && !retrying))
        {
            NavigateLiveView();
        }
    }

    private static string? ReadRtcState(string json)
    {
        try
        {
            using var message = JsonDocument.Parse(json);
            var root = message.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String &&
                   type.GetString() == "raltevel:rtc-state" &&
                   root.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String
                ? state.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void OnDocumentTitleChanged(CoreWebView2 sender, object args)
    {
        if (!dualViewer || closed)
            return;
        var title = sender.DocumentTitle;
        // Until the page names itself the browser shows its address; that is no table state.
        dualHeader = string.IsNullOrWhiteSpace(title) || title == sender.Source ? null : title;
        ApplyTitle();
    }

    private void ApplyTitle()
        => Title = dualViewer && dualHeader is { } header ? $"{device.HeaderDeviceBadge}｜{header}" : device.FullDeviceTitle;

    private async void OnRetryViewerClick(object sender, RoutedEventArgs e)
    {
        if (closed || retrying)
            return;
        // A session this window no longer owns is not retried here: its owner opens a new one.
        if (!HoldsLease)
        {
            RequestReconnect();
            return;
        }
        retrying = true;
        ShowStatus(ViewerStatus.Loading);
        try
        {
            if (ViewerWebView.CoreWebView2 is null)
            {
                await InitializeBrowserAsync();
                return;
            }
            // The endpoint supplies a fresh address (an iPhone launch ticket is used once).
            Uri? next = rawLiveViewUri;
            if (endpoint is not null)
            {
                try { next = await endpoint(); }
                catch (Exception) { next = null; }
            }
            if (closed)
                return;
            if (next is not null)
                rawLiveViewUri = next;
            if (next is null || !NavigateLiveView())
                ShowStatus(ViewerStatus.Failed);
        }
        finally
        {
            retrying = false;
        }
    }

    private void RequestReconnect()
    {
        // Taken before closing: the owner's Closed handler unsubscribes it.
        var reconnect = ReconnectRequested;
        CloseViewer();
        reconnect?.Invoke(this, EventArgs.Empty);
    }

    private void ShowStatus(ViewerStatus value)
    {
        status = value;
        ViewerStatusPanel.Visibility = value == ViewerStatus.None ? Visibility.Collapsed : Visibility.Visible;
        ViewerProgressRing.IsActive = value == ViewerStatus.Loading;
        ViewerProgressRing.Visibility = value == ViewerStatus.Loading ? Visibility.Visible : Visibility.Collapsed;
        ViewerStatusTitle.Text = value == ViewerStatus.Loading ? "正在连接画面…" : "暂时无法连接画面";
        RetryViewerButton.Visibility = value == ViewerStatus.Failed ? Visibility.Visible : Visibility.Collapsed;
        RetryViewerButton.IsEnabled = value == ViewerStatus.Failed;
    }

    private void OnViewportChanged()
    {
        LayoutViewport();
        resizeTimer.Stop();
        resizeTimer.Start();
    }

    /// <summary>
    /// Sizes the Android page to the largest phone and rail that fit the client area.
    /// </summary>
    private void LayoutViewport()
    {
        if (device.IsIOS)
            return;
        var viewport = DeviceViewerGeometry.FitViewport(ViewerScrollViewer.ActualWidth, ViewerScrollViewer.ActualHeight,
            ToolbarWidth, HeightRatio, MinimumPhoneWidth, MaximumPhoneWidth);
        ViewerWebView.Width = viewport.Width;
        ViewerWebView.Height = viewport.Height;
        phoneWidth = viewport.Width - ToolbarWidth;
    }

    /// <summary>
    /// After a burst of resizing settles, the Android page reloads only if its phone width
    /// changed (a failed page waits for its retry); the iPhone page is told its new size.
    /// </summary>
    private void OnResizeSettled(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        if (closed)
            return;
        if (device.IsIOS)
            DispatchIOSControl("resize");
        else if (navigatedUri is not null && phoneWidth != navigatedPhoneWidth && status != ViewerStatus.Failed)
            NavigateLiveView();
    }

    private void DispatchIOSControl(string reason)
    {
        var detail = JsonSerializer.Serialize(new
        {
            width = (int)Math.Round(ViewerWebView.ActualWidth),
            height = (int)Math.Round(ViewerWebView.ActualHeight),
            lifecycleReason = reason
        });
        RunScript($"window.dispatchEvent(new CustomEvent('raltevel:ios-remote-control', {{ detail: {detail} }}))");
    }

    private async void RunScript(string script)
    {
        if (closed || ViewerWebView.CoreWebView2 is not { } core)
            return;
        try
        {
            await core.ExecuteScriptAsync(script);
        }
        catch (Exception)
        {
            // The document or the browser went away meanwhile; the next document gets its own.
        }
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // The first activation of the owned window is reported once; later ones only show it.
        if (args.WindowActivationState == WindowActivationState.Deactivated || openedReported || !HoldsLease)
            return;
        openedReported = true;
        recordOpenedRuntime?.Invoke();
    }

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (closed)
            return;
        // Losing control or expiring ends the session: close once the model update is done.
        if (!device.CanEnterSession)
        {
            DispatcherQueue.TryEnqueue(CloseViewer);
            return;
        }
        if (e.PropertyName is nameof(DevicePreviewModel.FullDeviceTitle) or nameof(DevicePreviewModel.HeaderDeviceBadge))
            ApplyTitle();
        if (device.PowerTogglePending != sidebarBusy)
        {
            sidebarBusy = device.PowerTogglePending;
            if (sidebarBridge.Current is not null)
                RunScript($"window.RalteVelAndroidSidebar?.setBusy({(sidebarBusy ? "true" : "false")})");
        }
        UpdateCloseDialog();
    }

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (closed)
            return;
        args.Cancel = true;
        if (device.IsIOS || requestStopAsync is null)
            CloseViewer();
        else
            _ = ConfirmCloseAsync();
    }

    /// <summary>
    /// Asks before powering the Android phone off; cancel keeps everything. A close asked for
    /// again while the confirmation is open does nothing.
    /// </summary>
    private async Task ConfirmCloseAsync()
    {
        if (closeConfirmationDialog is not null || Content.XamlRoot is null)
            return;
        closeStopInFlight = false;
        closeFailure = null;
        closeFeedback = new TextBlock { Name = "CloudPhoneCloseFeedback", TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        closeProgress = new ProgressRing { Name = "CloudPhoneCloseProgress", Width = 24, Height = 24, IsActive = false, Visibility = Visibility.Collapsed };
        var dialog = closeConfirmationDialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "关闭云机？",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = "关闭窗口会同时关闭这台云机并断开画面。只想收起窗口请用最小化。",
                        TextWrapping = TextWrapping.Wrap
                    },
                    closeProgress,
                    closeFeedback
                }
            },
            PrimaryButtonText = "关闭云机",
            CloseButtonText = "返回云机",
            DefaultButton = ContentDialogButton.Close
        };
        dialog.PrimaryButtonClick += OnCloseConfirmed;
        // While the stop is in flight nothing dismisses the dialog, except closing the window.
        dialog.Closing += (_, args) => args.Cancel = closeStopInFlight && !closed;
        UpdateCloseDialog();
        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
            // Another dialog holds this window; the close request is dropped.
        }
        finally
        {
            if (ReferenceEquals(closeConfirmationDialog, dialog))
                closeConfirmationDialog = null;
        }
    }

    private async void OnCloseConfirmed(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The dialog stays open with its progress until the stop's outcome is known.
        args.Cancel = true;
        if (closeStopInFlight || closed || requestStopAsync is null)
            return;
        closeStopInFlight = true;
        closeFailure = null;
        UpdateCloseDialog();
        ViewerPowerOutcome outcome;
        try
        {
            outcome = await requestStopAsync();
        }
        catch (Exception)
        {
            outcome = ViewerPowerOutcome.Pending;
        }
        closeStopInFlight = false;
        if (closed)
            return;
        switch (outcome)
        {
            case ViewerPowerOutcome.Completed:
                RestoreTileOnClose = false;
                CloseViewer();
                return;
            case ViewerPowerOutcome.Superseded:
                // Overtaken by another operation: no error, the window stays.
                sender.Hide();
                return;
            case ViewerPowerOutcome.Rejected:
                closeFailure = "关闭未执行，请稍后再试。";
                break;
            default:
                closeFailure = "暂时无法确认关闭结果，窗口已保留。";
                break;
        }
        UpdateCloseDialog();
    }

    private void UpdateCloseDialog()
    {
        if (closeConfirmationDialog is not { } dialog || closeFeedback is null || closeProgress is null)
            return;
        // Another power operation on the device holds the stop back until it ends.
        var busy = device.PowerTogglePending;
        dialog.PrimaryButtonText = closeFailure is null ? "关闭云机" : "重试关闭";
        dialog.CloseButtonText = closeStopInFlight ? string.Empty : "返回云机";
        dialog.IsPrimaryButtonEnabled = !closeStopInFlight && !busy;
        closeProgress.IsActive = closeStopInFlight;
        closeProgress.Visibility = closeStopInFlight ? Visibility.Visible : Visibility.Collapsed;
        closeFeedback.Text = closeStopInFlight ? CloseFeedbackPending
            : closeFailure ?? (busy ? "云机正在处理其他操作，结束后才能关闭。" : string.Empty);
        closeFeedback.Visibility = closeFeedback.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseViewer()
    {
        if (closed)
            return;
        closed = true;
        closeConfirmationDialog?.Hide();
        ReleaseBrowser();
        Close();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        closed = true;
        device.PropertyChanged -= OnDevicePropertyChanged;
        resizeTimer.Stop();
        ReleaseBrowser();
    }

    private void ReleaseBrowser()
    {
        if (BrowserSessionReleased)
            return;
        sidebarBridge.Invalidate();
        try
        {
            ViewerWebView.Close();
        }
        catch (Exception)
        {
            // A browser that never started has nothing to close.
        }
        BrowserSessionReleased = true;
        BrowserSessionReleasedEvent?.Invoke(this, EventArgs.Empty);
    }

    private DeviceViewerGeometry.Chrome Chrome()
        => new(GetDpiForWindow(windowHandle) / 96.0,
            AppWindow.Size.Width - AppWindow.ClientSize.Width,
            AppWindow.Size.Height - AppWindow.ClientSize.Height);

    private DeviceViewerGeometry.Size WorkArea()
    {
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        return new(area.Width, area.Height);
    }

    /// <summary>
    /// Keeps the Android window at or above the minimum phone and, while its edge is dragged, on
    /// the phone's proportions with the opposite edge fixed.
    /// </summary>
    private nint OnWindowMessage(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        switch (message)
        {
            case WmGetMinMaxInfo:
                var result = DefSubclassProc(hwnd, message, wParam, lParam);
                var minimum = DeviceViewerGeometry.MinimumOuterSize(Chrome(), ToolbarWidth, HeightRatio, MinimumPhoneWidth);
                var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
                info.MinTrackSize = new NativePoint(minimum.Width, minimum.Height);
                Marshal.StructureToPtr(info, lParam, false);
                return result;
            case WmSizing:
                var proposed = Marshal.PtrToStructure<NativeRect>(lParam);
                var bounds = DeviceViewerGeometry.ResizeFromEdge(
                    new(proposed.Left, proposed.Top, proposed.Right, proposed.Bottom), (int)wParam, WorkArea(), Chrome(),
                    ToolbarWidth, HeightRatio, MinimumPhoneWidth, MaximumPhoneWidth);
                Marshal.StructureToPtr(new NativeRect(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom), lParam, false);
                return 1;
            case WmNcDestroy:
                RemoveWindowSubclass(hwnd, windowProc!, 1);
                break;
        }
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    private delegate nint SubclassProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data);

    private readonly record struct NativePoint(int X, int Y);

    private readonly record struct NativeRect(int Left, int Top, int Right, int Bottom);

    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public NativePoint Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize;
    }

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
}
