#pragma warning disable CS0105
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.CompilerServices;
using WinRT;
#pragma warning restore CS0105

namespace calveLor.Views
{
    public sealed partial class MainPage : 
        global::Microsoft.UI.Xaml.Controls.Page, 
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private static readonly global::System.Lazy<global::Windows.UI.ViewManagement.AccessibilitySettings>
            previewAccessibilitySettings = new(() => new global::Windows.UI.ViewManagement.AccessibilitySettings());
        private static readonly global::Microsoft.UI.Xaml.Media.SolidColorBrush NetOkBrush =
            new(global::Windows.UI.Color.FromArgb(255, 33, 132, 91));
        private static readonly global::Microsoft.UI.Xaml.Media.SolidColorBrush NetErrBrush =
            new(global::Windows.UI.Color.FromArgb(255, 190, 62, 74));
        private static readonly global::Microsoft.UI.Xaml.Media.SolidColorBrush NetMutedBrush =
            new(global::Windows.UI.Color.FromArgb(255, 83, 101, 126));

        private global::System.Threading.Tasks.Task<global::Microsoft.Web.WebView2.Core.CoreWebView2Environment>
            GetSharedWebViewEnvironmentAsync()
        {
            return sharedWebViewEnvironmentTask ?? (sharedWebViewEnvironmentTask = CreateSharedWebViewEnvironmentAsync());
        }

