#nullable disable
using Microsoft.UI.Xaml.Controls;

namespace calveLor.Views;

// The fields of Views/MainPage.xaml that Connect in MainPage.g.i.cs assigns. For a Page item the
// XAML compiler would generate them; MainPage.xaml is loose XAML loaded at run time, so they are
// kept by hand here, each under its element's x:Name. [Bindable] puts the page in the app's XAML
// type table, which the XAML compiler fills only from compiled XAML, so Frame.Navigate can create it.
[Microsoft.UI.Xaml.Data.Bindable]
public sealed partial class MainPage
{
    private bool _contentLoaded;
    private Page PageRoot;
    private ColumnDefinition SidebarColumn;
    private Border SidebarPanel;
    private Grid WorkspaceFrame;
    private Grid WorkspaceFilterBar;
    private CommandBar SelectionCommands;
    private Border DeviceWallHost;
    private Grid WorkspaceFooter;
    private CheckBox SelectVisibleCheckBox;
    private Button ClearSelectionButton;
    private ScrollViewer ScreenWallScrollViewer;
    private ScrollViewer CardsScrollViewer;
    private ItemsControl ManagementCardsItemsControl;
    private ItemsControl DeviceWallItemsControl;
    private AppBarButton ZoomPanel;
    private StackPanel PreviewToolbar;
    private AppBarButton CommerceMenuButton;
    private Button SidebarExpandButton;
    private Grid WorkspaceSearchFields;
    private StackPanel WorkspaceViewFields;
    private ComboBox WorkspaceFilterCombo;
    private ComboBox WorkspaceModeCombo;
    private ComboBox WorkspaceGroupCombo;
    private TextBox SearchInput;
    private FontIcon SidebarExpandIcon;
    private Border BrandPanel;
    private ScrollViewer SidebarScrollViewer;
    private StackPanel SidebarFooter;
    private StackPanel InlineUpdatePanel;
    private Border AnnouncementPanel;
    private Border AccountPanel;
    private Button CommerceButton;
    private CommandBar SidebarCommands;
    private Button AnnouncementReadButton;
    private TextBlock AnnouncementSummary;
    private TextBlock AnnouncementDate;
    private TextBlock AnnouncementFreshness;
    private TextBlock AnnouncementTitle;
    private Button InlineUpdateButton;
    private TextBlock InlineUpdateDetail;
    private ProgressBar InlineUpdateProgress;
    private TextBlock InlineUpdateLabel;
    private StackPanel SidebarContent;
    private StackPanel DeviceControlsPanel;
    private Expander NetworkDiagnosticsExpander;
    private TextBlock LocalNetworkHint;
    private Border LocalResultPanel;
    private TextBlock LocalIpValue;
    private TextBlock LocalLocationValue;
    private TextBlock LocalIspValue;
    private TextBlock LocalSpeedValue;
    private TextBlock ConnectionModeHint;
    private TextBlock TrafficRateLive;
    private TextBlock ConnectionModeLive;
    private TextBlock ScreenLatencyLive;
    private ItemsControl DeviceGroupItems;
    private TextBlock WorkspaceTitle;
    private Image WorkspaceBrandLogo;
    private Button SidebarCollapseButton;
}
