/*
 * Runs offline UI checks for the main page and writes their results as indented JSON reports.
 * Static helpers pick a ComboBox item through UI Automation patterns, then wait for layout to
 * settle and verify the selection. Two preview routines run only when the workspace visual preview
 * flag is set and their command-line report path sits in a ui-preview-* folder under a dedicated
 * temp root. The sidebar routine scrolls, forces the native scrollbar into its expanded state on
 * every rendered frame, and measures geometry. The zoom routine opens the zoom flyout and inspects
 * its slider. Both routines coordinate by polling for ".start" and ".captured" marker files that
 * this code does not create itself.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Streams;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace calveLor.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Chains automation patterns: it expands the selector, waits for the item container, and
        /// maps it to its data peer. It confirms that peer is one of the selector's children,
        /// selects it, collapses the selector, and then verifies SelectedItem. Every failed check
        /// throws InvalidOperationException, and a container that never loads throws
        /// TimeoutException.
        /// </summary>
        private static async Task SelectNativeComboItemAsync(ComboBox combo, object? item)
        {
            // 隔离夹具显式打开 native 选择器，并从自动化语义树选择目标项。
            var peer = FrameworkElementAutomationPeer.CreatePeerForElement(combo);
            // A null peer, a disabled combo or an offscreen combo all fail here, before the
            // dropdown is touched.
            RequireSelectionCheck(combo.IsEnabled && peer is not null && !peer.IsOffscreen(), "Native selector is not interactable.");
            var expand = peer!.GetPattern(PatternInterface.ExpandCollapse) as IExpandCollapseProvider
                ?? throw new InvalidOperationException("Native expand provider is missing.");
            expand.Expand();
            // Containers are realized only after the dropdown opens, so this polls until one
            // exists and has loaded; it gives up after five seconds.
            await WaitSelectionCheckAsync(() => combo.ContainerFromItem(item) is ComboBoxItem { IsLoaded: true });
            var container = combo.ContainerFromItem(item) as ComboBoxItem;
            // Children are read after expansion so the list includes the realized item peers.
            var selectorChildren = peer.GetChildren();
            var containerPeer = FrameworkElementAutomationPeer.CreatePeerForElement(container!)
                ?? throw new InvalidOperationException("Native selection container peer is missing.");
            var itemPeer = containerPeer.EventsSource
                ?? throw new InvalidOperationException("Native selection data peer is missing.");
            // This rejects a data peer that resolves to some other control's item rather than to
            // this selector.
            RequireSelectionCheck(selectorChildren.Any(child => Equals(child, itemPeer)), "Native selection data peer does not belong to this selector.");
            var select = itemPeer.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider
                ?? throw new InvalidOperationException("Native selection provider is missing.");
            select.Select();
            // The dropdown is collapsed before settling so the final check sees the closed state.
            expand.Collapse();
            await SettleSelectionCheckAsync(combo);
            // ReferenceEquals means an item that is only value-equal to the requested one does not
            // pass.
            RequireSelectionCheck(ReferenceEquals(combo.SelectedItem, item), "Native selector did not select the requested item.");
        }

        /// <summary>
        /// Runs two layout passes around a 100 ms delay so that asynchronous template and selection
        /// updates land before state is read.
        /// </summary>
        private static async Task SettleSelectionCheckAsync(FrameworkElement element)
        {
            element.UpdateLayout();
            await Task.Delay(100);
            element.UpdateLayout();
        }

        /// <summary>
        /// Checks the condition before each 25 ms wait and fails once five seconds have passed. For
        /// example, if the condition becomes true at 60 ms, the check at about 75 ms sees it after
        /// three delays. A condition that is already true returns without any delay.
        /// </summary>
        private static async Task WaitSelectionCheckAsync(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.UtcNow >= deadline) throw new TimeoutException("Native selection fixture did not settle.");
                await Task.Delay(25);
            }
        }

        /// <summary>
        /// Lazily yields a pre-order depth-first walk of the visual tree: each child comes before
        /// its own descendants, and the root itself is excluded.
        /// </summary>
        private static IEnumerable<DependencyObject> SelectionDescendants(DependencyObject root)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = VisualTreeHelper.GetChild(root, index);
                yield return child;
                foreach (var descendant in SelectionDescendants(child)) yield return descendant;
            }
        }

        private static void RequireSelectionCheck(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
        /// <summary>
        /// Returns silently, writing no report, unless preview mode is on and both flags are
        /// present with values and the report path is not blank.
        /// </summary>
        private async Task RunSidebarScrollPreviewAsync()
        {
            if (!App.IsWorkspaceVisualPreview) return;
            var arguments = Environment.GetCommandLineArgs();
            var flagIndex = Array.IndexOf(arguments, "--ui-preview-sidebar");
            if (flagIndex < 0 || flagIndex + 1 >= arguments.Length) return;
            var position = arguments[flagIndex + 1];
            var reportIndex = Array.IndexOf(arguments, "--ui-preview-sidebar-report");
            if (reportIndex < 0 || reportIndex + 1 >= arguments.Length || string.IsNullOrWhiteSpace(arguments[reportIndex + 1])) return;

            // 报告只写入专用 temp 根下的 ui-preview-* 目录。
            var dedicatedRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CalveLorUpdater")) + Path.DirectorySeparatorChar;
            var reportPath = Path.GetFullPath(arguments[reportIndex + 1]);
            if (!reportPath.StartsWith(dedicatedRoot, StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(Path.GetDirectoryName(reportPath))!.StartsWith("ui-preview-", StringComparison.Ordinal))
                return;
            // Declared outside the try so that finally can always unsubscribe it.
            EventHandler<object>? keepExpandedForCapture = null;
            try
            {
                // Throwing inside the try turns an unknown position into a failed report instead
                // of an unhandled error.
                if (position is not ("top" or "middle" or "bottom")) throw new InvalidOperationException("Unknown sidebar preview position.");
                var loadDeadline = DateTime.UtcNow.AddSeconds(10);
                while ((!IsLoaded || SidebarScrollViewer.ActualHeight < 100) && DateTime.UtcNow < loadDeadline) await Task.Delay(50);
                // After up to ten seconds of 50 ms polls, this final check decides; a height under
                // 100 counts as no layout.
                if (!IsLoaded || SidebarScrollViewer.ActualHeight < 100) throw new InvalidOperationException("Sidebar did not produce a native layout.");
                UpdateLayout();
                // 等待 native 布局稳定后再读取外观，避免把瞬时状态误当成最终行为。
                await Task.Delay(700);
                // Exactly one vertically scrollable ScrollViewer may be found under SidebarPanel,
                // and it must be SidebarScrollViewer itself.
                var owners = PreviewVisualTree(SidebarPanel).OfType<ScrollViewer>()
                    .Where(viewer => viewer.VerticalScrollMode != ScrollMode.Disabled && viewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled).ToArray();
                if (owners.Length != 1 || !ReferenceEquals(owners[0], SidebarScrollViewer)) throw new InvalidOperationException($"Expected one sidebar vertical scroll owner, found {owners.Length}.");
                // Below 40 px of scroll range the three positions would sit too close together to
                // tell apart.
                if (SidebarScrollViewer.ScrollableHeight < 40) throw new InvalidOperationException("Sidebar fixture is too short to test top/middle/bottom scrolling.");

                // With ScrollableHeight 600, middle targets 300, bottom targets 600 and top
                // targets 0.
                var expectedOffset = position switch { "middle" => SidebarScrollViewer.ScrollableHeight / 2, "bottom" => SidebarScrollViewer.ScrollableHeight, _ => 0.0 };
                // Animation is disabled so the offset applies directly; the 250 ms wait and layout
                // pass then let it take effect.
                SidebarScrollViewer.ChangeView(null, expectedOffset, null, true);
                await Task.Delay(250);
                UpdateLayout();
                // Single throws if the scroll viewer yields no vertical ScrollBar or yields more
                // than one.
                var bar = PreviewVisualTree(SidebarScrollViewer).OfType<ScrollBar>().Single(element => element.Orientation == Orientation.Vertical);
                bar.ApplyTemplate();
                // After ApplyTemplate, the bar's first visual child is the template root, which
                // holds its visual state groups.
                var template = VisualTreeHelper.GetChild(bar, 0) as FrameworkElement
                    ?? throw new InvalidOperationException("Native scrollbar template root is unavailable.");
                // Finds the one group that defines ExpandedWithoutAnimation; Single throws if no
                // group or several groups do.
                var expansionGroup = VisualStateManager.GetVisualStateGroups(template).Single(group => group.States.Any(state => state.Name == "ExpandedWithoutAnimation"));
                var nativeExpansion = expansionGroup.States.Single(state => state.Name == "ExpandedWithoutAnimation");
                if (nativeExpansion.Storyboard is null) throw new InvalidOperationException("Native scrollbar expansion storyboard is unavailable.");
                // Kept only so the report can show the state before and after forcing expansion.
                var expansionStateBefore = expansionGroup.CurrentState?.Name;
                // GoToState returns false when the scroll viewer lacks this state, and that result
                // feeds passed.
                var mouseState = VisualStateManager.GoToState(SidebarScrollViewer, "MouseIndicatorFull", false);
                bar.IndicatorMode = ScrollingIndicatorMode.MouseIndicator;
                var thumb = PreviewVisualTree(bar).OfType<FrameworkElement>().Single(element => element.Name == "VerticalThumb");
                var expandDeadline = DateTime.UtcNow.AddSeconds(3);
                var expansionAttempts = 0;
                var stableExpandedSamples = 0;
                var expandedState = expansionGroup.CurrentState?.Name == "ExpandedWithoutAnimation";
                Exception? expansionError = null;
                // WinUI 的原生滚动条动画由 Rendering 时钟推进；保持原生展开状态，
                // 等待 CurrentState 和 ActualWidth/Opacity 连续三次采样稳定，然后才采集截图。
                void HoldNativeExpansion()
                {
                    // Counts every attempt from both the Rendering handler and the sampling loop;
                    // the total is reported as expansionAttempts.
                    expansionAttempts++;
                    // True only when the transition succeeds and the group then reports the
                    // expanded state as current.
                    expandedState = VisualStateManager.GoToState(bar, nativeExpansion.Name, false)
                        && expansionGroup.CurrentState?.Name == "ExpandedWithoutAnimation";
                }
                // Catches errors so the per-frame callback never throws; the latest error is kept
                // until a later frame succeeds, and the loop rethrows it on its next sample.
                keepExpandedForCapture = (_, _) =>
                {
                    try
                    {
                        HoldNativeExpansion();
                        expansionError = null;
                    }
                    catch (Exception error) { expansionError = error; }
                };
                // Stays subscribed until finally, so expansion is re-applied on every frame during
                // sampling and through the capture wait.
                Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += keepExpandedForCapture;
                // The counter resets to zero on any failing sample, so three consecutive good
                // samples are needed. For example, pass, fail, pass, pass, pass gives 1, 0, 1, 2,
                // 3. If the three-second deadline expires first, passed comes out false.
                while (stableExpandedSamples < 3 && DateTime.UtcNow < expandDeadline)
                {
                    HoldNativeExpansion();
                    await Task.Delay(50);
                    UpdateLayout();
                    if (expansionError is not null) throw expansionError;
                    // A sample counts only if the thumb spans the bar's width within half a pixel
                    // and is at least 80% opaque.
                    stableExpandedSamples = expansionGroup.CurrentState?.Name == "ExpandedWithoutAnimation"
                        && thumb.ActualWidth >= bar.ActualWidth - .5 && PreviewEffectiveOpacity(thumb) >= .8
                        ? stableExpandedSamples + 1 : 0;
                }
                // All rectangles share page coordinates, so they can be compared across elements.
                var bounds = BoundsInPage(SidebarScrollViewer);
                var content = BoundsInPage(SidebarContent);
                var scrollbar = BoundsInPage(bar);
                var thumbBounds = BoundsInPage(thumb);
                var footer = BoundsInPage(SidebarFooter);
                var groupItems = BoundsInPage(DeviceGroupItems);
                var groups = PreviewVisualTree(DeviceGroupItems).OfType<Button>()
                    .Where(button => button.DataContext is VisualPreviewGroup)
                    .Select(button => (label: ((VisualPreviewGroup)button.DataContext).Label, bounds: BoundsInPage(button))).ToArray();
                // The fixture must show 30 groups ending with the expected label, and the items
                // must be taller than the viewport so scrolling is required. Every button must
                // have a nonzero size and sit no further left than the items panel.
                var allGroupsPresent = groups.Length == 30 && groups[^1].label == "演示分组 30" && groupItems.Height > bounds.Height
                    && groups.All(item => item.bounds.Width > 0 && item.bounds.Height > 0 && item.bounds.X >= groupItems.X - .5);
                // The last group must lie within the viewport with 1 px of slack; this is required
                // only for the bottom position.
                var lastGroupReachable = groups.Length > 0 && groups[^1].bounds.Y >= bounds.Y - 1 && groups[^1].bounds.Bottom <= bounds.Bottom + 1;
                // Labels must be distinct, and every button must sit between the content's left
                // edge and the scrollbar's left edge.
                var selectedGroupMarkerAligned = groups.Length == 30 && groups.Select(item => item.label).Distinct().Count() == 30
                    && groups.All(item => item.bounds.X >= content.X - .5 && item.bounds.Right <= scrollbar.X + .5);
                var visualOpacity = PreviewEffectiveOpacity(thumb);
                // A negative gap means the content runs under the scrollbar; only -0.5 px is
                // tolerated.
                var contentGap = scrollbar.X - content.Right;
                var footerGap = footer.Y - bounds.Bottom;
                // The actual offset must land within 1 px of the target.
                var offsetError = Math.Abs(SidebarScrollViewer.VerticalOffset - expectedOffset);
                var passed = mouseState && expandedState && stableExpandedSamples >= 3
                    && visualOpacity >= .8
                    && thumbBounds.Width >= 5 && thumbBounds.Width >= scrollbar.Width - .5 && thumbBounds.Height > 10
                    && bar.Visibility == Visibility.Visible
                    && contentGap >= -.5 && scrollbar.Bottom <= footer.Y + .5 && footerGap >= 0 && offsetError <= 1
                    && scrollbar.X >= bounds.X && scrollbar.Right <= bounds.Right + 1
                    && allGroupsPresent && selectedGroupMarkerAligned && (position != "bottom" || lastGroupReachable);
                // The full report is written whether or not the checks pass; reason is set only on
                // failure. XamlRoot is assumed to exist once the page has loaded.
                WritePreviewReport(reportPath, new
                {
                    passed, position, note = "offline ChangeView with native expanded mouse scrollbar; not physical input",
                    ownerNames = owners.Select(viewer => viewer.Name).ToArray(),
                    viewport = bounds,
                    content, scrollbar, thumb = thumbBounds, footer, deviceGroupItems = groupItems,
                    groups = groups.Select(item => new { label = item.label, bounds = item.bounds }).ToArray(),
                    allGroupsPresent, lastGroupReachable,
                    selectedGroupMarkerAligned,
                    verticalOffset = SidebarScrollViewer.VerticalOffset, expectedOffset,
                    scrollableHeight = SidebarScrollViewer.ScrollableHeight, extentHeight = SidebarScrollViewer.ExtentHeight, viewportHeight = SidebarScrollViewer.ViewportHeight,
                    contentGap, footerGap, effectiveOpacity = visualOpacity,
                    mouseState, expandedState, expansionStateBefore, expansionStateAfter = expansionGroup.CurrentState?.Name,
                    expansionAttempts, stableExpandedSamples, indicatorMode = bar.IndicatorMode.ToString(),
                    fileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, "Microsoft.ui.xaml.dll")).FileVersion,
                    rasterizationScale = XamlRoot!.RasterizationScale,
                    reason = passed ? null : "Sidebar native geometry, expanded scrollbar, or end reachability failed.",
                });
                // Holds the expanded state until the ".captured" marker appears, waiting at most
                // ten seconds; a timeout is not treated as an error.
                var captureDeadline = DateTime.UtcNow.AddSeconds(10); while (!File.Exists(reportPath + ".captured") && DateTime.UtcNow < captureDeadline) await Task.Delay(50);
            }
            catch (Exception error)
            {
                // Any exception, including a rethrown expansion error, produces a minimal failed
                // report at the same path.
                WritePreviewReport(reportPath, new { passed = false, position, reason = error.ToString() });
            }
            finally
            {
                // Stops the per-frame state forcing once capture is over or has failed.
                if (keepExpandedForCapture is not null) Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= keepExpandedForCapture;
            }
        }

        /// <summary>以 UTF-8 写入 native 证据。</summary>
        private static void WritePreviewReport(string reportPath, object evidence)
        {
            // Writing to a ".pending" file and then moving it over the target means the report
            // name appears only after the JSON has been fully written.
            var pending = reportPath + ".pending";
            File.WriteAllText(pending, JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(pending, reportPath, overwrite: true);
        }

        /// <summary>
        /// Waits for the ".start" marker, checks the fixture, opens the flyout, and measures the
        /// slider through its automation peer. It writes a report, then waits for ".captured",
        /// hides the flyout, and writes a separate ".closed" report.
        /// </summary>
        private async Task RunZoomFlyoutPreviewAsync()
        {
            if (!App.IsWorkspaceVisualPreview) return;
            var arguments = Environment.GetCommandLineArgs();
            var zoomReportIndex = Array.IndexOf(arguments, "--ui-preview-zoom-report");
            if (zoomReportIndex < 0 || zoomReportIndex + 1 >= arguments.Length) return;
            var reportPath = Path.GetFullPath(arguments[zoomReportIndex + 1]);
            var dedicatedRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CalveLorUpdater")) + Path.DirectorySeparatorChar;
            if (!reportPath.StartsWith(dedicatedRoot, StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(Path.GetDirectoryName(reportPath))!.StartsWith("ui-preview-", StringComparison.Ordinal))
                return;
            FlyoutBase? flyout = null;
            try
            {
                // 在展开 Flyout 前等待基线截图确认。
                var startDeadline = DateTime.UtcNow.AddSeconds(30);
                while (!File.Exists(reportPath + ".start") && DateTime.UtcNow < startDeadline) await Task.Delay(50);
                if (!File.Exists(reportPath + ".start")) throw new InvalidOperationException("Baseline screenshot acknowledgement was not received.");
                // The page must be in non-interactive screen-wall mode with ZoomPanel visible, so
                // that no real input can move the zoom value.
                if (DataContext is not VisualPreviewWorkspace workspace || !workspace.IsScreenWallMode
                    || ZoomPanel.Visibility != Visibility.Visible || IsHitTestVisible)
                    throw new InvalidOperationException("Zoom probe requires the isolated non-interactive screen-wall fixture.");
                // Captured before opening so the report can show that showing the flyout left the
                // bound value alone.
                var initialZoom = workspace.ZoomPercent;
                // 只读取 AppBarButton.Flyout 并经 WinUI 自身展开。
                flyout = ZoomPanel.Flyout ?? throw new InvalidOperationException("Zoom action has no native flyout.");
                flyout.ShowAt(ZoomPanel);
                await Task.Delay(400);
                // Single throws unless exactly one Slider is found under PreviewToolbar.
                var slider = PreviewVisualTree(PreviewToolbar).OfType<Slider>().Single();
                var peer = FrameworkElementAutomationPeer.CreatePeerForElement(slider)
                    ?? throw new InvalidOperationException("Native zoom slider has no automation peer.");
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while ((!slider.IsLoaded || slider.ActualWidth < 100 || peer.IsOffscreen()) && DateTime.UtcNow < deadline) await Task.Delay(50);
                // The rectangle comes from the automation peer and is read after up to five
                // seconds of waiting for the slider to load, widen and come on screen.
                var bounds = peer.GetBoundingRectangle();
                // Uses exact equality: the range must be 20 to 150, and both the slider and the
                // workspace must still hold the initial zoom.
                var passed = slider.IsLoaded && !peer.IsOffscreen() && bounds.Width >= 100 && bounds.Height >= 20
                    && slider.Minimum == 20 && slider.Maximum == 150 && slider.Value == initialZoom && workspace.ZoomPercent == initialZoom;
                WritePreviewReport(reportPath, new
                {
                    passed, note = "offline native Flyout.ShowAt; not physical input",
                    name = peer.GetName(), offscreen = peer.IsOffscreen(),
                    x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height,
                    minimum = slider.Minimum, maximum = slider.Maximum, value = slider.Value, initialZoom,
                    rootHitTestVisible = IsHitTestVisible, reason = passed ? null : "Native zoom flyout slider is absent, clipped or changed its bound fixture value.",
                });
                // Keeps the flyout open for up to ten seconds while waiting for the capture
                // marker.
                var captureDeadline = DateTime.UtcNow.AddSeconds(10);
                while (!File.Exists(reportPath + ".captured") && DateTime.UtcNow < captureDeadline) await Task.Delay(50);
                // The 250 ms pause lets the flyout close before the closed state is sampled.
                flyout.Hide();
                await Task.Delay(250);
                // 收起后再独立采样。
                WritePreviewReport(reportPath + ".closed", new
                {
                    passed = workspace.ZoomPercent == initialZoom && (!slider.IsLoaded || peer.IsOffscreen()),
                    zoomStable = workspace.ZoomPercent == initialZoom,
                    inactiveOrDetached = !slider.IsLoaded || peer.IsOffscreen(),
                });
            }
            catch (Exception error)
            {
                // Failures overwrite the main report path with a minimal result.
                WritePreviewReport(reportPath, new { passed = false, reason = error.ToString() });
            }
            finally
            {
                // The null-conditional skips the call when the flyout was never obtained, such as
                // after a start-marker timeout.
                flyout?.Hide();
            }
        }

    }
}
