// Stand-in for what the XAML compiler generates from the app's .xaml files. The XAML compiler is
// a Windows program, so off Windows calveLor.csproj compiles this file in its place: for each
// window or page it declares the x:Name fields of its .xaml and an InitializeComponent that loads
// that .xaml and connects the fields by name. Keep it in step with those .xaml files.
#nullable disable
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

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
}
