/*
 * Runs a read-only visual probe of the workspace preview fixture and writes the findings to a
 * report file for an outside screenshot process. The entry method waits for a ".start"
 * acknowledgement file beside the report path. It then polls the filter ComboBox until three
 * samples in a row show it closed, correctly selected and showing exactly one visible label inside
 * its own bounds. Next it checks the group and mode combos with the shared closed-combo check,
 * measures the workspace layout and, in card mode, gathers per-card evidence. All of this goes
 * into one report, and any exception writes a failure report instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Does nothing unless the app runs in workspace visual preview mode and the command line has
    /// "--ui-preview-filter-report" followed by a path, so a flag given as the last argument is
    /// ignored.
    /// </summary>
    private async Task RunFilterVisualPreviewAsync()
    {
        if (!App.IsWorkspaceVisualPreview) return;
        var arguments = Environment.GetCommandLineArgs();
        var argumentIndex = Array.IndexOf(arguments, "--ui-preview-filter-report");
        if (argumentIndex < 0 || argumentIndex + 1 >= arguments.Length) return;
        var reportPath = Path.GetFullPath(arguments[argumentIndex + 1]);
        var dedicatedRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CalveLorUpdater")) + Path.DirectorySeparatorChar;
        // The report must sit in a "ui-preview-" folder under the updater temp directory. The
        // trailing separator stops a sibling such as "CalveLorUpdaterX" from passing the
        // prefix test.
        if (!reportPath.StartsWith(dedicatedRoot, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(Path.GetDirectoryName(reportPath))!.StartsWith("ui-preview-", StringComparison.Ordinal)) return;

        try
        {
            // Polls every 50 ms for up to 30 seconds for "<report>.start", which acknowledges the
            // baseline screenshot. Without it the probe throws, and the catch writes a failure
            // report.
            var startDeadline = DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(reportPath + ".start") && DateTime.UtcNow < startDeadline) await Task.Delay(50);
            if (!File.Exists(reportPath + ".start")) throw new InvalidOperationException("Filter baseline screenshot acknowledgement was not received.");
            // The probe only reads state. It refuses to run unless the DataContext is the preview
            // workspace and the page ignores hit testing, so no input can change the selection
            // while it samples.
            if (DataContext is not VisualPreviewWorkspace workspace || IsHitTestVisible) throw new InvalidOperationException("Filter probe requires the isolated non-interactive fixture.");
            // Sampling has its own 5-second budget, which starts after the acknowledgement wait.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            var stableSamples = 0;
            FilterPreviewText[] labels = [];
            var combo = BoundsInPage(WorkspaceFilterCombo);
            do
            {
                await Task.Delay(50);
                combo = BoundsInPage(WorkspaceFilterCombo);
                // Keeps only label TextBlocks that are loaded, at least 80% effectively opaque,
                // drawn with a visible solid brush, non-empty in width, at least 15.5 px tall and
                // inside the combo bounds with 0.5 px tolerance.
                labels = PreviewVisualTree(WorkspaceFilterCombo).OfType<TextBlock>().Where(item => item.Text == "全部").Select(item =>
                {
                    var foreground = item.Foreground;
                    // Brush opacity is scaled by the colour's alpha fraction: Opacity 0.5 with
                    // alpha 255 gives 0.5, and alpha 0 gives 0. A non-solid brush counts as 0, so
                    // its label is dropped.
                    var foregroundOpacity = foreground is SolidColorBrush brush ? brush.Opacity * brush.Color.A / 255d : 0d;
                    return new FilterPreviewText(item.Text, item.IsLoaded, PreviewEffectiveOpacity(item), BoundsInPage(item), foregroundOpacity);
                }).Where(item => item.Loaded && item.Opacity >= 0.8 && item.ForegroundOpacity > 0 && item.Bounds.Width > 0 && item.Bounds.Height >= 15.5 && item.Bounds.X >= combo.X - 0.5 && item.Bounds.Right <= combo.Right + 0.5 && item.Bounds.Y >= combo.Y - 0.5 && item.Bounds.Bottom <= combo.Bottom + 0.5).ToArray();
                // A sample passes only if the combo is loaded and shut, has five items with index
                // 0 selected, holds the same object as the workspace filter, measures at least
                // 100x30 and shows exactly one qualifying label.
                var closed = WorkspaceFilterCombo.IsLoaded && !WorkspaceFilterCombo.IsDropDownOpen && WorkspaceFilterCombo.Items.Count == 5 && WorkspaceFilterCombo.SelectedIndex == 0 && ReferenceEquals(WorkspaceFilterCombo.SelectedItem, workspace.SelectedConnectionFilter) && combo.Width >= 100 && combo.Height >= 30 && labels.Length == 1;
                // Any failing sample resets the streak, so success needs three passing samples in
                // a row before the deadline. For example, pass, fail, pass, pass, pass ends at 3.
                stableSamples = closed ? stableSamples + 1 : 0;
            } while (stableSamples < 3 && DateTime.UtcNow < deadline);
            // The group combo must show the expected label and hold one item per device group.
            var groupPreview = ReadClosedComboPreview(WorkspaceGroupCombo, "我的设备", workspace.DeviceGroups.Length, ReferenceEquals(WorkspaceGroupCombo.SelectedItem, workspace.SelectedGroup));
            // The expected mode label follows IsCardMode. Selection matches when the SelectedValue
            // text equals CurrentMode.
            var modePreview = ReadClosedComboPreview(WorkspaceModeCombo, workspace.IsCardMode ? "卡片模式" : "屏幕墙模式", 2, WorkspaceModeCombo.SelectedValue?.ToString() == workspace.CurrentMode);
            var layoutPreview = ReadWorkspaceLayoutPreview();
            // Overall success needs the filter streak and all three sub-checks. The failure text
            // covers only the filter streak, and the sub-check results are reported in their own
            // objects.
            WritePreviewReport(reportPath, new
            {
                success = stableSamples >= 3 && groupPreview.Success && modePreview.Success && layoutPreview.Success,
                controlName = WorkspaceFilterCombo.Name,
                mode = "offline read-only native ComboBox visual subtree; no input or selection writes",
                itemCount = WorkspaceFilterCombo.Items.Count,
                selectedIndex = WorkspaceFilterCombo.SelectedIndex,
                controlLoaded = WorkspaceFilterCombo.IsLoaded,
                dropDownOpen = WorkspaceFilterCombo.IsDropDownOpen,
                pageHitTestVisible = IsHitTestVisible,
                stableSamples,
                comboBounds = combo,
                labels,
                dpiScale = XamlRoot.RasterizationScale,
                groupPreview,
                modePreview,
                workspaceLayout = layoutPreview,
                cardLayoutPreviews = workspace.IsCardMode ? ReadCardLayoutPreviewEvidence() : [],
                cardPowerLayouts = workspace.IsCardMode ? ReadCardPowerPreviewEvidence() : [],
                failure = stableSamples >= 3 ? null : "Closed filter did not render one complete visible 全部 TextBlock inside its own native bounds."
            });
        }
        catch (Exception ex) { WritePreviewReport(reportPath, new { success = false, failure = ex.ToString() }); }
    }

    /// <summary>
    /// Collects evidence for card surfaces bound to preview devices. "rendered" requires a loaded
    /// surface that is at least 80% opaque, 226x306 within 0.5 px, and starts at or right of the
    /// viewport's left edge.
    /// </summary>
    private object[] ReadCardLayoutPreviewEvidence()
    {
        var records = new List<object>();
        var viewport = BoundsInPage(CardsScrollViewer);
        foreach (var surface in PreviewVisualTree(ManagementCardsItemsControl).OfType<Border>().Where(item => AutomationProperties.GetAutomationId(item) == "ManagementCardSurface"))
        {
            if (surface.DataContext is not VisualPreviewDevice device) continue;
            var bounds = BoundsInPage(surface);
            // A card that is clipped at the top, bottom or right of the scroll viewer is skipped,
            // so only fully visible cards are reported.
            if (bounds.Y < viewport.Y || bounds.Bottom > viewport.Bottom || bounds.Right > viewport.Right) continue;
            records.Add(new
            {
                sidebarNumber = device.SidebarNumberLabel,
                bounds,
                rendered = surface.IsLoaded && PreviewEffectiveOpacity(surface) >= 0.8
                           && Math.Abs(bounds.Width - 226) <= 0.5
                           && Math.Abs(bounds.Height - 306) <= 0.5
                           && bounds.X >= viewport.X
            });
        }

        return records.ToArray();
    }

    /// <summary>
    /// Takes a single sample with the same label filter as the filter-combo loop. It accepts any
    /// non-negative selected index and relies on the caller's selectionMatches for the identity
    /// check.
    /// </summary>
    private ComboPreview ReadClosedComboPreview(ComboBox control, string expectedLabel, int expectedItems, bool selectionMatches)
    {
        var bounds = BoundsInPage(control);
        var labels = PreviewVisualTree(control)
            .OfType<TextBlock>()
            .Where(text => text.Text == expectedLabel)
            .Select(text =>
            {
                var foreground = text.Foreground;
                var foregroundOpacity = foreground is SolidColorBrush brush
                    ? brush.Opacity * brush.Color.A / 255d
                    : 0;
                return new FilterPreviewText(
                    text.Text,
                    text.IsLoaded,
                    PreviewEffectiveOpacity(text),
                    BoundsInPage(text),
                    foregroundOpacity);
            })
            .Where(text => text.Loaded
                           && text.Opacity >= .8
                           && text.ForegroundOpacity > 0
                           && text.Bounds.Height >= 15.5
                           && text.Bounds.Width > 0
                           && text.Bounds.X >= bounds.X - .5
                           && text.Bounds.Right <= bounds.Right + .5
                           && text.Bounds.Y >= bounds.Y - .5
                           && text.Bounds.Bottom <= bounds.Bottom + .5)
            .ToArray();
        var success = control.IsLoaded
                      && !control.IsDropDownOpen
                      && control.Items.Count == expectedItems
                      && control.SelectedIndex >= 0
                      && selectionMatches
                      && labels.Length == 1
                      && bounds.Width >= 100
                      && bounds.Height >= 30;
        return new ComboPreview(success, control.Name, expectedLabel, control.Items.Count, control.SelectedIndex, selectionMatches, bounds, labels);
    }

    /// <summary>
    /// Checks the workspace layout in page coordinates and combines every check into one success
    /// flag. The individual flags are also returned.
    /// </summary>
    private WorkspaceLayoutPreview ReadWorkspaceLayoutPreview()
    {
        var controls = new FrameworkElement[] { WorkspaceGroupCombo, SearchInput, WorkspaceFilterCombo, WorkspaceModeCombo }
            .Select(BoundsInPage)
            .ToArray();
        var filterBar = BoundsInPage(WorkspaceFilterBar);
        var commands = BoundsInPage(SelectionCommands);
        var wall = BoundsInPage(DeviceWallHost);
        var footer = BoundsInPage(WorkspaceFooter);
        // Each of the four header controls must be at least 100x30 and lie inside the filter bar,
        // with 0.5 px tolerance.
        var controlFit = controls.All(bounds => bounds.Width >= 100
                                                && bounds.Height >= 30
                                                && bounds.X >= filterBar.X - .5
                                                && bounds.Right <= filterBar.Right + .5
                                                && bounds.Y >= filterBar.Y - .5
                                                && bounds.Bottom <= filterBar.Bottom + .5);
        // Tests each unordered pair once, since b always comes after a. Two rectangles are apart
        // when one lies fully left, right, above or below the other, with 0.5 px tolerance. Four
        // controls give six pairs.
        var controlNoOverlap = controls.SelectMany((a, index) => controls.Skip(index + 1).Select(b =>
            a.Right <= b.X + .5 || b.Right <= a.X + .5 || a.Bottom <= b.Y + .5 || b.Bottom <= a.Y + .5)).All(value => value);
        // The command bar must sit in grid row 1, with the device wall in row 2 and the footer in
        // row 3.
        var noSelectionSlot = Grid.GetRow(SelectionCommands) == 1
                              && Grid.GetRow(DeviceWallHost) == 2
                              && Grid.GetRow(WorkspaceFooter) == 3;
        // The command bar must stay visible, at least 80% opaque and at least 30 px tall, so its
        // space is held even when no commands are needed.
        var emptyCommandBarReserved = SelectionCommands.Visibility == Visibility.Visible
                                      && PreviewEffectiveOpacity(SelectionCommands) >= .8
                                      && commands.Height >= 30;
        // The bands must stack top to bottom as filter bar, commands, wall and footer, and each
        // pair may overlap by up to 0.5 px.
        var verticalFlow = filterBar.Bottom <= commands.Y + .5 && commands.Bottom <= wall.Y + .5 && wall.Bottom <= footer.Y + .5;
        // The commands' left edge may sit from 0.5 px left of the wall's left edge to 8 px right
        // of it.
        var sharedLeftEdge = commands.X >= wall.X - .5 && commands.X <= wall.X + 8;
        // The footer's bottom edge must also fall within the page's ActualHeight, with 0.5 px
        // tolerance.
        var success = controlFit && controlNoOverlap && noSelectionSlot && emptyCommandBarReserved
                      && verticalFlow && sharedLeftEdge && footer.Bottom <= ActualHeight + .5;
        return new WorkspaceLayoutPreview(
            success, controls, filterBar, commands, wall, footer, controlNoOverlap,
            noSelectionSlot, emptyCommandBarReserved, verticalFlow, sharedLeftEdge);
    }
}
