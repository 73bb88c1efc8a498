// Stand-in for what the XAML compiler generates from the app's .xaml files. The XAML compiler is
// a Windows program, so off Windows calveLor.csproj compiles this file in its place: for App.xaml,
// the App's InitializeComponent and the Program.Main that starts the WinUI application; for each
// window or page, the x:Name fields its code uses and an InitializeComponent that loads its .xaml
// and connects the fields by name, and for LoginPage's x:Bind markup the Bindings object whose
// Update() pushes the bound values. (MainPage has no part here: its connector is the hand-kept
// Views/MainPage.g.i.cs.) Keep it in step with those .xaml files.
#nullable disable
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace calveLor
{
    // App.xaml
    partial class App
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///App.xaml"));
        }
    }

    // The entry point generated from App.xaml: WinUI runs the application on this thread with a
    // dispatcher-queue synchronization context, so awaits in the app return to the UI thread.
    public static class Program
    {
        [System.STAThread]
        static void Main(string[] args)
        {
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Application.Start(_ =>
            {
                var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
        }
    }
}

namespace calveLor.Views
{
    // Views/DeviceViewerWindow.xaml
    partial class DeviceViewerWindow
    {
        private bool _contentLoaded;
        private ScrollViewer ViewerScrollViewer;
        private WebView2 ViewerWebView;
        private Grid ViewerStatusPanel;
        private ProgressRing ViewerProgressRing;
        private TextBlock ViewerStatusTitle;
        private Button RetryViewerButton;

        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///Views/DeviceViewerWindow.xaml"), ComponentResourceLocation.Application);
            var root = (FrameworkElement)Content;
            ViewerScrollViewer = (ScrollViewer)root.FindName(nameof(ViewerScrollViewer));
            ViewerWebView = (WebView2)root.FindName(nameof(ViewerWebView));
            ViewerStatusPanel = (Grid)root.FindName(nameof(ViewerStatusPanel));
            ViewerProgressRing = (ProgressRing)root.FindName(nameof(ViewerProgressRing));
            ViewerStatusTitle = (TextBlock)root.FindName(nameof(ViewerStatusTitle));
            RetryViewerButton = (Button)root.FindName(nameof(RetryViewerButton));
        }
    }

    // Views/LoginPage.xaml
    partial class LoginPage
    {
        private bool _contentLoaded;
        private Grid LoginLayout;
        private VisualStateGroup WindowWidthStates;
        private VisualState CompactLayout;
        private VisualState WideLayout;
        private ScrollViewer LoginScroll;
        private Border LoginFormSurface;
        private Image LoginBrandLogo;
        private ThemeShadow LoginFormShadow;
        private Border LoginShadowReceiver;
        private StackPanel InlineUpdatePanel;
        private Button InlineUpdateButton;
        private TextBlock InlineUpdateDetail;
        private ProgressBar InlineUpdateProgress;
        private TextBlock InlineUpdateLabel;
        private TextBox AccountTextBox;
        private Button LoginButton;
        private ProgressRing LoginProgressRing;
        private TextBlock StatusTextBlock;
        private LoginPage_Bindings Bindings;

        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///Views/LoginPage.xaml"), ComponentResourceLocation.Application);
            var root = (FrameworkElement)Content;
            LoginLayout = (Grid)root.FindName(nameof(LoginLayout));
            WindowWidthStates = (VisualStateGroup)root.FindName(nameof(WindowWidthStates));
            CompactLayout = (VisualState)root.FindName(nameof(CompactLayout));
            WideLayout = (VisualState)root.FindName(nameof(WideLayout));
            LoginScroll = (ScrollViewer)root.FindName(nameof(LoginScroll));
            LoginFormSurface = (Border)root.FindName(nameof(LoginFormSurface));
            LoginBrandLogo = (Image)root.FindName(nameof(LoginBrandLogo));
            LoginFormShadow = (ThemeShadow)root.FindName(nameof(LoginFormShadow));
            LoginShadowReceiver = (Border)root.FindName(nameof(LoginShadowReceiver));
            InlineUpdatePanel = (StackPanel)root.FindName(nameof(InlineUpdatePanel));
            InlineUpdateButton = (Button)root.FindName(nameof(InlineUpdateButton));
            InlineUpdateDetail = (TextBlock)root.FindName(nameof(InlineUpdateDetail));
            InlineUpdateProgress = (ProgressBar)root.FindName(nameof(InlineUpdateProgress));
            InlineUpdateLabel = (TextBlock)root.FindName(nameof(InlineUpdateLabel));
            AccountTextBox = (TextBox)root.FindName(nameof(AccountTextBox));
            LoginButton = (Button)root.FindName(nameof(LoginButton));
            LoginProgressRing = (ProgressRing)root.FindName(nameof(LoginProgressRing));
            StatusTextBlock = (TextBlock)root.FindName(nameof(StatusTextBlock));
            // The handlers the .xaml names.
            InlineUpdateButton.Click += OnInlineUpdateClick;
            AccountTextBox.KeyDown += OnAccountKeyDown;
            LoginButton.Click += OnLoginClick;
            LoginBrandLogo.ImageFailed += OnBrandImageFailed;
            LoginBrandLogo.ImageOpened += OnBrandImageOpened;
            // {x:Bind DisplayVersion} is the first line of the scrolled stack; LoginAccount is
            // bound two-way to the account box, written back on every change.
            var version = (TextBlock)((Panel)LoginScroll.Content).Children[0];
            Bindings = new LoginPage_Bindings(this, version);
            AccountTextBox.TextChanged += (_, _) => LoginAccount = AccountTextBox.Text;
            Bindings.Update();
        }

        private sealed class LoginPage_Bindings
        {
            private readonly LoginPage page;
            private readonly TextBlock version;

            internal LoginPage_Bindings(LoginPage page, TextBlock version)
            {
                this.page = page;
                this.version = version;
            }

            public void Update()
            {
                version.Text = page.DisplayVersion;
                page.AccountTextBox.Text = page.LoginAccount;
            }
        }
    }
}
