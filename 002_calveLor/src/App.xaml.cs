/*
 * Decides at launch which of several startup modes to run, reading flags from both the
 * launch-argument string and the process command line. The modes are an iPhone radar preview, an
 * iPhone dual smoke check, a resize smoke window, a workspace visual preview with an optional
 * offline update fixture, or a normal launch that restores a saved account. OnLaunched sets static
 * mode flags in a fixed order, and ConfigureUpdatePreview depends on the workspace flag already
 * being set. On exit the current MainPage workspace is closed, the update coordinator is disposed
 * and, in ExitWorkspaceSafely, the application quits.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using calveLor.Services;
using calveLor.Views;
using WinRT.Interop;
using Windows.Graphics;

namespace calveLor;

public partial class App : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// The one window the app shows; the preview launchers replace it with their own window.
    /// </summary>
    private Window? window;
    /// <summary>
    /// Created lazily, and only on the normal, non-preview launch path.
    /// </summary>
    private ClientSessionService? clientSessionService;
    /// <summary>
    /// Holds either the real coordinator built lazily by UpdateCoordinator or the offline fixture
    /// set by ConfigureUpdatePreview; disposed when the window closes or in ExitWorkspaceSafely.
    /// </summary>
    private ClientUpdateCoordinator? clientUpdateCoordinator;
    /// <summary>
    /// Stays null unless the ready-file path lies under the temp CalveLorUpdater folder, and while
    /// it is null TraceVisualPreview writes nothing.
    /// </summary>
    private static string? visualPreviewTracePath;

    /// <summary>
    /// When ConfigureUpdatePreview has already set the field, the fixture is returned; otherwise
    /// the real service is wrapped and given ExitWorkspaceSafely as its exit callback.
    /// </summary>
    internal ClientUpdateCoordinator UpdateCoordinator =>
        clientUpdateCoordinator ??= new ClientUpdateCoordinator(
            new ClientUpdateService(),
            WindowsClientVersion.DisplayVersion,
            () => ExitWorkspaceSafely());

    /// <summary>
    /// Static flags set during OnLaunched or ConfigureUpdatePreview, so other code can read the
    /// launch mode without access to the App instance.
    /// </summary>
    internal static bool HasUpdateVisualPreview { get; private set; }
    internal static bool IsLoginUpdateVisualPreview { get; private set; }
    internal static bool IsWorkspaceVisualPreview { get; private set; }
    internal static bool IsIPhoneRadarPreview { get; private set; }
    internal static bool IsIPhoneDualSmoke { get; private set; }

    /// <summary>
    /// Must run after IsWorkspaceVisualPreview is set, because the update fixture is only allowed
    /// inside the workspace preview.
    /// </summary>
    private void ConfigureUpdatePreview(string? arguments)
    {
        var hasPreviewSurface = SplitArguments(arguments ?? string.Empty)
            .Concat(Environment.GetCommandLineArgs())
            .Any(argument => string.Equals(argument, "--update-preview-surface", StringComparison.OrdinalIgnoreCase));
        var hasPreview = SplitArguments(arguments ?? string.Empty)
            .Concat(Environment.GetCommandLineArgs())
            .Any(argument => string.Equals(argument, "--update-preview", StringComparison.OrdinalIgnoreCase));
        // With neither flag present this returns and leaves the coordinator alone; a surface flag
        // given without --update-preview is rejected.
        if (!hasPreview)
        {
            if (hasPreviewSurface)
            {
                throw new ArgumentException("An update-preview surface requires an explicit offline update fixture.");
            }

            return;
        }

        var state = ParseArgument(arguments, "--update-preview");
        // Accepts five state values, with failed and failure treated the same. For example,
        // --ui-preview workspace --update-preview failed passes, but --update-preview failed on
        // its own throws.
        if (!IsWorkspaceVisualPreview || state is not ("available" or "downloading" or "failed" or "failure" or "success"))
        {
            throw new ArgumentException("--update-preview available|downloading|failed|success requires --ui-preview workspace.");
        }

        // If the surface flag is absent, previewSurface has no value, so
        // IsLoginUpdateVisualPreview ends up false and the workspace surface is used.
        var previewSurface = ParseArgument(arguments, "--update-preview-surface");
        if (hasPreviewSurface && previewSurface is not ("workspace" or "login"))
        {
            throw new ArgumentException("Only workspace or login is supported as an offline update-preview surface.");
        }

        IsLoginUpdateVisualPreview = previewSurface == "login";
        HasUpdateVisualPreview = true;
        // The fixture's check step always returns the same required package. Its install step
        // reports 42% progress and then acts by state, and its exit callback only writes a trace,
        // so the preview never quits the app.
        clientUpdateCoordinator = new ClientUpdateCoordinator(
            _ => Task.FromResult(new ClientUpdateInfo
            {
                Version = "v0.1.94-preview-zh-cn",
                DisplayVersion = "v0.1.94 · 离线预览",
                UpdateType = "light",
                IsRequired = true,
                PackageUrl = "https://update-preview.invalid/candidate.zip",
                PackageSha256 = new string('0', 64),
                PackageSize = 100
            }),
            async (_, progress, cancellationToken) =>
            {
                progress.Report(new ClientUpdateProgress { Message = "正在下载更新包 · 离线预览", IsIndeterminate = false, ProgressRatio = 0.42 });
                if (state is "failed" or "failure") throw new IOException("离线预览：网络暂不可用，请重试。");
                if (state == "success") return;
                // For available and downloading the install never finishes on its own; it waits
                // until the token is cancelled.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            },
            () => TraceVisualPreview("update.fixture.ready-no-exit"));
        // Started without awaiting, so launch goes on while the fixture runs and any exception it
        // throws is not observed here.
        _ = StartUpdatePreviewAsync(clientUpdateCoordinator, state);
    }

    private static async Task StartUpdatePreviewAsync(ClientUpdateCoordinator coordinator, string state)
    {
        await coordinator.CheckAsync();
        // The available state only runs the check, leaving an update on offer; every other state
        // goes on into the fixture's install step.
        if (state != "available") await coordinator.InstallAsync();
    }

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The branches are checked in order: radar preview, dual smoke, resize smoke, then the
    /// workspace preview or a normal launch. Each early branch returns before the standard window
    /// is built.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        if (SplitArguments(e.Arguments ?? string.Empty).Concat(Environment.GetCommandLineArgs())
            .Any(argument => string.Equals(argument, "--iphone-radar-preview", StringComparison.OrdinalIgnoreCase)))
        {
            var previewArgument = ParseArgument(e.Arguments, "--iphone-radar-preview");
            // A flag with no following value makes ParseArgument return null, which falls into the
            // throwing case like any value outside 1 to 3.
            var previewNumber = previewArgument switch { "1" => 1, "2" => 2, "3" => 3, _ => throw new ArgumentException("Only --iphone-radar-preview 1, 2 or 3 is supported.") };
            IsIPhoneRadarPreview = true;
            _ = LaunchIPhoneRadarPreviewAsync(previewNumber, ParseArgument(e.Arguments, "--launch-ready-file"));
            return;
        }
        if (SplitArguments(e.Arguments ?? string.Empty).Concat(Environment.GetCommandLineArgs())
            .Any(argument => string.Equals(argument, "--iphone-dual-smoke", StringComparison.OrdinalIgnoreCase)))
        {
            var smokeNumber = ParseArgument(e.Arguments, "--iphone-dual-smoke") switch { "1" => 1, "2" => 2, "3" => 3, _ => throw new ArgumentException("Only --iphone-dual-smoke 1, 2 or 3 is supported.") };
            IsIPhoneDualSmoke = true;
            _ = LaunchIPhoneDualSmokeAsync(smokeNumber, ParseArgument(e.Arguments, "--launch-ready-file"));
            return;
        }
        // Parsed before the presence check, so it may be null when the flag is the last token.
        var resizeSmokeOutput = ParseArgument(e.Arguments, "--resize-smoke");
        if (SplitArguments(e.Arguments ?? string.Empty).Concat(Environment.GetCommandLineArgs())
            .Any(argument => string.Equals(argument, "--resize-smoke", StringComparison.OrdinalIgnoreCase)))
        {
            window = new ResizeSmokeWindow(resizeSmokeOutput);
            window.Activate();
            return;
        }
        var uiPreview = ParseArgument(e.Arguments, "--ui-preview");
        // A present --ui-preview flag whose value is anything other than exactly workspace
        // (ordinal, case-sensitive) throws; with no flag the launch is normal.
        if (SplitArguments(e.Arguments ?? string.Empty).Concat(Environment.GetCommandLineArgs())
            .Any(argument => string.Equals(argument, "--ui-preview", StringComparison.OrdinalIgnoreCase))
            && !string.Equals(uiPreview, "workspace", StringComparison.Ordinal))
        {
            throw new ArgumentException("Only --ui-preview workspace is supported; no account is loaded for an unsupported preview.");
        }
        IsWorkspaceVisualPreview = string.Equals(uiPreview, "workspace", StringComparison.Ordinal);
        var launchReadyFile = ParseArgument(e.Arguments, "--launch-ready-file");
        if (IsWorkspaceVisualPreview && !string.IsNullOrWhiteSpace(launchReadyFile))
        {
            var updaterRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CalveLorUpdater"));
            var requestedPath = Path.GetFullPath(launchReadyFile);
            // The trailing separator keeps a sibling folder such as CalveLorUpdaterX from
            // matching. A path outside the folder only turns tracing off and does not stop the
            // launch.
            if (requestedPath.StartsWith(updaterRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                visualPreviewTracePath = requestedPath + ".trace.txt";
            }
            TraceVisualPreview("App.workspace.begin");
        }
        ConfigureUpdatePreview(e.Arguments);
        if (window == null)
        {
            window = new Window
            {
                Title = IsWorkspaceVisualPreview ? "RalteVel UI PREVIEW · 演示数据 · v0.1.105-preview-zh-cn" : "RalteVel Windows 群控端 v0.1.105-preview-zh-cn"
            };
            // Both Closing and Closed call the close step; it does nothing unless the frame is
            // showing a MainPage.
            window.AppWindow.Closing += (_, _) => CloseCurrentWorkspaceForExit();
            window.Closed += (_, _) => CloseCurrentWorkspaceForExit();
            window.Closed += (_, _) => clientUpdateCoordinator?.Dispose();
        }

        // An existing Frame is reused; only a missing or different content gets a new frame wired
        // to OnNavigationFailed.
        if (window.Content is not Frame rootFrame)
        {
            rootFrame = new Frame();
            rootFrame.NavigationFailed += OnNavigationFailed;
            window.Content = rootFrame;
        }
        // The preview navigates without an account parameter, and shows the login page only for
        // the login update surface.
        if (IsWorkspaceVisualPreview)
        {
            TraceVisualPreview("App.navigate.begin");
            if (IsLoginUpdateVisualPreview)
            {
                rootFrame.Navigate(typeof(LoginPage));
            }
            else
            {
                rootFrame.Navigate(typeof(MainPage));
            }
        }
        else
        {
            clientSessionService ??= new ClientSessionService();
            // A non-blank saved account is passed to MainPage as the navigation parameter;
            // otherwise the user starts at the login page.
            var savedAccount = clientSessionService.GetSavedAccount();
            if (!string.IsNullOrWhiteSpace(savedAccount))
            {
                rootFrame.Navigate(typeof(MainPage), savedAccount);
            }
            else
            {
                rootFrame.Navigate(typeof(LoginPage));
            }
        }
        TraceVisualPreview("App.navigate.end");
        // The preview size comes from --ui-preview-size, while a normal launch always uses
        // 1680x980.
        window.AppWindow.Resize(IsWorkspaceVisualPreview ? ParseVisualPreviewSize(ParseArgument(e.Arguments, "--ui-preview-size")) : new SizeInt32(1680, 980));
        window.Activate();
        TraceVisualPreview("App.window.activated");
        // Written last, after activation, so anything waiting on the marker sees it only once the
        // window is shown.
        TrySignalLaunchReady(launchReadyFile);
    }

    /// <summary>
    /// The launcher receives a callback so it can signal readiness itself. On any failure a small
    /// fallback window replaces it, and the ready marker is not written.
    /// </summary>
    private async Task LaunchIPhoneRadarPreviewAsync(int number, string? readyFile)
    {
        try
        {
            window = await IPhoneRadarPreviewLauncher.CreateAsync(number, () => TrySignalLaunchReady(readyFile));
            window.Activate();
        }
        catch
        {
            window = new Window { Title = "苹果双机 · 界面预览 · 未能启动", Content = new TextBlock { Text = "模拟预览未能启动。未连接任何真实设备。", Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap } };
            window.AppWindow.Resize(new SizeInt32(360, 180));
            window.Activate();
        }
    }

    /// <summary>
    /// Same pattern as the radar preview, using the dual smoke launcher and its own fallback
    /// window.
    /// </summary>
    private async Task LaunchIPhoneDualSmokeAsync(int number, string? readyFile)
    {
        try
        {
            window = await IPhoneDualSmokeLauncher.CreateAsync(number, () => TrySignalLaunchReady(readyFile));
            window.Activate();
        }
        catch
        {
            window = new Window { Title = "苹果双机 · 离线契约检查 · 未能启动", Content = new TextBlock { Text = "离线契约检查未能启动。未连接账号或真实设备。", Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap } };
            window.AppWindow.Resize(new SizeInt32(380, 180));
            window.Activate();
        }
    }

    /// <summary>
    /// Does nothing outside the workspace preview or without a trace path, and ignores write errors
    /// so tracing cannot break the preview.
    /// </summary>
    internal static void TraceVisualPreview(string stage)
    {
        if (!IsWorkspaceVisualPreview || visualPreviewTracePath is null) return;
        try { File.AppendAllText(visualPreviewTracePath, stage + Environment.NewLine); }
        catch { }
    }

    private void CloseCurrentWorkspaceForExit()
    {
        if (window?.Content is Frame { Content: MainPage page })
        {
            page.CloseWorkspaceForExit();
        }
    }

    /// <summary>
    /// The finally block makes sure the coordinator is disposed and the app exits even if closing
    /// the page throws.
    /// </summary>
    internal static void ExitWorkspaceSafely()
    {
        try
        {
            if (Current is App app)
            {
                app.CloseCurrentWorkspaceForExit();
            }
        }
        finally
        {
            if (Current is App app)
            {
                app.clientUpdateCoordinator?.Dispose();
            }
            Current.Exit();
        }
    }

    /// <summary>
    /// Only two sizes are accepted; a missing or empty value gives the 1680x980 default.
    /// </summary>
    private static SizeInt32 ParseVisualPreviewSize(string? value) => value switch
    {
        null or "" or "1680x980" => new SizeInt32(1680, 980),
        "1280x800" => new SizeInt32(1280, 800),
        _ => throw new ArgumentException("Preview size must be 1680x980 or 1280x800.")
    };

    /// <summary>
    /// Turns a failed navigation into an exception that names the page type.
    /// </summary>
    private static void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
    {
        throw new InvalidOperationException($"页面加载失败：{e.SourcePageType.FullName}");
    }

    /// <summary>
    /// Launch arguments are tried first, then the process command line; a blank value found in the
    /// launch string falls through to the command line.
    /// </summary>
    private static string? ParseArgument(string? arguments, string token)
    {
        if (!string.IsNullOrWhiteSpace(arguments))
        {
            var value = FindArgumentValue(SplitArguments(arguments), token);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        var commandLine = Environment.GetCommandLineArgs();
        return FindArgumentValue(commandLine, token);
    }

    /// <summary>
    /// The loop stops one short of the end, so a token in the last position yields null. The first
    /// case-insensitive match wins, and the next element is returned as is, so ["--resize-smoke",
    /// "--ui-preview"] gives "--ui-preview".
    /// </summary>
    private static string? FindArgumentValue(IReadOnlyList<string> parts, string token)
    {
        for (var i = 0; i < parts.Count - 1; i++)
        {
            if (string.Equals(parts[i], token, StringComparison.OrdinalIgnoreCase))
            {
                return parts[i + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the current UTC time in round-trip format to the marker file. It does this only when
    /// the full path lies under the CalveLorUpdater folder in the temp directory. The
    /// separator added to the root means a sibling folder such as CalveLorUpdaterX does not
    /// match. Any I/O error is swallowed so that launch never fails because of the marker.
    /// </summary>
    private static void TrySignalLaunchReady(string? markerPath)
    {
        if (string.IsNullOrWhiteSpace(markerPath)) return;
        try
        {
            var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CalveLorUpdater")) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(markerPath);
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
            // Creates the parent folder first so the marker can be written into a folder that does
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            File.WriteAllText(fullPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch { }
    }

    /// <summary>
    /// Quotes switch quoting on and off and are dropped, and whitespace outside quotes splits
    /// tokens; there are no escapes. For example, --a "b c" d gives ["--a", "b c", "d"], and empty
    /// input gives an empty array.
    /// </summary>
    private static string[] SplitArguments(string arguments)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var ch in arguments)
        {
            if (ch == '"')
            {
                quoted = !quoted;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (current.Length > 0)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(ch);
        }

        if (current.Length > 0)
        {
            result.Add(current.ToString());
        }

        return result.ToArray();
    }
}
