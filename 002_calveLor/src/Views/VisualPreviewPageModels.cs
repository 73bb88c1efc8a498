/*
 * Holds the bindable view state for one device's card on a preview wall and its sidebar entry,
 * plus the colours and labels of a device group. Stored properties such as PowerState, IsIOS,
 * PowerTogglePending, IsPowerStatusPolling, IsPreviewConnecting and IsDetachedViewerOpen are set
 * from outside. The computed properties derive labels, visibilities and enabled flags from them on
 * every read. In the status label a pending toggle outranks polling, which outranks the stored
 * PowerState, and in the action labels and the live hint an open detached viewer outranks a
 * connecting preview.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace calveLor.Views;

[Microsoft.UI.Xaml.Data.Bindable]
public sealed class VisualPreviewDevice
{
    public string HeaderDeviceBadge { get; set; } = string.Empty;
    public string FullDeviceTitle { get; set; } = string.Empty;
    public string CardRemarkLabel { get; } = "未设置备注";
    public string CardDeviceIdLabel { get; set; } = "--";
    public string CardRegionLabel { get; set; } = "--";
    public string CardTagsLabel { get; set; } = "--";
    public string CardGroupLabel { get; set; } = string.Empty;
    public string SidebarNumberLabel { get; set; } = string.Empty;
    public string HeaderTitleText { get; set; } = string.Empty;
    public string SerialNo { get; set; } = string.Empty;
    public string ContextMenuHint { get; set; } = string.Empty;
    public string PowerStatusTarget { get; set; } = string.Empty;
    public string PowerToggleIntent { get; set; } = string.Empty;
    public bool IsIOS { get; set; }
    public bool IsPreviewConnecting { get; set; }
    public bool IsDetachedViewerOpen { get; set; }
    public bool IsPowerStatusPolling { get; set; }
    public bool IsBackgroundSync { get; set; }
    public bool PowerTogglePending { get; set; }
    /// <summary>
    /// True means the toggle offers "stop". A non-empty intent overrides the stored state: "online"
    /// gives true and any other non-empty intent gives false. With an empty intent, Online or
    /// Starting gives true and Offline or Unknown gives false.
    /// </summary>
    public bool PowerToggleShowsStop
    {
        get
        {
            if (PowerToggleIntent.Length > 0)
                return PowerToggleIntent == "online";
            return PowerState is VisualPreviewPowerState.Online or VisualPreviewPowerState.Starting;
        }
    }
    /// <summary>
    /// The toggle is disabled for iOS devices, while a toggle is pending, and while the power state
    /// is Unknown.
    /// </summary>
    public bool PowerToggleEnabled => !IsIOS && !PowerTogglePending && !HasUnknownPowerState;
    public Visibility PowerTogglePendingVisibility =>
        PowerTogglePending ? Visibility.Visible : Visibility.Collapsed;
    public VisualPreviewPowerState PowerState { get; set; }
    /// <summary>
    /// Polling makes the state unconfirmed, so both this and IsKnownOffline are false while a
    /// status poll runs, whatever PowerState holds.
    /// </summary>
    public bool IsKnownOnline => !IsPowerStatusPolling && PowerState == VisualPreviewPowerState.Online;
    public bool IsKnownOffline => !IsPowerStatusPolling && PowerState == VisualPreviewPowerState.Offline;
    public bool HasUnknownPowerState => PowerState == VisualPreviewPowerState.Unknown;
    public bool IsSelected { get; set; }
    public string CardPlatformLabel =>
        IsIOS ? "iPhone" : "Android";

    public string CardSecondaryCaption => $"{HeaderDeviceBadge} · {CardPlatformLabel}";

    /// <summary>
    /// SidebarNumberLabel is parsed as an integer, so "03" renders as "3. " followed by the title.
    /// iOS cards use a fixed prefix plus SerialNo instead of HeaderTitleText.
    /// </summary>
    public string CardHeaderTitle =>
        $"{int.Parse(SidebarNumberLabel)}. {(IsIOS ? "设备" + SerialNo : HeaderTitleText)}";

    public Visibility LocalOrderBadgeVisibility => Visibility.Visible;
    public Visibility IPhoneDetailVisibility => IsIOS ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CardSerialVisibility => Visibility.Visible;
    /// <summary>
    /// The id row shows only for non-iOS devices whose id is not the "--" placeholder;
    /// CanCopyDeviceId uses the same placeholder test.
    /// </summary>
    public Visibility CardDeviceIdVisibility =>
        !IsIOS && CardDeviceIdLabel != "--" ? Visibility.Visible : Visibility.Collapsed;
    public string IPhoneDeviceDetail => "iPhone 11";
    public string ResolvedDisplayName => HeaderTitleText;
    public string CardSerialLabel => SerialNo;
    public string SerialSummary => $"序号：{SerialNo}";
    public string CardDeviceIdTooltip => $"复制{(IsIOS ? "RalteVel" : "云机")} ID：{CardDeviceIdLabel}";
    public bool CanCopyDeviceId => CardDeviceIdLabel != "--";
    /// <summary>
    /// A serial other than "--" yields the versioned Android label. iOS always yields "iOS",
    /// whatever the serial.
    /// </summary>
    public string CardPlatformVersionLabel =>
        IsIOS ? "iOS" :
        SerialNo != "--" ? "Android 15" :
        "Android";
    public string CardTagsTooltip => CardTagsLabel != "--" ? CardTagsLabel : "暂无标签";
    public bool CanCheckLineQuality => !IsIOS;
    public string LineQualitySummary => IsIOS ? "暂不支持" : "检测线路";
    public string LineQualityTooltip => "检测服务器经云机代理的 HTTP 质量，不代表画面延迟；iPhone 暂不支持";

    /// <summary>
    /// Precedence: pending toggle, then polling, then PowerState. For example, with
    /// PowerTogglePending true and an intent of "offline", PowerToggleShowsStop is false and the
    /// closing label shows, even if PowerState is Online. While polling, only the target "offline"
    /// yields the closing label; any other target yields the starting one.
    /// </summary>
    public string CardStatusLabel =>
        PowerTogglePending
            ? PowerToggleShowsStop ? "启动中" : "关闭中"
            : IsPowerStatusPolling
                ? PowerStatusTarget == "offline" ? "关闭中" : "启动中"
                : PowerState switch
                {
                    VisualPreviewPowerState.Online => "在线",
                    VisualPreviewPowerState.Starting => "开机中",
                    VisualPreviewPowerState.Unknown => "状态未知",
                    _ => "离线"
                };

    /// <summary>
    /// Non-empty in only two cases: Unknown state outside a background sync, or Online while the
    /// preview is connecting. CardActionHint and its visibility, and the live hint for Starting or
    /// Unknown, reuse this text.
    /// </summary>
    public string CardStatusDetail =>
        HasUnknownPowerState && !IsBackgroundSync
            ? "状态暂不可用"
            : PowerState == VisualPreviewPowerState.Online
                ? IsPreviewConnecting ? "画面连接中" : string.Empty
                : string.Empty;

    public string CardActionHint => CardStatusDetail;
    public Visibility CardActionHintVisibility =>
        CardStatusDetail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string CardPrimaryActionLabel =>
        IsDetachedViewerOpen
            ? "返回窗口"
            : IsPreviewConnecting ? "正在连接…" : "打开窗口";

    public string EnterActionLabel =>
        IsDetachedViewerOpen
            ? "返回独立窗口"
            : "打开画面";

    /// <summary>
    /// Visible only for iOS; Android cards rely on the wall open action and the open-window button
    /// instead.
    /// </summary>
    public Visibility CardPrimaryActionVisibility =>
        !IsIOS ? Visibility.Collapsed : Visibility.Visible;
    public bool CanShowExistingWindow => !IsIOS && IsDetachedViewerOpen;
    public Visibility CardOpenWindowVisibility =>
        CanShowExistingWindow ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Collapsed only for an Android card with no detached viewer that is not confirmed online.
    /// iOS, an open viewer, or a confirmed Online state all show it.
    /// </summary>
    public Visibility WallOpenActionVisibility =>
        !IsIOS && !IsDetachedViewerOpen && !IsKnownOnline ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// An open detached viewer always allows the action. Otherwise there must be no pending toggle
    /// and no connection in progress, and the device must be iOS or in a state where the toggle
    /// offers "stop".
    /// </summary>
    public bool CanOpenCardAction =>
        IsDetachedViewerOpen || (!PowerTogglePending && !IsPreviewConnecting &&
                                 (IsIOS || PowerToggleShowsStop));

    // Wall card.
    public double RenderCardWidth { get; set; }
    public double CardHeight { get; set; }
    public double PhoneViewportWidth { get; set; }
    public double PhoneViewportHeight { get; set; }
    public Thickness PhoneFrameBorderThickness { get; set; }
    public CornerRadius PhoneFrameCornerRadius { get; set; }
    public Brush? SelectionBrush { get; set; }
    public Visibility SelectionBadgeVisibility { get; set; }
    public Visibility LiveWebViewVisibility { get; set; }
    public Visibility LivePlaceholderVisibility { get; set; }

    /// <summary>
    /// Starting and Unknown states fall through to CardStatusDetail, so they show the unavailable
    /// or connecting text, or nothing.
    /// </summary>
    public string LiveHintCaption =>
        IsDetachedViewerOpen
            ? "已打开设备窗口"
            : IsPreviewConnecting
                ? "正在连接画面…"
                : PowerState switch
                {
                    VisualPreviewPowerState.Offline => "点击下方启动。",
                    VisualPreviewPowerState.Online => "点击打开画面。",
                    _ => CardStatusDetail
                };

    // Sidebar.
    public Brush? SidebarNumberBackground { get; set; }
    public Brush? SidebarNumberBorderBrush { get; set; }
    public Brush? SidebarNumberForeground { get; set; }

    public Brush? ConnectionForeground { get; set; }
    public string ConnectionLabel => CardStatusLabel;
    public Visibility ConnectionStatusVisibility => Visibility.Collapsed;
    /// <summary>
    /// Start and stop buttons are mutually exclusive for Android and both hidden for iOS, both
    /// keyed on PowerToggleShowsStop.
    /// </summary>
    public Visibility PowerStartVisibility =>
        IsIOS || PowerToggleShowsStop ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PowerStopVisibility =>
        IsIOS || !PowerToggleShowsStop ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// IsPowerBusy already excludes polling, so this is true for a non-iOS device that is either
    /// polling or, when not polling, in the Starting state.
    /// </summary>
    public bool IsPowerTransition => !IsIOS && (IsPowerBusy || IsPowerStatusPolling);
    public Visibility CardPowerBusyVisibility =>
        !IsPowerTransition ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PowerUnavailableVisibility => Visibility.Collapsed;
    public bool IsPowerBusy => !IsPowerStatusPolling && PowerState == VisualPreviewPowerState.Starting;
    public bool IsPendingState => IsPowerBusy || IsPreviewConnecting;
    public bool IsCardBusy => IsPendingState || IsPowerStatusPolling;
    public bool IsDeviceStatePending => IsPowerBusy || IsPowerStatusPolling;
    public bool CanUsePowerControls => !IsIOS && !IsCardBusy && !HasUnknownPowerState;
    /// <summary>
    /// While polling, only a target of "offline" gives the shutdown caption; any other target,
    /// including empty, gives the startup caption.
    /// </summary>
    public string PowerActionCaption =>
        !IsPowerStatusPolling
            ? IsPowerBusy ? "开机中" : string.Empty
            : PowerStatusTarget == "offline"
                ? "关机中"
                : "开机中";
    public Visibility PowerStateNoticeVisibility => Visibility.Collapsed;
    public string PowerStateNotice => string.Empty;
}

/// <summary>
/// Display data for one group heading: its label, an online-count summary and its brushes, all set
/// from outside.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class VisualPreviewGroup
{
    public string Label { get; set; } = string.Empty;
    public string OnlineSummary { get; set; } = string.Empty;
    public Brush? Background { get; set; }
    public Brush? BorderBrush { get; set; }
    public Brush? Foreground { get; set; }
    public Brush? CountForeground { get; set; }
}
