/*
 * Holds the observable state of one device card, covering identity, server metadata, layout sizes,
 * the live-view connection, line-quality checks and power-control progress, and derives from it
 * the text, brushes, visibility and enable flags a XAML view binds to. Stored values change
 * through setters or internal methods that raise change notifications for the derived properties
 * depending on them, mostly through the NotifyCardMetadata, NotifyPowerState, NotifyWorkspaceState
 * and NotifyLineQuality fan-outs. ApplyServerSnapshot merges a freshly built model with the same
 * session identity into this one, and a locally verified power state or accepted start keeps
 * priority over the server's online flag. A power operation runs as BeginPowerAction, optionally
 * RejectPowerAction, then EndPowerAction, tied together by a token so that calls belonging to a
 * superseded operation are ignored. A non-zero detached viewer lease stops the in-card live view
 * from being switched on or loaded.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.ViewManagement;
using calveLor.Services;

namespace calveLor.Models
{
    public sealed class DevicePreviewModel : ObservableObject
    {
        /// <summary>
        /// Layout constants feed the viewport arithmetic further down: the toolbar width is added
        /// beside the phone content on Android, the rail width on iOS, and the chrome width is
        /// added around the viewport to get the card width.
        /// </summary>
        public const int BrateBexToolbarWidth = 42;
        public const int IOSControlRailWidth = 46;
        public const int CardHorizontalChromeWidth = 8;
        public const int HeaderProtectedMinCardWidth = 168;
        public const double DefaultBrateBexViewportAspectRatio = 0.525;
        /// <summary>
        /// Multiplies PhoneContentWidth to get the iOS target viewport height, for example 186 *
        /// 2.174129353233831 rounds to 404, while Android uses a plain factor of 2.0.
        /// </summary>
        public const double IOSMediaHeightRatio = 2.174129353233831;
        private bool isOnline;
        private bool isFrozen;
        private bool isListed;
        private bool isSelected;
        private bool canControl;
        private bool isLiveLoading;
        private int customerDeviceNumber;
        private int measuredViewportWidth;
        private int measuredViewportHeight;
        private Uri? rawLiveViewUri;
        private Uri? liveViewUri;
        private bool tileLiveActive;
        private bool hasActiveLease;
        private string customGroupName;
        private bool isLineQualityChecking;
        private DeviceLineQualityResult? lineQualityResult;
        /// <summary>
        /// Zero means no detached viewer window is open; any other value is the lease of the open
        /// one, compared by HasDetachedViewerLease.
        /// </summary>
        private long detachedViewerLease;
        /// <summary>
        /// Tri-state power intent: null means no explicit intent and the toggle follows the
        /// observed state, true means start or keep running, false means stop.
        /// </summary>
        private bool? powerToggleIntent;
        private bool isStartAccepted;
        private bool isPowerStatusPolling;
        private bool isSessionRequestPending;
        private string providerDeviceId = string.Empty;
        private string deviceRegion = string.Empty;
        private string osVersion = string.Empty;
        private string providerGroupName = string.Empty;
        /// <summary>
        /// Kept trimmed, non-empty and free of ordinal duplicates by the DeviceTags setter; the
        /// card labels read this field directly rather than the cloning getter.
        /// </summary>
        private string[] deviceTags = Array.Empty<string>();
        private string displayName = string.Empty;
        /// <summary>
        /// Starting sizes before any layout value is pushed in; with the default requested content
        /// width of 186 an Android card renders 236 wide.
        /// </summary>
        private int cardWidth = 232;
        private int cardHeight = 660;
        private int requestedPhoneContentWidth = 186;
        private double stageAspectRatio = DefaultBrateBexViewportAspectRatio;
        private string durationLabel = "未分配";
        private string statusLabel = "-";
        private string marketLabel = "-";
        private string bratebexStatusLabel = "-";
        private string liveStateText = "等待手动连接画面";
        private string runtimeStatus = "READY";
        private DeviceCapabilities capabilities = DeviceCapabilities.BrateBex;
        private string hostStatus = "not_applicable";
        private string defaultDisplayName = string.Empty;
        private string serialNo = string.Empty;
        private string groupName = string.Empty;
        private string brandModel = string.Empty;
        private string boundUser = string.Empty;
        private string lineQualityError = string.Empty;
        private string powerStateNotice = string.Empty;
        /// <summary>
        /// Empty when nothing is verified, otherwise one of "online", "offline", "starting" or
        /// "expired", the only values ApplyVerifiedPowerState accepts.
        /// </summary>
        private string verifiedPowerState = string.Empty;
        public string ProviderDeviceId
        {
            get => providerDeviceId;
            set
            {
                // The value is normalized first, so writing " -- " stores an empty string; no
                // notifications fire when the normalized value equals the stored one.
                if (!SetProperty(ref providerDeviceId, MetadataValue(value)))
                    return;
                OnPropertyChanged(nameof(CardDeviceIdLabel));
                OnPropertyChanged(nameof(CardDeviceIdTooltip));
                OnPropertyChanged(nameof(CanCopyDeviceId));
            }
        }
        public string DeviceRegion
        {
            get => deviceRegion;
            set { if (SetProperty(ref deviceRegion, MetadataValue(value))) OnPropertyChanged(nameof(CardRegionLabel)); }
        }
        public string OsVersion
        {
            get => osVersion;
            set { if (SetProperty(ref osVersion, MetadataValue(value))) OnPropertyChanged(nameof(CardPlatformVersionLabel)); }
        }
        public string ProviderGroupName
        {
            get => providerGroupName;
            set { if (SetProperty(ref providerGroupName, MetadataValue(value))) OnPropertyChanged(nameof(CardGroupLabel)); }
        }
        public string[] DeviceTags
        {
            // Returns a copy so that a caller editing the array cannot change the stored tags
            // without going through the setter and its notifications.
            get => (string[])deviceTags.Clone();
            set
            {
                // Normalizes each tag, drops empties and keeps the first of each ordinal
                // duplicate, so [" a ", "a", "-", "b"] becomes ["a", "b"]; null is treated as no
                // tags.
                var normalized = (value ?? Array.Empty<string>())
                    .Select(MetadataValue).Where(tag => tag.Length > 0)
                    .Distinct(StringComparer.Ordinal).ToArray();
                // Comparison is ordinal and order-sensitive, so the same tags in a new order still
                // count as a change and raise notifications.
                if (deviceTags.SequenceEqual(normalized, StringComparer.Ordinal))
                    return;
                deviceTags = normalized;
                OnPropertyChanged(nameof(DeviceTags));
                OnPropertyChanged(nameof(CardTagsLabel));
                OnPropertyChanged(nameof(CardTagsTooltip));
            }
        }
        /// <summary>
        /// A positive number is prefixed, so number 3 with header "Phone" gives "3. Phone"; zero or
        /// a negative number shows the header text alone.
        /// </summary>
        public string CardHeaderTitle
            => CustomerDeviceNumber > 0 ? $"{CustomerDeviceNumber}. {HeaderTitleText}" : HeaderTitleText;
        /// <summary>
        /// iOS falls back to a pending-serial placeholder and Android to "--" when the public
        /// serial is empty.
        /// </summary>
        public string CardSerialLabel => PublicSerial.Length > 0 ? PublicSerial : (IsIOS ? "序号待同步" : "--");
        /// <summary>
        /// iOS never shows an ID; Android prefers the provider ID, then the system ID, and shows
        /// "--" when both normalize to empty.
        /// </summary>
        public string CardDeviceIdLabel
            => IsIOS ? "--"
                : (MetadataValue(ProviderDeviceId) is { Length: > 0 } providerId ? providerId
                    : (MetadataValue(SystemDeviceId) is { Length: > 0 } systemId ? systemId : "--"));
        public bool CanCopyDeviceId => !IsIOS && CardDeviceIdLabel != "--";
        /// <summary>
        /// The tooltip prefix depends on which source supplied the label: a non-empty
        /// ProviderDeviceId picks the first prefix, otherwise the system ID prefix is used.
        /// </summary>
        public string CardDeviceIdTooltip
            => IsIOS ? "iPhone 标识不展示" : CanCopyDeviceId ? (ProviderDeviceId.Length > 0 ? "云机 ID：" + CardDeviceIdLabel : "RalteVel ID：" + CardDeviceIdLabel) : "设备 ID 暂未提供";
        /// <summary>
        /// DeviceRegion is already trimmed by its setter, so matching is effectively
        /// case-insensitive on the trimmed value; "hk" maps to the same label as "HK", an empty
        /// region shows "--" and an unmatched code is shown with its stored casing.
        /// </summary>
        public string CardRegionLabel => DeviceRegion.ToUpperInvariant() switch
        {
            "HK" or "HKG" or "HONG KONG" or "HONGKONG" => "中国香港",
            "MO" or "MAC" or "MACAO" or "MACAU" => "中国澳门",
            "TW" or "TWN" or "TAIWAN" => "中国台湾",
            "CN" or "CHN" or "CHINA" => "中国大陆",
            "JP" or "JPN" or "JAPAN" => "日本",
            "SG" or "SGP" or "SINGAPORE" => "新加坡",
            "MY" or "MYS" or "MALAYSIA" => "马来西亚",
            "US" or "USA" or "UNITED STATES" => "美国",
            "UK" or "GB" or "GBR" or "UNITED KINGDOM" => "英国",
            "KR" or "KOR" or "SOUTH KOREA" => "韩国",
            "TH" or "THA" or "THAILAND" => "泰国",
            "VN" or "VNM" or "VIETNAM" => "越南",
            "ID" or "IDN" or "INDONESIA" => "印度尼西亚",
            "PH" or "PHL" or "PHILIPPINES" => "菲律宾",
            "" => "--",
            _ => DeviceRegion,
        };
        public string CardPlatformVersionLabel
        {
            get
            {
                var platform = IsIOS ? "iOS" : "Android";
                var version = OsVersion;
                // Strips a leading platform name so "Android 13" and "13" both render as "Android
                // 13"; an empty version shows just the platform name.
                if (version.StartsWith(platform, StringComparison.OrdinalIgnoreCase))
                    version = version[platform.Length..].Trim();
                return version.Length > 0 ? platform + " " + version : platform;
            }
        }
        /// <summary>
        /// Precedence is custom group, then provider group, then a fixed ungrouped label; the
        /// custom name is normalized here because its setter stores the value unchanged.
        /// </summary>
        public string CardGroupLabel
            => MetadataValue(CustomGroupName) is { Length: > 0 } customGroup ? customGroup
                : ProviderGroupName.Length > 0 ? ProviderGroupName : "未分组";
        public string CardTagsLabel
            => deviceTags.Length == 0 ? "--" : string.Join(" · ", deviceTags);
        public string CardTagsTooltip
            => deviceTags.Length == 0 ? "未设置标签" : string.Join("、", deviceTags);
        /// <summary>
        /// Trims input and treats null, "-" and "--" as empty, so placeholder dashes from the
        /// server never reach the labels as real data.
        /// </summary>
        private static string MetadataValue(string? value)
        {
            var normalized = value?.Trim() ?? string.Empty;
            return normalized is "-" or "--" ? string.Empty : normalized;
        }
        /// <summary>
        /// Raises change notifications for every card label derived from metadata;
        /// ApplyServerSnapshot calls it after writing backing fields that bypass the normal
        /// setters.
        /// </summary>
        private void NotifyCardMetadata()
        {
            foreach (var property in new[]
            {
                nameof(CardHeaderTitle), nameof(CardSerialLabel), nameof(CardDeviceIdLabel),
                nameof(CardDeviceIdTooltip), nameof(CanCopyDeviceId), nameof(CardDeviceIdVisibility),
                nameof(PublicSerial), nameof(CardRegionLabel), nameof(CardPlatformVersionLabel),
                nameof(CardGroupLabel), nameof(CardTagsLabel), nameof(CardTagsTooltip),
            })
            {
                OnPropertyChanged(property);
            }
        }
        /// <summary>
        /// SystemDeviceId, EnvironmentSerial, Platform and BindingAccount form the session identity
        /// checked by HasSameSessionIdentity and cannot change after construction.
        /// </summary>
        public required string SystemDeviceId { get; init; }
        public required string EnvironmentSerial { get; init; }
        public string Platform { get; init; } = "android";
        /// <summary>
        /// These init-only properties use explicit backing fields so ApplyServerSnapshot can
        /// overwrite them later on an existing instance.
        /// </summary>
        public string RuntimeStatus { get => runtimeStatus; init => runtimeStatus = value; }
        public DeviceCapabilities Capabilities { get => capabilities; init => capabilities = value; }
        public string HostStatus { get => hostStatus; init => hostStatus = value; }
        public bool HasActiveLease { get => hasActiveLease; init => hasActiveLease = value; }
        public required string DefaultDisplayName { get => defaultDisplayName; init => defaultDisplayName = value; }
        /// <summary>
        /// A change fans out to every title, remark and header label built from the display name,
        /// including the numbered card header.
        /// </summary>
        public required string DisplayName
        {
            get => displayName;
            set
            {
                if (!SetProperty(ref displayName, value))
                    return;
                OnPropertyChanged(nameof(HeaderTitleText));
                OnPropertyChanged(nameof(ResolvedDisplayName));
                OnPropertyChanged(nameof(IPhoneDeviceDetail));
                OnPropertyChanged(nameof(CustomerTitle));
                OnPropertyChanged(nameof(FullDeviceTitle));
                OnPropertyChanged(nameof(WindowTitle));
                OnPropertyChanged(nameof(CustomerRemarkSummary));
                OnPropertyChanged(nameof(CardRemarkLabel));
                OnPropertyChanged(nameof(CardHeaderTitle));
            }
        }
        public required string SerialNo { get => serialNo; init => serialNo = value; }
        public required string GroupName { get => groupName; init => groupName = value; }
        public string CustomGroupName
        {
            get => customGroupName;
            set
            {
                // Stored as given, unlike the metadata setters; whitespace handling happens in
                // EffectiveGroupName and CardGroupLabel.
                if (SetProperty(ref customGroupName, value))
                {
                    OnPropertyChanged(nameof(EffectiveGroupName));
                    OnPropertyChanged(nameof(CardGroupLabel));
                }
            }
        }
        /// <summary>
        /// Whitespace-only custom names count as no custom group and yield an empty string.
        /// </summary>
        public string EffectiveGroupName => string.IsNullOrWhiteSpace(CustomGroupName) ? string.Empty : CustomGroupName;
        public required string BrandModel { get => brandModel; init => brandModel = value; }
        public required string BoundUser { get => boundUser; init => boundUser = value; }
        public required string BindingAccount { get; init; }
        /// <summary>
        /// Values above zero are shown as numbers in badges and titles; zero or below switches
        /// those labels to their unnumbered forms.
        /// </summary>
        public int CustomerDeviceNumber
        {
            get => customerDeviceNumber;
            set
            {
                if (SetProperty(ref customerDeviceNumber, value))
                {
                    OnPropertyChanged(nameof(DeviceNumberBadge));
                    OnPropertyChanged(nameof(IPhoneIdentityLabel));
                    OnPropertyChanged(nameof(HeaderTitleText));
                    OnPropertyChanged(nameof(CardSecondaryCaption));
                    OnPropertyChanged(nameof(CardHeaderTitle));
                    OnPropertyChanged(nameof(SidebarNumberLabel));
                    OnPropertyChanged(nameof(HeaderDeviceBadge));
                    OnPropertyChanged(nameof(CustomerTitle));
                    OnPropertyChanged(nameof(FullDeviceTitle));
                    OnPropertyChanged(nameof(WindowTitle));
                }
            }
        }
        public string DurationLabel { get => durationLabel; set => SetProperty(ref durationLabel, value); }
        public string StatusLabel { get => statusLabel; set => SetProperty(ref statusLabel, value); }
        public string MarketLabel { get => marketLabel; set => SetProperty(ref marketLabel, value); }
        public string BratebexStatusLabel { get => bratebexStatusLabel; set => SetProperty(ref bratebexStatusLabel, value); }
        /// <summary>
        /// Online status feeds both the connection labels and the power toggle, so a change also
        /// runs the power-state fan-out.
        /// </summary>
        public bool IsOnline
        {
            get => isOnline;
            set
            {
                if (SetProperty(ref isOnline, value))
                {
                    OnPropertyChanged(nameof(ConnectionLabel));
                    OnPropertyChanged(nameof(ConnectionBrush));
                    OnPropertyChanged(nameof(ConnectionForeground));
                    OnPropertyChanged(nameof(CanStartAction));
                    OnPropertyChanged(nameof(CanStopAction));
                    OnPropertyChanged(nameof(CanReconnectLiveView));
                    NotifyPowerState();
                }
            }
        }
        public bool IsFrozen
        {
            get => isFrozen;
            set
            {
                if (SetProperty(ref isFrozen, value))
                {
                    OnPropertyChanged(nameof(FrozenLabel));
                    OnPropertyChanged(nameof(FrozenBrush));
                }
            }
        }
        public bool IsListed
        {
            get => isListed;
            set
            {
                if (SetProperty(ref isListed, value))
                {
                    OnPropertyChanged(nameof(ListingLabel));
                    OnPropertyChanged(nameof(ListingBrush));
                }
            }
        }
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (SetProperty(ref isSelected, value))
                {
                    OnPropertyChanged(nameof(SelectionBrush));
                    OnPropertyChanged(nameof(SelectionThickness));
                    OnPropertyChanged(nameof(SidebarNumberBackground));
                    OnPropertyChanged(nameof(SidebarNumberForeground));
                    OnPropertyChanged(nameof(SidebarNumberBorderBrush));
                    OnPropertyChanged(nameof(SelectionBadgeVisibility));
                }
            }
        }
        /// <summary>
        /// Losing control disables entering a session, the start and stop actions, line-quality
        /// checks and reconnecting, all notified here.
        /// </summary>
        public bool CanControl
        {
            get => canControl;
            set
            {
                if (SetProperty(ref canControl, value))
                {
                    OnPropertyChanged(nameof(CanCheckLineQuality));
                    OnPropertyChanged(nameof(ControlCaption));
                    OnPropertyChanged(nameof(LiveHintCaption));
                    OnPropertyChanged(nameof(CanEnterSession));
                    OnPropertyChanged(nameof(CanStartAction));
                    OnPropertyChanged(nameof(CanStopAction));
                    OnPropertyChanged(nameof(CanReconnectLiveView));
                    NotifyPowerState();
                }
            }
        }
        public bool IsLiveLoading
        {
            get => isLiveLoading;
            set
            {
                if (SetProperty(ref isLiveLoading, value))
                {
                    OnPropertyChanged(nameof(LiveHintCaption));
                    OnPropertyChanged(nameof(CanReconnectLiveView));
                    NotifyPowerState();
                }
            }
        }
        public Uri? RawLiveViewUri
        {
            get => rawLiveViewUri;
            set
            {
                if (SetProperty(ref rawLiveViewUri, value))
                {
                    OnPropertyChanged(nameof(HasLiveView));
                    OnPropertyChanged(nameof(IsIOSSessionReady));
                    OnPropertyChanged(nameof(LiveHintCaption));
                    OnPropertyChanged(nameof(CanStopAction));
                    OnPropertyChanged(nameof(CanReconnectLiveView));
                    OnPropertyChanged(nameof(CanReuseAcceptedStartSession));
                    OnPropertyChanged(nameof(CanOpenCardAction));
                }
            }
        }
        /// <summary>
        /// Clearing with null is always accepted, so a session can be torn down even while a
        /// detached window is open.
        /// </summary>
        public Uri? LiveViewUri
        {
            get => liveViewUri;
            set
            {
                // 用户已打开独立窗口时，列表画面不得再被加载或刷新。
                if (value is not null && IsDetachedViewerOpen)
                    return;
                if (SetProperty(ref liveViewUri, value))
                {
                    OnPropertyChanged(nameof(HasLiveView));
                    OnPropertyChanged(nameof(LiveWebViewVisibility));
                    OnPropertyChanged(nameof(LivePlaceholderVisibility));
                    OnPropertyChanged(nameof(LiveHintCaption));
                    OnPropertyChanged(nameof(CanStopAction));
                    OnPropertyChanged(nameof(CanReconnectLiveView));
                }
            }
        }
        public string LiveStateText
        {
            get => liveStateText;
            set { if (SetProperty(ref liveStateText, value)) OnPropertyChanged(nameof(LiveHintCaption)); }
        }
        public int CardWidth
        {
            get => cardWidth;
            set
            {
                if (SetProperty(ref cardWidth, value))
                {
                    OnPropertyChanged(nameof(PhoneContentWidth));
                    OnPropertyChanged(nameof(PhoneViewportWidth));
                    OnPropertyChanged(nameof(PhoneViewportHeight));
                    OnPropertyChanged(nameof(RenderCardWidth));
                    OnPropertyChanged(nameof(LiveZoomFactor));
                }
            }
        }
        public int CardHeight
        {
            get => cardHeight;
            set
            {
                if (SetProperty(ref cardHeight, value))
                {
                    OnPropertyChanged(nameof(PhoneViewportWidth));
                    OnPropertyChanged(nameof(PhoneViewportHeight));
                    OnPropertyChanged(nameof(LiveZoomFactor));
                }
            }
        }
        public int RequestedPhoneContentWidth
        {
            get => requestedPhoneContentWidth;
            set
            {
                if (SetProperty(ref requestedPhoneContentWidth, value))
                {
                    OnPropertyChanged(nameof(PhoneContentWidth));
                    OnPropertyChanged(nameof(PhoneViewportWidth));
                    OnPropertyChanged(nameof(PhoneViewportHeight));
                    OnPropertyChanged(nameof(RenderCardWidth));
                    OnPropertyChanged(nameof(LiveZoomFactor));
                }
            }
        }
        /// <summary>
        /// Zero means not measured; the iOS viewport then falls back to the target size computed
        /// from the content width.
        /// </summary>
        public int MeasuredViewportHeight
        {
            get => measuredViewportHeight;
            set
            {
                if (SetProperty(ref measuredViewportHeight, value))
                {
                    OnPropertyChanged(nameof(PhoneContentWidth));
                    OnPropertyChanged(nameof(PhoneViewportWidth));
                    OnPropertyChanged(nameof(PhoneViewportHeight));
                }
            }
        }
        public int MeasuredViewportWidth
        {
            get => measuredViewportWidth;
            set
            {
                if (SetProperty(ref measuredViewportWidth, value))
                {
                    OnPropertyChanged(nameof(PhoneContentWidth));
                    OnPropertyChanged(nameof(PhoneViewportWidth));
                    OnPropertyChanged(nameof(PhoneViewportHeight));
                    OnPropertyChanged(nameof(RenderCardWidth));
                }
            }
        }
        public double StageAspectRatio
        {
            get => stageAspectRatio;
            set
            {
                if (SetProperty(ref stageAspectRatio, value))
                {
                    OnPropertyChanged(nameof(PhoneContentWidth));
                    OnPropertyChanged(nameof(PhoneViewportWidth));
                    OnPropertyChanged(nameof(PhoneViewportHeight));
                }
            }
        }
        /// <summary>
        /// Either URI being set counts as having a live view, so a raw session URI alone already
        /// shows the live state text.
        /// </summary>
        public bool HasLiveView => RawLiveViewUri is not null || LiveViewUri is not null;
        public bool IsIOS => string.Equals(Platform, "ios", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Non-iOS devices always count as runtime-ready and host-online; only iOS depends on the
        /// reported runtime and host status strings.
        /// </summary>
        public bool IsRuntimeReady => !IsIOS || string.Equals(RuntimeStatus, "READY", StringComparison.OrdinalIgnoreCase);
        public bool IsHostOnline => !IsIOS || string.Equals(HostStatus, "online", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Android needs control rights and the Enter capability; iOS additionally needs a READY
        /// runtime, an online host and an active lease.
        /// </summary>
        private bool HasSessionAccess => CanControl && Capabilities.Enter && (!IsIOS || (IsRuntimeReady && IsHostOnline && HasActiveLease));
        public bool CanEnterSession => HasSessionAccess && !IsVerifiedExpired;
        /// <summary>
        /// Reconnecting applies only to iOS, needs an existing live URI and a ready session, and is
        /// blocked while a connection attempt is loading.
        /// </summary>
        public bool CanReconnectLiveView => IsIOS && IsIOSSessionReady && (RawLiveViewUri is not null || LiveViewUri is not null) && !IsLiveLoading && CanEnterSession;
        /// <summary>
        /// Whether the raw URI describes a ready session is decided by IOSRemoteUri.IsSessionRtc.
        /// </summary>
        public bool IsIOSSessionReady => IsIOS && IOSRemoteUri.IsSessionRtc(RawLiveViewUri);
        /// <summary>
        /// Start is offered only when the toggle is usable and currently shows the start side.
        /// </summary>
        public bool CanStartAction => PowerToggleEnabled && !PowerToggleShowsStop;
        /// <summary>
        /// Stop needs the Stop capability as well as usable power controls, and never applies to
        /// iOS.
        /// </summary>
        public bool CanStopAction => !IsIOS && CanUsePowerControls && Capabilities.Stop && PowerToggleShowsStop;
        public string EnterActionLabel => IsDetachedViewerOpen ? "返回独立窗口" : "打开画面";
        public string StopActionLabel => "关机";
        public string ContextMenuHint
            => IsDetachedViewerOpen
                ? "画面正在独立窗口中显示，点击可返回"
                : IsIOS ? "右键可进入、打开独立窗口、备注与分组" : "卡片下方开关机，右键管理设备";
        public bool TileLiveActive
        {
            get => tileLiveActive;
            set
            {
                // Switching the tile live view on is ignored while a detached window is open;
                // switching it off always goes through.
                if (value && IsDetachedViewerOpen)
                    return;
                if (SetProperty(ref tileLiveActive, value))
                {
                    OnPropertyChanged(nameof(LiveWebViewVisibility));
                    OnPropertyChanged(nameof(LivePlaceholderVisibility));
                    OnPropertyChanged(nameof(CanReconnectLiveView));
                }
            }
        }
        /// <summary>
        /// The web view appears only when no detached window is open, the tile is active and a live
        /// URI exists; the placeholder is its exact complement.
        /// </summary>
        public Visibility LiveWebViewVisibility => IsDetachedViewerOpen || !TileLiveActive || LiveViewUri is null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility LivePlaceholderVisibility => IsDetachedViewerOpen || !TileLiveActive || LiveViewUri is null ? Visibility.Visible : Visibility.Collapsed;
        public string ConnectionLabel => CardStatusLabel;
        /// <summary>
        /// Green tones are used only when IsKnownOnline holds, so an online device with a pending
        /// or unconfirmed power state shows neutral colours.
        /// </summary>
        public Brush ConnectionBrush => IsKnownOnline ? ResolveBrush("SuccessSoftBrush", "#EDF7F1") : ResolveBrush("PanelSoftBrush", "#F5F7FB");
        public Brush ConnectionForeground => IsKnownOnline ? ResolveBrush("SuccessBrush", "#21845B") : ResolveBrush("SecondaryTextBrush", "#53657E");
        public string FrozenLabel => IsFrozen ? "冻结" : "正常";
        public Brush FrozenBrush => IsFrozen ? ResolveBrush("WarningBrush", "#9C6117") : ResolveBrush("AccentBrush", "#275DDA");
        public string ListingLabel => IsListed ? "已上架" : "已下架";
        public Brush ListingBrush => IsListed ? ResolveBrush("SuccessSoftBrush", "#EDF7F1") : ResolveBrush("PanelSoftBrush", "#F5F7FB");
        public Brush SelectionBrush => IsSelected ? ResolveBrush("AccentBrush", "#275DDA") : ResolveBrush("PanelStrokeBrush", "#E4EAF2");
        public double SelectionThickness => IsSelected ? 2 : 1;
        public Visibility SelectionBadgeVisibility => IsSelected ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Numbers of zero or less show a dash in the sidebar.
        /// </summary>
        public string SidebarNumberLabel => CustomerDeviceNumber > 0 ? CustomerDeviceNumber.ToString() : "-";
        public Brush SidebarNumberBackground => IsSelected ? ResolveBrush("GroupSelectedBackgroundBrush", "#ECF2FF") : ResolveBrush("PanelBrush", "#FFFFFF");
        public Brush SidebarNumberForeground => IsSelected ? ResolveBrush("GroupSelectedForegroundBrush", "#1745B5") : ResolveBrush("PrimaryTextBrush", "#15243B");
        public Brush SidebarNumberBorderBrush => IsSelected ? ResolveBrush("GroupSelectedBorderBrush", "#275DDA") : ResolveBrush("PanelStrokeBrush", "#E4EAF2");
        public string DeviceSummary => BrandModel + " / " + GroupName;
        /// <summary>
        /// iOS badges use the serial-based identity label rather than the customer number.
        /// </summary>
        public string DeviceNumberBadge => IsIOS ? IPhoneIdentityLabel : (CustomerDeviceNumber > 0 ? $"设备 {CustomerDeviceNumber}" : "设备");
        public string CustomerTitle => string.IsNullOrWhiteSpace(DisplayName) ? DeviceNumberBadge : DisplayName;
        /// <summary>
        /// The first matching condition wins: a detached window, then unknown power state, then
        /// pending work, then an accepted start, then the ability to enter, and finally the reason
        /// entry is refused.
        /// </summary>
        public string ControlCaption => IsDetachedViewerOpen && CanEnterSession ? "已在独立窗口打开，点击返回"
            : HasUnknownPowerState ? "设备状态待核实；不会自动重试开机。"
            : IsPendingState ? "正在处理这台设备，请稍候。"
            : IsStartAccepted ? "启动已受理，点击只复用现有画面。"
            : CanEnterSession ? (IsIOS ? "点击进入 iPhone 远控会话" : (IsOnline ? "连接画面可能启动云机" : "点击将启动云机并连接画面"))
            : (IsIOS && !IsHostOnline ? "iPhone 宿主机当前离线" : "当前账号没有这台设备的控制权限");
        /// <summary>
        /// iOS shows the normalized public serial with its own placeholder, Android shows the raw
        /// SerialNo unchanged.
        /// </summary>
        public string SerialSummary => IsIOS
            ? (HasSerialBadge ? "固定序号：" + PublicSerial : "固定序号待同步")
            : "序号：" + SerialNo;
        public string BoundUserSummary => "绑定：" + BoundUser;
        /// <summary>
        /// Compares with DefaultDisplayName case-sensitively, so only an exact match counts as no
        /// remark.
        /// </summary>
        public string CustomerRemarkSummary => string.Equals(DisplayName, DefaultDisplayName, StringComparison.Ordinal) ? "未设置" : DisplayName;
        public string ExpireSummary => DurationLabel;
        public string RentalStatusSummary => "租用状态：" + StatusLabel;
        /// <summary>
        /// Order matters: missing control, a busy power action, a status error, an unconfirmed
        /// notice outside polling, a detached window and an accepted start all take priority over
        /// the live state text.
        /// </summary>
        public string LiveHintCaption => !CanControl ? "当前账号没有这台设备的控制权限"
            : IsPowerBusy ? PowerActionCaption
            : PowerStatusError.Length > 0 ? "状态暂未同步"
            : !string.IsNullOrWhiteSpace(PowerStateNotice) && !IsPowerStatusPolling ? "操作结果未确认"
            : IsDetachedViewerOpen ? "已在独立窗口打开，点击返回该窗口"
            : IsStartAccepted ? "正在启动"
            : HasLiveView ? LiveStateText
            : IsLiveLoading ? "正在连接真实云机画面..."
            : LiveStateText;

        /// <summary>
        /// Requested widths below 140 are raised to 140; with 100 requested, Android gets a
        /// 182-wide and 280-high viewport.
        /// </summary>
        public int PhoneContentWidth => Math.Max(140, RequestedPhoneContentWidth);
        public int ViewerToolbarWidth => IsIOS ? IOSControlRailWidth : BrateBexToolbarWidth;
        public double PhoneContentHeightRatio => IsIOS ? IOSMediaHeightRatio : 2.0;
        public int TargetViewportWidth => PhoneContentWidth + ViewerToolbarWidth;
        /// <summary>
        /// Height is the rounded content width times the platform ratio with a floor of 280: 186 on
        /// Android gives 372.
        /// </summary>
        public int TargetViewportHeight => Math.Max(280, (int)Math.Round(PhoneContentWidth * PhoneContentHeightRatio));
        public Thickness PhoneFrameBorderThickness => IsIOS ? new Thickness(0) : new Thickness(1);
        public CornerRadius PhoneFrameCornerRadius => IsIOS ? new CornerRadius(0) : new CornerRadius(8);
        /// <summary>
        /// Only iOS uses measured sizes; Android always uses the target values.
        /// </summary>
        public int PhoneViewportHeight => IsIOS && MeasuredViewportHeight > 0 ? MeasuredViewportHeight : TargetViewportHeight;
        public int PhoneViewportWidth => IsIOS && MeasuredViewportWidth > 0 ? MeasuredViewportWidth : TargetViewportWidth;
        /// <summary>
        /// Card width is viewport width plus chrome with a floor of 168: Android at 186 content
        /// gives 186 + 42 + 8 = 236.
        /// </summary>
        public int RenderCardWidth => Math.Max(HeaderProtectedMinCardWidth, PhoneViewportWidth + CardHorizontalChromeWidth);
        /// <summary>
        /// Fixed at 1.0 whatever the card or viewport size.
        /// </summary>
        public double LiveZoomFactor => 1.0;

        /// <summary>
        /// Created once, on the first brush request, and shared by all instances to read the
        /// high-contrast setting.
        /// </summary>
        private static readonly Lazy<AccessibilitySettings> accessibilitySettings = new(() => new AccessibilitySettings());

        /// <summary>
        /// Lookup order is the active theme dictionary, then the application's top-level resources,
        /// then a brush built from the fallback hex; a missing Application.Current goes straight to
        /// the fallback.
        /// </summary>
        private static Brush ResolveBrush(string resourceKey, string fallbackHex)
        {
            var resources = Application.Current?.Resources;
            if (resources is not null)
            {
                // The theme dictionary key is chosen from the system high-contrast flag, so
                // high-contrast themes can override the default brushes.
                var themeName = accessibilitySettings.Value.HighContrast ? "HighContrast" : "Default";
                if (resources.ThemeDictionaries.TryGetValue(themeName, out var themeObject)
                    && themeObject is ResourceDictionary themeDictionary
                    && themeDictionary.TryGetValue(resourceKey, out var themedValue)
                    && themedValue is Brush themedBrush)
                {
                    return themedBrush;
                }

                // A key present but not holding a Brush is skipped and the fallback is used.
                if (resources.TryGetValue(resourceKey, out var value) && value is Brush brush)
                {
                    return brush;
                }
            }

            return CreateBrush(fallbackHex);
        }

        /// <summary>
        /// Accepts "RRGGBB" or "AARRGGBB" with an optional leading '#'; six digits get full
        /// opacity, so "#80FF0000" gives alpha 128 and red 255.
        /// </summary>
        private static SolidColorBrush CreateBrush(string hex)
        {
            var normalized = hex.TrimStart('#');
            byte alpha = 255;
            var offset = 0;
            if (normalized.Length == 8)
            {
                alpha = Convert.ToByte(normalized[..2], 16);
                offset = 2;
            }
            byte red = Convert.ToByte(normalized.Substring(offset, 2), 16);
            byte green = Convert.ToByte(normalized.Substring(offset + 2, 2), 16);
            byte blue = Convert.ToByte(normalized.Substring(offset + 4, 2), 16);

            return new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        }
        /// <summary>
        /// iOS serials go through the stricter numeric normalization; Android serials only have
        /// whitespace and placeholder dashes removed.
        /// </summary>
        public string PublicSerial => IsIOS ? NormalizeIPhoneSerial(SerialNo) : MetadataValue(SerialNo);

        private static string NormalizeIPhoneSerial(string value)
        {
            var serial = MetadataValue(value);
            // A leading "IOS" prefix is dropped case-insensitively, so "ios0012" becomes "0012".
            if (serial.StartsWith("IOS", StringComparison.OrdinalIgnoreCase))
                serial = serial[3..];
            // Anything left that is not purely ASCII digits, such as "-7", yields no public
            // serial.
            if (serial.Length == 0 || !serial.All(char.IsAsciiDigit))
                return string.Empty;
            // Leading zeros are removed, so "0012" becomes "12" and an all-zero serial becomes
            // empty.
            return serial.TrimStart('0');
        }
        public string IPhoneIdentityLabel => PublicSerial.Length > 0 ? "设备" + PublicSerial : "设备 · 序号待同步";
        public string HeaderDeviceBadge => IsIOS ? IPhoneIdentityLabel : (CustomerDeviceNumber > 0 ? $"设备{CustomerDeviceNumber}" : "设备");
        public Visibility LocalOrderBadgeVisibility => Visibility.Visible;
        public Visibility IPhoneDetailVisibility => IsIOS ? Visibility.Visible : Visibility.Collapsed;
        public Visibility CardSerialVisibility => Visibility.Visible;
        public Visibility CardDeviceIdVisibility => CanCopyDeviceId ? Visibility.Visible : Visibility.Collapsed;
        public string IPhoneDeviceDetail => string.IsNullOrWhiteSpace(BrandModel) ? DefaultDisplayName : BrandModel;
        public bool HasSerialBadge => PublicSerial.Length > 0;
        public Visibility SerialBadgeVisibility => HasSerialBadge ? Visibility.Visible : Visibility.Collapsed;
        public string SerialBadgeText => HasSerialBadge ? "序号" + PublicSerial : string.Empty;
        public string ResolvedDisplayName => string.IsNullOrWhiteSpace(DisplayName) ? DefaultDisplayName : DisplayName;
        /// <summary>
        /// On iOS a blank name, or one equal to the default name ignoring case, is replaced by the
        /// serial-based identity label.
        /// </summary>
        public string HeaderTitleText => IsIOS && (string.IsNullOrWhiteSpace(DisplayName) || string.Equals(DisplayName, DefaultDisplayName, StringComparison.OrdinalIgnoreCase)) ? IPhoneIdentityLabel : ResolvedDisplayName;
        /// <summary>
        /// iOS avoids repeating the identity label when it is already the header; Android adds the
        /// serial badge only when a public serial exists.
        /// </summary>
        public string FullDeviceTitle => IsIOS
            ? (HeaderTitleText == IPhoneIdentityLabel
                ? IPhoneIdentityLabel
                : IPhoneIdentityLabel + " · " + HeaderTitleText)
            : (!HasSerialBadge
                ? HeaderDeviceBadge + " " + ResolvedDisplayName
                : $"{HeaderDeviceBadge} {SerialBadgeText} {ResolvedDisplayName}");
        public string WindowTitle => FullDeviceTitle;

        /// <summary>
        /// Returns false for null, blank or a lone "-" after trimming.
        /// </summary>
        private static bool HasMeaningfulSerial(string? serialNo)
        {
            if (string.IsNullOrWhiteSpace(serialNo))
                return false;
            return !string.Equals(serialNo.Trim(), "-", StringComparison.Ordinal);
        }

        public bool IsLineQualityChecking => isLineQualityChecking;
        public bool CanCheckLineQuality => !IsIOS && CanControl && !IsLineQualityChecking;
        public DeviceLineQualityResult? LineQualityResult => lineQualityResult;
        public string LineQualityError => lineQualityError;
        /// <summary>
        /// An error takes precedence over any stale result; known grades map to labels, and no
        /// result or an unknown grade shows the prompt to run a check.
        /// </summary>
        public string LineQualitySummary => IsLineQualityChecking ? "检测中" : LineQualityError.Length > 0 ? "未完成"
            : LineQualityResult?.QualityGrade switch { "A" => "优秀", "B" => "良好", "C" => "一般", "D" => "较差", "F" => "不可用", _ => "检测线路" };
        public string LineQualityTooltip
        {
            get
            {
                if (IsIOS) return "暂不支持 iPhone 代理检测";
                if (IsLineQualityChecking) return "正在检测…";
                var result = LineQualityResult;
                // CheckedAt is read as Unix milliseconds and shown as local time.
                return result is null
                    ? "检测服务器经云机代理的 HTTP 质量，非画面延迟。"
                    : $"上次检测 {DateTimeOffset.FromUnixTimeMilliseconds(result.CheckedAt).LocalDateTime:HH:mm:ss} · " +
                      "服务器经云机代理的 HTTP 质量，非画面延迟。点击重新检测。";
            }
        }
        /// <summary>
        /// These internal methods write the backing fields directly and then call NotifyLineQuality
        /// once; the expected order is Begin, then Complete or Fail, then End.
        /// </summary>
        internal void BeginLineQualityCheck() { isLineQualityChecking = true; lineQualityResult = null; lineQualityError = string.Empty; NotifyLineQuality(); }
        internal void CompleteLineQualityCheck(DeviceLineQualityResult result) { lineQualityResult = result; lineQualityError = string.Empty; NotifyLineQuality(); }
        internal void FailLineQualityCheck(string safeError) { lineQualityResult = null; lineQualityError = safeError; NotifyLineQuality(); }
        /// <summary>
        /// Only End clears the checking flag, so a result or error stays marked as in progress
        /// until it is called.
        /// </summary>
        internal void EndLineQualityCheck() { isLineQualityChecking = false; NotifyLineQuality(); }
        /// <summary>
        /// Resets all three fields in one call, used when a check is abandoned rather than
        /// finished.
        /// </summary>
        internal void ClearLineQualityCheck() { isLineQualityChecking = false; lineQualityResult = null; lineQualityError = string.Empty; NotifyLineQuality(); }
        private void NotifyLineQuality()
        {
            OnPropertyChanged(nameof(IsLineQualityChecking));
            OnPropertyChanged(nameof(CanCheckLineQuality));
            OnPropertyChanged(nameof(LineQualityResult));
            OnPropertyChanged(nameof(LineQualityError));
            OnPropertyChanged(nameof(LineQualitySummary));
            OnPropertyChanged(nameof(LineQualityTooltip));
        }

        /// <summary>
        /// Advances on every SetDetachedViewerLease call, including clearing the lease, so
        /// observers can tell that the live session changed.
        /// </summary>
        public long LiveSessionRevision { get; private set; }
        public bool IsDetachedViewerOpen => detachedViewerLease != 0;

        /// <summary>
        /// A zero lease never matches, so the closed state cannot be mistaken for an owned window.
        /// </summary>
        internal bool HasDetachedViewerLease(long lease)
            => lease != 0 && detachedViewerLease == lease;

        /// <summary>
        /// Passing 0 closes the detached viewer; any other value marks it open and blocks the
        /// in-card live view.
        /// </summary>
        internal void SetDetachedViewerLease(long lease)
        {
            detachedViewerLease = lease;
            LiveSessionRevision++;
            OnPropertyChanged(nameof(IsDetachedViewerOpen));
            OnPropertyChanged(nameof(LiveWebViewVisibility));
            OnPropertyChanged(nameof(LivePlaceholderVisibility));
            OnPropertyChanged(nameof(ControlCaption));
            OnPropertyChanged(nameof(EnterActionLabel));
            OnPropertyChanged(nameof(ContextMenuHint));
            OnPropertyChanged(nameof(LiveHintCaption));
            NotifyWorkspaceState();
        }

        /// <summary>
        /// An explicit intent wins; otherwise the stop side shows when the device is online, a
        /// start was accepted or the verified state is "starting".
        /// </summary>
        public bool PowerToggleShowsStop => powerToggleIntent ?? (IsOnline || IsStartAccepted || IsVerifiedStarting);
        internal long PowerOperationRevision { get; private set; }
        /// <summary>
        /// Both an active power action and an outstanding session request lock the toggle.
        /// </summary>
        public bool PowerTogglePending => IsPowerBusy || IsSessionRequestPending;
        public Visibility PowerTogglePendingVisibility => PowerTogglePending ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// With an unknown power state the toggle stays disabled until an explicit intent exists,
        /// and showing stop also requires the Stop capability.
        /// </summary>
        public bool PowerToggleEnabled => !IsIOS && CanControl && !PowerTogglePending && !IsVerifiedExpired
            && (!HasUnknownPowerState || powerToggleIntent is not null)
            && (!PowerToggleShowsStop || Capabilities.Stop);
        /// <summary>
        /// True when an intent was recorded but no verified state has confirmed it yet, which
        /// CardStatusLabel shows as starting or stopping.
        /// </summary>
        private bool HasUnverifiedPowerIntent => powerToggleIntent is not null && !HasVerifiedPowerState;
        private string? powerAction;
        public string? PowerAction => powerAction;
        public bool IsPowerBusy => powerAction is not null;
        public bool CanUsePowerControls => PowerToggleEnabled;
        /// <summary>
        /// Restart also needs a known-online device and a power-control version of at least 1.
        /// </summary>
        public bool CanRestartPower => CanUsePowerControls && IsKnownOnline
            && Capabilities.Restart && Capabilities.PowerControlVersion >= 1;
        public string RestartPowerUnavailableReason
        {
            get
            {
                // On Android an old power-control version reports the upgrade message before any
                // other reason, even when the device is otherwise usable.
                if (!IsIOS && Capabilities.PowerControlVersion < 1)
                    return "服务器尚未启用安全重启，请先升级后端";
                if (CanRestartPower)
                    return string.Empty;
                return HasUnknownPowerState
                    ? "请先核实设备状态，勿重复提交电源操作"
                    : IsStartAccepted
                    ? "启动已受理，请先核实状态，不要重复重启"
                    : IsVerifiedStarting
                    ? "云机正在开机，请稍后查询状态"
                    : IsPendingState
                        ? "设备正在处理中，请稍后再试"
                        : "请先启动云机再重启";
            }
        }
        /// <summary>
        /// A non-empty notice cancels an accepted start, since the outcome is no longer certain.
        /// </summary>
        public string PowerStateNotice { get => powerStateNotice; internal set { if (SetProperty(ref powerStateNotice, value)) { if (!string.IsNullOrWhiteSpace(value)) isStartAccepted = false; OnPropertyChanged(nameof(PowerStateNoticeVisibility)); NotifyPowerState(); } } }
        public Visibility PowerStateNoticeVisibility => string.IsNullOrWhiteSpace(PowerStateNotice) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility PowerStartVisibility => IsIOS || PowerToggleShowsStop ? Visibility.Collapsed : Visibility.Visible;
        public Visibility PowerStopVisibility => IsIOS || !PowerToggleShowsStop ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// The plain connection status is hidden only for a controllable Android device with a
        /// known power state that is offline or can be stopped.
        /// </summary>
        public Visibility ConnectionStatusVisibility => !HasUnknownPowerState && !IsIOS && CanControl && (!IsOnline || Capabilities.Stop) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility PowerBusyVisibility => !IsPendingState && !IsPowerStatusPolling ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Named actions show their own caption; "enter" or no action falls through to polling,
        /// checking, connecting, or an empty string.
        /// </summary>
        public string PowerActionCaption => powerAction switch
        {
            "start" => "正在开机…",
            "stop" => "正在关机…",
            "restart" => "正在重启…",
            _ when IsPowerStatusPolling => PowerStatusPollingCaption,
            _ when IsCheckingPowerState => "正在查询…",
            _ when IsLiveLoading => "正在连接…",
            _ => string.Empty,
        };

        /// <summary>
        /// Captures everything BeginPowerAction changes so RejectPowerAction can put the card back
        /// exactly as it was.
        /// </summary>
        private sealed record PowerActionSnapshot(bool? Intent, string VerifiedState,
            bool Accepted, bool Online, string Notice, string LiveText);
        private PowerActionSnapshot? powerActionSnapshot;
        /// <summary>
        /// Incremented on each begun action; only the latest token can reject or end an action.
        /// </summary>
        private long powerActionToken;

        internal long? BeginPowerAction(string action)
        {
            // Entering a session is gated by CanRequestLiveSession, other actions by the power
            // controls; a refused request returns null and changes nothing.
            if (action == "enter" ? !CanRequestLiveSession : !CanUsePowerControls)
                return null;
            powerActionSnapshot = new(powerToggleIntent, verifiedPowerState,
                isStartAccepted, IsOnline, PowerStateNotice, LiveStateText);
            // Every action except "stop", including "enter" and "restart", records a start intent.
            powerToggleIntent = action != "stop";
            PowerOperationRevision++;
            powerAction = action;
            // Old outcome text and verified state are cleared so the card shows the new action as
            // pending rather than a previous result.
            SetPowerOutcomeNotice(string.Empty);
            ClearVerifiedPowerState();
            // The unchecked increment wraps instead of throwing if the counter ever overflows.
            var token = unchecked(++powerActionToken);
            NotifyPowerState();
            return token;
        }

        internal void RejectPowerAction(long token)
        {
            // A stale token or a missing snapshot makes this a no-op; the positional pattern also
            // fails on a null snapshot.
            if (token != powerActionToken || powerActionSnapshot is not var (intent, state, accepted,
                online, notice, liveText))
                return;
            powerToggleIntent = intent;
            verifiedPowerState = state;
            isStartAccepted = accepted;
            // The field is written directly because the PowerStateNotice setter would clear
            // isStartAccepted and overwrite the restored flag; its notifications are raised
            // manually below.
            powerStateNotice = notice;
            LiveStateText = liveText;
            IsOnline = online;
            OnPropertyChanged(nameof(PowerStateNotice));
            OnPropertyChanged(nameof(PowerStateNoticeVisibility));
            NotifyPowerState();
        }

        /// <summary>
        /// Does not restore anything; it only releases the busy state and drops the snapshot, so
        /// RejectPowerAction has to come first when the action failed.
        /// </summary>
        internal void EndPowerAction(long token)
        {
            if (token != powerActionToken)
                return;
            powerAction = null;
            powerActionSnapshot = null;
            NotifyPowerState();
        }
        /// <summary>
        /// Re-raises every power-related derived property and then the broader workspace set, since
        /// most card labels depend on power state.
        /// </summary>
        private void NotifyPowerState()
        {
            foreach (var property in new[] {
                nameof(PowerAction), nameof(IsPowerBusy), nameof(CanUsePowerControls),
                nameof(PowerToggleShowsStop), nameof(PowerToggleEnabled), nameof(PowerTogglePending),
                nameof(PowerTogglePendingVisibility), nameof(CanRestartPower),
                nameof(RestartPowerUnavailableReason), nameof(PowerStartVisibility),
                nameof(PowerStopVisibility), nameof(PowerBusyVisibility),
                nameof(ConnectionStatusVisibility), nameof(PowerActionCaption),
                nameof(CanStartAction), nameof(CanStopAction), nameof(LiveHintCaption) })
            {
                OnPropertyChanged(property);
            }
            NotifyWorkspaceState();
        }

        /// <summary>
        /// A blank SystemDeviceId never matches, even against itself; the other identity fields are
        /// compared ignoring case.
        /// </summary>
        public bool HasSameSessionIdentity(DevicePreviewModel other)
            => !string.IsNullOrWhiteSpace(SystemDeviceId)
               && string.Equals(SystemDeviceId, other.SystemDeviceId, StringComparison.OrdinalIgnoreCase)
               && string.Equals(EnvironmentSerial, other.EnvironmentSerial, StringComparison.OrdinalIgnoreCase)
               && string.Equals(Platform, other.Platform, StringComparison.OrdinalIgnoreCase)
               && string.Equals(BindingAccount, other.BindingAccount, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// updateDisplayName set to false keeps the current local display name instead of taking
        /// the snapshot's.
        /// </summary>
        public void ApplyServerSnapshot(DevicePreviewModel snapshot, bool updateDisplayName = true)
        {
            // Merging a snapshot from a different device, serial, platform or binding account is
            // refused with an exception.
            if (!HasSameSessionIdentity(snapshot))
                throw new InvalidOperationException("Cannot apply a device snapshot from another session identity.");
            // Backing fields are assigned directly because the init-only properties cannot be set
            // after construction; their notifications are raised in the loop at the end.
            runtimeStatus = snapshot.RuntimeStatus; capabilities = snapshot.Capabilities;
            hostStatus = snapshot.HostStatus; hasActiveLease = snapshot.HasActiveLease;
            defaultDisplayName = snapshot.DefaultDisplayName; serialNo = snapshot.SerialNo;
            groupName = snapshot.GroupName; brandModel = snapshot.BrandModel; boundUser = snapshot.BoundUser;
            // These go through setters, so the incoming values are normalized and their own labels
            // are notified.
            ProviderDeviceId = snapshot.ProviderDeviceId; DeviceRegion = snapshot.DeviceRegion;
            OsVersion = snapshot.OsVersion; ProviderGroupName = snapshot.ProviderGroupName;
            DeviceTags = snapshot.DeviceTags;
            if (updateDisplayName) DisplayName = snapshot.DisplayName;
            DurationLabel = snapshot.DurationLabel; StatusLabel = snapshot.StatusLabel;
            MarketLabel = snapshot.MarketLabel; BratebexStatusLabel = snapshot.BratebexStatusLabel;
            // A locally verified power state or an accepted start outranks the server's online
            // flag, which is only applied when neither is present.
            if (!HasVerifiedPowerState && !IsStartAccepted) IsOnline = snapshot.IsOnline;
            IsFrozen = snapshot.IsFrozen; IsListed = snapshot.IsListed; CanControl = snapshot.CanControl;
            // Runs after CanControl and the capability fields are updated, so a device whose
            // session access was withdrawn loses its live session immediately.
            if (!HasSessionAccess) InvalidateLiveSession();
            NotifyPowerState();
            NotifyCardMetadata();
            foreach (var property in new[] { nameof(RuntimeStatus), nameof(Capabilities), nameof(HostStatus),
                nameof(HasActiveLease), nameof(DefaultDisplayName), nameof(SerialNo), nameof(GroupName),
                nameof(EffectiveGroupName), nameof(BrandModel), nameof(BoundUser), nameof(HasSerialBadge),
                nameof(SerialBadgeVisibility), nameof(SerialBadgeText), nameof(SerialSummary),
                nameof(ResolvedDisplayName), nameof(HeaderTitleText), nameof(PublicSerial), nameof(CardDeviceIdVisibility), nameof(IPhoneIdentityLabel), nameof(CustomerTitle),
                nameof(IPhoneDeviceDetail), nameof(HeaderDeviceBadge), nameof(DeviceNumberBadge),
                nameof(SidebarNumberLabel), nameof(FullDeviceTitle), nameof(WindowTitle),
                nameof(CustomerRemarkSummary), nameof(CardRemarkLabel), nameof(DeviceSummary), nameof(BoundUserSummary),
                nameof(ExpireSummary), nameof(RentalStatusSummary), nameof(IsRuntimeReady),
                nameof(IsHostOnline), nameof(CanEnterSession), nameof(CanStopAction), nameof(CanReconnectLiveView),
                nameof(ControlCaption), nameof(LiveHintCaption) })
                OnPropertyChanged(property);
        }


        /// <summary>
        /// Resets intent, accepted flags, verified state, polling, errors, pending requests, the
        /// detached lease, tile state, URIs and measured sizes, leaving the card ready for a fresh
        /// connection.
        /// </summary>
        public void InvalidateLiveSession()
        {
            powerToggleIntent = null; hasAcceptedLiveSession = false;
            PowerOperationRevision++;
            ClearAcceptedStart(); ClearVerifiedPowerState();
            SetCheckingPowerState(false); SetPowerStatusPolling(false);
            SetPowerStatusError(string.Empty); SetPowerOutcomeNotice(string.Empty);
            SetSessionRequestPending(false);
            SetDetachedViewerLease(0);
            TileLiveActive = false;
            RawLiveViewUri = null; LiveViewUri = null; IsLiveLoading = false;
            // Zeroing the measurements makes iOS fall back to target viewport sizes until a new
            // session reports its size.
            MeasuredViewportWidth = 0; MeasuredViewportHeight = 0;
            LiveStateText = "会话已失效，请重新连接";
        }
        public bool IsPowerStatusPolling => isPowerStatusPolling;
        public bool IsCardBusy => IsPendingState || IsPowerStatusPolling;
        public bool IsSessionRequestPending => isSessionRequestPending;
        /// <summary>
        /// Polling counts as a transition only when it has a target state.
        /// </summary>
        public bool IsPowerTransition => IsPowerBusy || (IsPowerStatusPolling && powerStatusTarget.Length > 0) || IsVerifiedStarting;
        public Visibility CardPowerBusyVisibility => Visibility.Collapsed;
        public Visibility PowerUnavailableVisibility => Visibility.Collapsed;
        private string powerStatusTarget = string.Empty;
        public string PowerStatusError => powerStatusError;
        private string powerStatusError = string.Empty;
        public Visibility PowerStatusErrorVisibility => powerStatusError.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The caption follows the polling target: "offline" reads as shutting down, "online" as
        /// starting, anything else as syncing.
        /// </summary>
        public string PowerStatusPollingCaption => powerStatusTarget == "offline" ? "正在关机" : (powerStatusTarget == "online" ? "正在开机" : "状态同步中");
        /// <summary>
        /// Refreshing is blocked while any power action, session request, check or poll is still
        /// running.
        /// </summary>
        public bool CanRefreshPowerStatus => !IsIOS && CanControl && !IsPowerBusy && !IsSessionRequestPending && !IsCheckingPowerState && !IsPowerStatusPolling;
        private string powerOutcomeNotice = string.Empty;
        /// <summary>
        /// Unknown means an unconfirmed notice exists, or a status error occurred without any
        /// verified state to fall back on.
        /// </summary>
        public bool HasUnknownPowerState => !string.IsNullOrWhiteSpace(PowerStateNotice) || (PowerStatusError.Length > 0 && !HasVerifiedPowerState);
        public bool IsStartAccepted => isStartAccepted;
        public bool NeedsPowerStateConfirmation => HasUnknownPowerState || IsStartAccepted || IsVerifiedStarting;
        /// <summary>
        /// A busy power action, a loading live view or a status check each count as pending work.
        /// </summary>
        public bool IsPendingState => IsPowerBusy || IsLiveLoading || IsCheckingPowerState;
        public bool IsDeviceStatePending => IsPowerBusy || (IsPowerStatusPolling && HasUnverifiedPowerIntent) || (!IsIOS && IsSessionRequestPending);
        public bool IsPreviewConnecting => IsLiveLoading && !IsPowerBusy;
        private bool isCheckingPowerState;
        public bool IsCheckingPowerState => isCheckingPowerState;
        public bool IsVerifiedStarting => verifiedPowerState == "starting";
        public bool IsVerifiedExpired => verifiedPowerState == "expired";
        /// <summary>
        /// Awaiting status applies only while the state is otherwise known, so an unknown state is
        /// not shown as a normal wait.
        /// </summary>
        public bool IsAwaitingPowerStatus => (IsStartAccepted || IsVerifiedStarting) && !HasUnknownPowerState;
        /// <summary>
        /// Known online or offline requires no pending device state and no confirmation need;
        /// otherwise both are false.
        /// </summary>
        public bool IsKnownOnline => IsOnline && !IsDeviceStatePending && !NeedsPowerStateConfirmation;
        public bool IsKnownOffline => !IsOnline && !IsDeviceStatePending && !NeedsPowerStateConfirmation;
        public bool HasVerifiedPowerState => verifiedPowerState.Length > 0;
        private bool requiresFreshSession;
        internal bool RequiresFreshSession => requiresFreshSession;
        /// <summary>
        /// A new live session needs entry rights, no pending toggle, no loading and no power state
        /// awaiting confirmation.
        /// </summary>
        public bool CanRequestLiveSession => CanEnterSession && !PowerTogglePending && !IsLiveLoading && !NeedsPowerStateConfirmation;
        private bool hasAcceptedLiveSession;
        public bool CanReuseAcceptedStartSession => !IsIOS && (IsStartAccepted || hasAcceptedLiveSession)
            && CanEnterSession && !PowerTogglePending && !IsLiveLoading
            && powerToggleIntent != false && string.IsNullOrWhiteSpace(PowerStateNotice) && !RequiresFreshSession
            && RawLiveViewUri is { IsAbsoluteUri: true } uri && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo);
        /// <summary>
        /// The card action is available when a detached window can be brought back, a new session
        /// can be requested or an accepted one reused.
        /// </summary>
        public bool CanOpenCardAction => CanEnterSession && (IsDetachedViewerOpen || CanRequestLiveSession || CanReuseAcceptedStartSession);
        public string CardPlatformLabel => IsIOS ? "iPhone" : "Android";
        public string CardSecondaryCaption => DeviceNumberBadge + " · " + CardPlatformLabel;
        public string CardRemarkLabel => string.IsNullOrWhiteSpace(DisplayName) || string.Equals(DisplayName, DefaultDisplayName, StringComparison.Ordinal) ? "未设置备注" : DisplayName;
        /// <summary>
        /// Priority order: busy action, expired, unverified intent, unknown state, accepted start,
        /// then the verified state, with the plain online flag last.
        /// </summary>
        public string CardStatusLabel => IsPowerBusy ? (PowerAction switch { "start" or "enter" => "启动中", "stop" => "关闭中", _ => "重启中" })
            : IsVerifiedExpired ? "已过期"
            : HasUnverifiedPowerIntent ? (PowerToggleShowsStop ? "启动中" : "关闭中")
            : HasUnknownPowerState ? "状态未知"
            : IsStartAccepted ? "启动中"
            : verifiedPowerState switch { "online" => "已开机", "offline" => "已关闭",
                "starting" => "开机中", _ => IsOnline ? "在线" : "离线" };
        /// <summary>
        /// A status error wins over an outcome notice; busy, polling and checking suppress detail,
        /// and without entry rights the control caption explains why.
        /// </summary>
        public string CardStatusDetail => PowerStatusError.Length > 0 ? "状态暂未同步"
            : powerOutcomeNotice.Length > 0 ? powerOutcomeNotice
            : IsPowerBusy ? string.Empty
            : IsPowerStatusPolling || IsCheckingPowerState ? string.Empty
            : IsLiveLoading ? "画面连接中"
            : HasUnknownPowerState && !HasUnverifiedPowerIntent ? "状态暂不可用"
            : CanEnterSession ? string.Empty : ControlCaption;
        /// <summary>
        /// Entries are checked top to bottom, so a detached window always shows the return hint
        /// regardless of pending state.
        /// </summary>
        public string CardActionHint => IsDetachedViewerOpen ? "返回窗口"
            : IsCheckingPowerState ? "状态同步中"
            : NeedsPowerStateConfirmation ? "状态暂未同步"
            : IsPendingState ? "正在连接"
            : IsIOS ? "打开窗口" : (IsOnline ? "连接画面，必要时启动云机" : "启动并打开窗口");
        public Visibility CardActionHintVisibility => CardStatusDetail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public string CardPrimaryActionLabel => IsDetachedViewerOpen ? "返回窗口"
            : IsPendingState ? (IsCheckingPowerState ? "正在查询…" : (IsPowerBusy ? PowerActionCaption : "正在连接…"))
            : "打开窗口";
        public Visibility CardPrimaryActionVisibility => IsIOS ? Visibility.Visible : Visibility.Collapsed;
        public bool CanShowExistingWindow => !IsIOS && IsDetachedViewerOpen && CanEnterSession;
        public Visibility CardOpenWindowVisibility => IsIOS || !IsDetachedViewerOpen ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Hidden without entry rights; for Android without a detached window or a reusable
        /// session, it is also hidden during transitions, unknown states or whenever the device is
        /// not known online.
        /// </summary>
        public Visibility WallOpenActionVisibility => !CanEnterSession || (!IsDetachedViewerOpen && !IsIOS && !CanReuseAcceptedStartSession && (IsPowerTransition || HasUnknownPowerState || !IsKnownOnline)) ? Visibility.Collapsed : Visibility.Visible;

        internal void ApplyVerifiedPowerState(string state, bool updateIntent = true)
        {
            // Any other state string is rejected, keeping verifiedPowerState within the four
            // values the labels understand.
            if (state is not ("online" or "offline" or "starting" or "expired"))
                throw new ArgumentOutOfRangeException(nameof(state));
            verifiedPowerState = state; powerStatusError = string.Empty;
            // With updateIntent false a verified observation leaves an already chosen intent in
            // place.
            if (updateIntent)
                powerToggleIntent = state is "online" or "starting";
            isStartAccepted = false;
            // An offline or expired device cannot reuse an earlier session until
            // AcceptFreshSession clears this flag.
            if (state is "offline" or "expired")
            {
                requiresFreshSession = true;
            }
            // Set through the setter, so an expired device also gets a non-empty notice and
            // HasUnknownPowerState becomes true alongside IsVerifiedExpired.
            PowerStateNotice = state == "expired" ? "设备已过期，暂时无法连接。" : string.Empty;
            // "starting" counts as online for the toggle and connection labels.
            IsOnline = state is "online" or "starting";
            if (state == "expired")
            {
                hasAcceptedLiveSession = false;
                TileLiveActive = false;
                RawLiveViewUri = null;
                LiveViewUri = null;
                // Guarded so the lease is only cleared, and LiveSessionRevision only advanced,
                // when a detached window is actually open.
                if (IsDetachedViewerOpen) SetDetachedViewerLease(0);
                LiveStateText = "设备已过期，连接已关闭";
            }
            NotifyPowerState(); OnPropertyChanged(nameof(CanEnterSession));
        }
        internal void SetCheckingPowerState(bool checking) { isCheckingPowerState = checking; NotifyPowerState(); }
        /// <summary>
        /// The target is kept only while polling; stopping the poll clears it so the caption
        /// returns to its default.
        /// </summary>
        internal void SetPowerStatusPolling(bool polling, string target = "") { isPowerStatusPolling = polling; powerStatusTarget = polling ? target : string.Empty; NotifyPowerState(); }
        internal void SetPowerStatusError(string error) { powerStatusError = error; NotifyPowerState(); }
        internal void SetPowerOutcomeNotice(string notice) { powerOutcomeNotice = notice; NotifyWorkspaceState(); }
        internal void SetSessionRequestPending(bool pending) { isSessionRequestPending = pending; NotifyPowerState(); }
        /// <summary>
        /// Records a start intent, drops any verified state and notice, and marks the device online
        /// until a verified state arrives.
        /// </summary>
        internal void MarkStartAccepted() { powerToggleIntent = true; isStartAccepted = true; verifiedPowerState = string.Empty; IsOnline = true; PowerStateNotice = string.Empty; NotifyPowerState(); }
        /// <summary>
        /// Returns early when nothing was accepted so no notifications are raised needlessly.
        /// </summary>
        internal void ClearAcceptedStart() { if (!isStartAccepted) return; isStartAccepted = false; NotifyPowerState(); }

        internal void ExpirePowerObservation()
        {
            // Skipped for iOS and while a power action or session request is running, so an
            // in-flight operation keeps its state.
            if (IsIOS || IsPowerBusy || IsSessionRequestPending) return;
            verifiedPowerState = string.Empty; powerToggleIntent = null;
            // Setting an error with no verified state makes HasUnknownPowerState true, which
            // disables the toggle until an intent or verified state returns.
            powerStatusError = "状态已过期，正在同步"; NotifyPowerState();
        }

        internal void ClearVerifiedPowerState() { verifiedPowerState = string.Empty; NotifyWorkspaceState(); }
        /// <summary>
        /// Marks a newly connected session as reusable and lifts the requirement set by an offline
        /// or expired observation.
        /// </summary>
        internal void AcceptFreshSession() { hasAcceptedLiveSession = true; requiresFreshSession = false; NotifyWorkspaceState(); }
        /// <summary>
        /// Re-raises the card-wide status, visibility and caption properties that depend on power,
        /// session and detached-window state.
        /// </summary>
        private void NotifyWorkspaceState()
        {
            foreach (var property in new[] { nameof(HasUnknownPowerState), nameof(IsStartAccepted),
                nameof(NeedsPowerStateConfirmation), nameof(IsAwaitingPowerStatus), nameof(IsPowerStatusPolling), nameof(IsCardBusy),
                nameof(PowerStatusError), nameof(PowerStatusErrorVisibility), nameof(PowerStatusPollingCaption),
                nameof(CanRefreshPowerStatus), nameof(IsSessionRequestPending), nameof(IsPowerTransition),
                nameof(CardPowerBusyVisibility), nameof(PowerUnavailableVisibility), nameof(IsPendingState), nameof(IsDeviceStatePending),
                nameof(IsPreviewConnecting), nameof(IsCheckingPowerState),
                nameof(IsVerifiedStarting), nameof(IsVerifiedExpired), nameof(IsKnownOnline),
                nameof(IsKnownOffline), nameof(HasVerifiedPowerState), nameof(CanRequestLiveSession), nameof(CanReuseAcceptedStartSession),
                nameof(CanOpenCardAction), nameof(CardPlatformLabel),
                nameof(CardSecondaryCaption), nameof(CardGroupLabel), nameof(CardStatusLabel), nameof(CardStatusDetail),
                nameof(CardPrimaryActionLabel), nameof(CardPrimaryActionVisibility),
                nameof(CanShowExistingWindow), nameof(CardOpenWindowVisibility), nameof(WallOpenActionVisibility), nameof(CardActionHint),
                nameof(CardActionHintVisibility), nameof(ConnectionLabel), nameof(ConnectionBrush),
                nameof(ConnectionForeground), nameof(EnterActionLabel), nameof(ControlCaption), nameof(LiveHintCaption) })
            {
                OnPropertyChanged(property);
            }
        }
    }
}