        private static async global::System.Threading.Tasks.Task<global::Microsoft.Web.WebView2.Core.CoreWebView2Environment>
            CreateSharedWebViewEnvironmentAsync()
        {
            string userData = global::System.IO.Path.Combine(
                global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData),
                "ralteVel", "WebView2Desktop");
            return await global::Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateWithOptionsAsync(
                null, userData, new global::Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions());
        }

        internal static bool IsHiddenThemeButton(global::Microsoft.UI.Xaml.Controls.Button button)
        {
            return button.Opacity == 0 && !button.IsHitTestVisible;
        }

        internal static global::Microsoft.UI.Xaml.Media.Brush ThemeBrush(string key)
        {
            return (global::Microsoft.UI.Xaml.Media.Brush)global::Microsoft.UI.Xaml.Application.Current.Resources[key];
        }

        internal static global::Microsoft.UI.Xaml.Controls.TextBlock MutedText(string value, double size = 13)
        {
            return new global::Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = value,
                FontSize = size,
                TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap,
                Foreground = ThemeBrush("SecondaryTextBrush")
            };
        }

        internal static bool IsInvisibleGlyphLigature(global::Microsoft.UI.Xaml.Controls.TextBlock text)
        {
            global::Microsoft.UI.Xaml.DependencyObject current = global::Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(text);
            while (current is not null)
            {
                if (current is global::Microsoft.UI.Xaml.Controls.IconElement)
                {
                    return true;
                }
                if (current is global::Microsoft.UI.Xaml.Controls.Button)
                {
                    return false;
                }
                current = global::Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            // Call LoadComponent on ms-appx:///Views/MainPage.xaml
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/MainPage.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 1:
                this.PageRoot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Page>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.PageRoot).Unloaded += this.OnCommerceUnloaded;
                break;
            case 3:
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyout)target).Opening += this.OnDeviceContextFlyoutOpening;
                break;
            case 4:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += this.OnDeviceMenuOpenClick;
                break;
            case 5:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += this.OnDeviceMenuDetachedClick;
                break;
            case 6:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += this.OnDeviceMenuRemarkClick;
                break;
            case 7:
                ((global::Microsoft.UI.Xaml.Controls.Grid)target).Tapped += this.OnCardBarTapped;
                break;
            case 8:
                global::Microsoft.UI.Xaml.Controls.Button element8 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element8).Click += this.OnOpenDetachedViewerClick;
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element8).Tapped += this.OnCardActionTapped;
                break;
            case 9:
                global::Microsoft.UI.Xaml.Controls.Button element9 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element9).Click += this.OnDeviceMoreClick;
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element9).Tapped += this.OnCardActionTapped;
                break;
            case 10:
                global::Microsoft.UI.Xaml.Controls.Button element10 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element10).Click += this.OnStartDeviceClick;
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element10).Tapped += this.OnCardActionTapped;
                break;
            case 11:
                global::Microsoft.UI.Xaml.Controls.Button element11 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element11).Click += this.OnStopDeviceClick;
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element11).Tapped += this.OnCardActionTapped;
                break;
            case 12:
                global::Microsoft.UI.Xaml.Controls.WebView2 element12 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.WebView2>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)element12).Loaded += this.OnDeviceWebViewLoaded;
                ((global::Microsoft.UI.Xaml.FrameworkElement)element12).DataContextChanged += this.OnDeviceWebViewDataContextChanged;
                ((global::Microsoft.UI.Xaml.FrameworkElement)element12).Unloaded += this.OnDeviceWebViewUnloaded;
                element12.NavigationStarting += this.OnDeviceWebViewNavigationStarting;
                element12.NavigationCompleted += this.OnDeviceWebViewNavigationCompleted;
                break;
            case 13:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnWallPrimaryClick;
                break;
            case 14:
                ((global::Microsoft.UI.Xaml.Controls.Border)target).DoubleTapped += this.OnManagementCardDoubleTapped;
                break;
            case 15:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnCheckDeviceLineQualityClick;
                break;
            case 16:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnManagementCardWindowClick;
                break;
            case 17:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnDeviceMoreClick;
                break;
            case 18:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnManagementCardOpenClick;
                break;
            case 19:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnStartDeviceClick;
                break;
            case 20:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnStopDeviceClick;
                break;
            case 21:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnCopyDeviceIdClick;
                break;
            case 22:
                global::Microsoft.UI.Xaml.Controls.Grid element22 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.UIElement)element22).PointerEntered += this.OnCardTitlePointerEntered;
                ((global::Microsoft.UI.Xaml.UIElement)element22).PointerExited += this.OnCardTitlePointerExited;
                ((global::Microsoft.UI.Xaml.FrameworkElement)element22).Loaded += this.OnCardTitleLoaded;
                ((global::Microsoft.UI.Xaml.FrameworkElement)element22).DataContextChanged += this.OnCardTitleDataContextChanged;
                break;
            case 23:
                global::Microsoft.UI.Xaml.Controls.Button element23 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element23).Click += this.OnEditDeviceRemarkClick;
                ((global::Microsoft.UI.Xaml.UIElement)element23).GotFocus += this.OnCardTitleEditFocusChanged;
                ((global::Microsoft.UI.Xaml.UIElement)element23).LostFocus += this.OnCardTitleEditFocusChanged;
                break;
            case 24:
                this.SidebarColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 25:
                this.SidebarPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 26:
                this.WorkspaceFrame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 27:
                this.WorkspaceFilterBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.WorkspaceFilterBar).SizeChanged += this.OnWorkspaceFilterBarSizeChanged;
                break;
            case 28:
                this.SelectionCommands = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CommandBar>(target);
                break;
            case 29:
                this.DeviceWallHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.DeviceWallHost).SizeChanged += this.OnDeviceWallHostSizeChanged;
                break;
            case 30:
                this.WorkspaceFooter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 31:
                this.SelectVisibleCheckBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                break;
            case 32:
                this.ClearSelectionButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ClearSelectionButton).Click += this.OnClearSelectionClick;
                break;
            case 33:
                this.ScreenWallScrollViewer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 34:
                this.CardsScrollViewer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 35:
                this.ManagementCardsItemsControl = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 36:
                this.DeviceWallItemsControl = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 37:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnStartSelectionClick;
                break;
            case 38:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnStopSelectionClick;
                break;
            case 39:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnShowSelectionWindowsClick;
                break;
            case 40:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnBatchManageClick;
                break;
            case 41:
                this.ZoomPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>(target);
                break;
            case 42:
                this.PreviewToolbar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 43:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnCreateGroupClick;
                break;
            case 44:
                this.CommerceMenuButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CommerceMenuButton).Click += this.OnCommerceClick;
                break;
            case 45:
                this.SidebarExpandButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SidebarExpandButton).Click += this.OnSidebarToggleClick;
                break;
            case 46:
                this.WorkspaceSearchFields = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 47:
                this.WorkspaceViewFields = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 48:
                this.WorkspaceFilterCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.WorkspaceFilterCombo).Loaded += this.OnWorkspaceSelectorLoaded;
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.WorkspaceFilterCombo).DataContextChanged += this.OnWorkspaceSelectorDataContextChanged;
                break;
            case 49:
                this.WorkspaceModeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.WorkspaceModeCombo).Loaded += this.OnWorkspaceSelectorLoaded;
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.WorkspaceModeCombo).DataContextChanged += this.OnWorkspaceSelectorDataContextChanged;
                break;
            case 51:
                this.WorkspaceGroupCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.WorkspaceGroupCombo).Loaded += this.OnWorkspaceSelectorLoaded;
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.WorkspaceGroupCombo).DataContextChanged += this.OnWorkspaceSelectorDataContextChanged;
                break;
            case 52:
                this.SearchInput = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 54:
                this.SidebarExpandIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 55:
                this.BrandPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 56:
                this.SidebarScrollViewer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 57:
                this.SidebarFooter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 58:
                this.InlineUpdatePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 59:
                this.AnnouncementPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 60:
                this.AccountPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 61:
                this.CommerceButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CommerceButton).Click += this.OnCommerceClick;
                break;
            case 62:
                this.SidebarCommands = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CommandBar>(target);
                break;
            case 63:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnSidebarHelpClick;
                break;
            case 64:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnNetworkCheckClick;
                break;
            case 65:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnLogoutClick;
                break;
            case 66:
                this.AnnouncementReadButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AnnouncementReadButton).Click += this.OnReadAnnouncementClick;
                break;
            case 67:
                this.AnnouncementSummary = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 68:
                this.AnnouncementDate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 69:
                this.AnnouncementFreshness = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 70:
                this.AnnouncementTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 71:
                this.InlineUpdateButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.InlineUpdateButton).Click += this.OnInlineUpdateClick;
                break;
            case 72:
                this.InlineUpdateDetail = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 73:
                this.InlineUpdateProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 74:
                this.InlineUpdateLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 75:
                this.SidebarContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 76:
                this.DeviceControlsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 77:
                this.NetworkDiagnosticsExpander = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                break;
            case 78:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnDetectLocalNetworkClick;
                break;
            case 79:
                this.LocalNetworkHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 80:
                this.LocalResultPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 81:
                this.LocalIpValue = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 82:
                this.LocalLocationValue = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 83:
                this.LocalIspValue = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 84:
                this.LocalSpeedValue = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 85:
                this.ConnectionModeHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 86:
                this.TrafficRateLive = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 87:
                this.ConnectionModeLive = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 88:
                this.ScreenLatencyLive = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 89:
                this.DeviceGroupItems = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 90:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnDeviceGroupButtonClick;
                break;
            case 91:
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyout)target).Opening += this.OnGroupContextFlyoutOpening;
                break;
            case 92:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += this.OnDeleteGroupClick;
                break;
            case 93:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)target).Click += this.OnCreateGroupClick;
                break;
            case 94:
                this.WorkspaceTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 95:
                this.WorkspaceBrandLogo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                this.WorkspaceBrandLogo.ImageOpened += this.OnBrandImageOpened;
                this.WorkspaceBrandLogo.ImageFailed += this.OnBrandImageFailed;
                break;
            case 96:
                this.SidebarCollapseButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SidebarCollapseButton).Click += this.OnSidebarToggleClick;
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            switch(connectionId)
            {
            default:
                break;
            }
            return returnValue;
        }
        private sealed partial class SelectionFixtureTransport : global::System.Net.Http.HttpMessageHandler
        {
            private global::System.Threading.Tasks.TaskCompletionSource<global::System.Net.Http.HttpResponseMessage> pendingLineQuality;

            public int Requests { get; private set; }
            public int ForbiddenRequests { get; private set; }
            public int LineQualityRequests { get; private set; }
            public int CancelledLineQualityRequests { get; private set; }
        }
    }
}
