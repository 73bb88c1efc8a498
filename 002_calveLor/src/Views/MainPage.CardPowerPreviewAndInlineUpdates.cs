/*
 * Builds a per-card report on the power controls of the visible management cards, and ties the
 * sidebar's inline update panel to the app's update coordinator. ReadCardPowerPreviewEvidence
 * walks the visual tree with PreviewVisualTree, measures each element in page coordinates with
 * BoundsInPage, weighs visibility with PreviewEffectiveOpacity, and compares that layout with the
 * card's VisualPreviewDevice state. AttachInlineUpdates creates the inlineUpdateBinding at most
 * once and hands it RefreshCollapsedUpdateHint as a callback. DetachInlineUpdates disposes the
 * binding and clears the field, so a later attach can build a new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT.Interop;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Returns one anonymous object for each non-iOS card that lies fully inside the scroller's
    /// top, bottom and right edges. Other cards become null and are filtered out at the end. Each
    /// object carries a Ready flag that combines all the layout checks below, plus the raw values
    /// behind them.
    /// </summary>
    private object[] ReadCardPowerPreviewEvidence()
    {
        // Measured once, in the same page coordinate space as every card, so the containment test
        // below compares like with like.
        PreviewBounds scrollerBounds = BoundsInPage(CardsScrollViewer);
        return PreviewVisualTree(ManagementCardsItemsControl).OfType<Border>()
            .Where(element => AutomationProperties.GetAutomationId(element) == "ManagementCardSurface")
            .Select(cardSurface =>
            {
                // Cards bound to anything other than a VisualPreviewDevice, and iOS devices,
                // produce no sample.
                if (cardSurface.DataContext is not VisualPreviewDevice device || device.IsIOS)
                {
                    return null;
                }

                PreviewBounds cardBounds = BoundsInPage(cardSurface);
                // A card scrolled partly above or below the viewport, or cut off on the right, is
                // left out rather than reported as failing.
                if (cardBounds.Y < scrollerBounds.Y ||
                    cardBounds.Bottom > scrollerBounds.Bottom ||
                    cardBounds.Right > scrollerBounds.Right)
                {
                    return null;
                }

                // Materialised once because the sequence is queried many times below; a lazy
                // sequence would walk the card's subtree again for every query.
                IEnumerable<FrameworkElement> controls = PreviewVisualTree(cardSurface)
                    .OfType<FrameworkElement>()
                    .ToArray();
                // Single throws if a card holds zero or more than one element with this automation
                // id, so each card template must contain exactly one of each element looked up
                // this way.
                Button powerToggle = controls.OfType<Button>()
                    .Single(element => AutomationProperties.GetAutomationId(element) ==
                                       "CardPrimaryActionButton");
                Button showWindowButton = controls.OfType<Button>()
                    .Single(element => AutomationProperties.GetAutomationId(element) ==
                                       "CardShowWindowButton");
                // Unlike the lookups around it, any number of pending rings is accepted, including
                // none.
                ProgressRing[] pendingRings = controls.OfType<ProgressRing>()
                    .Where(element =>
                    {
                        string automationId = AutomationProperties.GetAutomationId(element);
                        return automationId is "CardStartPendingIndicator"
                            or "CardStopPendingIndicator";
                    })
                    .ToArray();
                TextBlock powerLabel = controls.OfType<TextBlock>()
                    .Single(element => AutomationProperties.GetAutomationId(element) ==
                                       "CardStateLabel");
                TextBlock powerDetail = controls.OfType<TextBlock>()
                    .Single(element => AutomationProperties.GetAutomationId(element) ==
                                       "CardStateDetailText");
                Grid powerSlot = controls.OfType<Grid>()
                    .Single(element => AutomationProperties.GetAutomationId(element) ==
                                       "CardPowerSlot");
                PreviewBounds powerLabelBounds = BoundsInPage(powerLabel);
                PreviewBounds powerSlotBounds = BoundsInPage(powerSlot);
                PreviewBounds powerDetailBounds = BoundsInPage(powerDetail);
                // Detail text counts as usable only when non-empty; an empty detail passes only if
                // it is Collapsed.
                bool powerDetailUsable = powerDetail.Text.Length > 0;
                // The 0.5 tolerances absorb sub-pixel rounding. For example, a desired height of
                // 19.95 with a measured height of 19.5 passes, since 19.5 >= 19.45. The detail
                // must also sit between the label's bottom and the slot's top.
                bool powerDetailVisible = powerDetailUsable
                    ? powerDetail.IsLoaded && PreviewEffectiveOpacity(powerDetail) >= 0.8 &&
                      powerDetailBounds.Width > 0 &&
                      powerDetailBounds.Height >= powerDetail.DesiredSize.Height - 0.5 &&
                      powerDetailBounds.Height >= 15.5 &&
                      powerDetailBounds.X >= cardBounds.X &&
                      powerDetailBounds.Right <= cardBounds.Right &&
                      powerDetailBounds.Y >= powerLabelBounds.Bottom - 0.5 &&
                      powerDetailBounds.Bottom <= powerSlotBounds.Y + 0.5
                    : powerDetail.Visibility == Visibility.Collapsed;
                // Depends on powerDetailVisible, so a failed detail check also makes the label
                // count as not visible.
                bool powerLabelVisible = powerDetailVisible && powerLabel.IsLoaded &&
                                         PreviewEffectiveOpacity(powerLabel) >= 0.8 &&
                                         powerLabelBounds.Height >= 15.5 &&
                                         powerLabelBounds.X >= cardBounds.X &&
                                         powerLabelBounds.Right <= cardBounds.Right &&
                                         powerLabelBounds.Y >= cardBounds.Y &&
                                         powerLabelBounds.Bottom <= powerSlotBounds.Y;
                // Only children whose own Visibility is Visible are counted; ancestor visibility
                // is not considered here.
                FrameworkElement[] visibleSlotChildren = powerSlot.Children
                    .OfType<FrameworkElement>()
                    .Where(element => element.Visibility == Visibility.Visible)
                    .ToArray();
                int enabledSlotButtons = visibleSlotChildren.OfType<Button>()
                    .Count(element => element.IsEnabled);
                // Counts elements at opacity 0.8 or more whose caption contains any of the three
                // listed strings. The caption is a TextBlock's text, a Button's string content or
                // its automation name, or otherwise the automation name. Ready requires this count
                // to be zero.
                int queryActions = controls.Count(element =>
                {
                    if (PreviewEffectiveOpacity(element) < 0.8)
                    {
                        return false;
                    }

                    string caption = element switch
                    {
                        TextBlock text => text.Text,
                        Button button => button.Content as string ?? AutomationProperties.GetName(button),
                        _ => AutomationProperties.GetName(element)
                    };
                    return new[] { "重试查询", "刷新状态", "查询状态" }.Any(word =>
                        caption.Contains(word, StringComparison.Ordinal));
                });
                // An empty slot, or one with more than one visible child, gives null. The null case
                // falls back to empty bounds, and the card then fails the checks below.
                FrameworkElement? slotAction = visibleSlotChildren.Length == 1 ? visibleSlotChildren[0] : null;
                string slotActionAutomationId = slotAction is null
                    ? string.Empty
                    : AutomationProperties.GetAutomationId(slotAction);
                PreviewBounds slotActionBounds = slotAction is null
                    ? new PreviewBounds(0, 0, 0, 0)
                    : BoundsInPage(slotAction);
                // The single action must have positive width, a height of at least 20, and fit the
                // slot exactly on the horizontal axis, with 0.5 of slack on the vertical axis.
                bool slotActionReserved = visibleSlotChildren.Length == 1 &&
                                          slotActionBounds.Width > 0 &&
                                          slotActionBounds.Height >= 20 &&
                                          slotActionBounds.X >= powerSlotBounds.X &&
                                          slotActionBounds.Right <= powerSlotBounds.Right &&
                                          slotActionBounds.Y >= powerSlotBounds.Y - 0.5 &&
                                          slotActionBounds.Bottom <= powerSlotBounds.Bottom + 0.5;
                bool powerPending = device.PowerTogglePending;
                // A ring counts as shown when it is active and nothing from it up to the root is
                // non-Visible or at zero opacity.
                bool powerPendingVisible = pendingRings.Any(element => element.IsActive &&
                                                                       PreviewEffectiveOpacity(element) >
                                                                       0);
                bool showWindowActive = showWindowButton.Visibility == Visibility.Visible;
                PreviewBounds showWindowBounds = BoundsInPage(showWindowButton);
                // The tooltip object is turned into a string with ToString, or an empty string
                // when no tooltip is set.
                string showWindowTip = Microsoft.UI.Xaml.Controls.ToolTipService
                    .GetToolTip(showWindowButton)?.ToString() ?? string.Empty;
                string showWindowName = AutomationProperties.GetName(showWindowButton);
                // Must be zero for Ready, so the button may show no visible, non-blank text other
                // than what IsInvisibleGlyphLigature excludes.
                int showWindowTextCount = PreviewVisualTree(showWindowButton)
                    .OfType<TextBlock>()
                    .Count(text => text.Visibility == Visibility.Visible &&
                                   !string.IsNullOrWhiteSpace(text.Text) &&
                                   !IsInvisibleGlyphLigature(text));
                string slotActionTip = slotAction is null
                    ? string.Empty
                    : Microsoft.UI.Xaml.Controls.ToolTipService.GetToolTip(slotAction)?.ToString() ??
                      string.Empty;
                int slotActionTextCount = slotAction is null
                    ? 0
                    : PreviewVisualTree(slotAction)
                        .OfType<TextBlock>()
                        .Count(text => text.Visibility == Visibility.Visible &&
                                       !string.IsNullOrWhiteSpace(text.Text) &&
                                       !IsInvisibleGlyphLigature(text));
                // Horizontal space between the slot action's right edge and the show-window
                // button. For example, an action ending at 200 and a button starting at 206 give a
                // gap of 6, which fits the 0 to 10 range. When the button is hidden, the gap is 0.
                double showWindowGap = showWindowActive
                    ? showWindowBounds.X - slotActionBounds.Right
                    : 0;
                // Also requires the vertical centres to be within 2. For example, an action at y
                // 100 with height 32 and a button at y 102 with height 28 both centre on 116.
                bool showWindowGeometryAligned = !showWindowActive ||
                                                 (showWindowGap >= 0 &&
                                                  showWindowGap <= 10 &&
                                                  Math.Abs(
                                                      showWindowBounds.Y +
                                                      showWindowBounds.Height / 2 -
                                                      slotActionBounds.Y -
                                                      slotActionBounds.Height / 2) <= 2);
                // The button's visibility must match device.CardOpenWindowVisibility, and both its
                // tooltip and its automation name must equal the given caption. When the button is
                // shown, IsEnabled must match CanShowExistingWindow. It must also be at least 28
                // by 28, end inside the card, and start at or past the slot's right edge.
                bool showWindowGeometryReady = showWindowActive ==
                                               (device.CardOpenWindowVisibility ==
                                                Visibility.Visible) &&
                                               showWindowTip == "显示窗口" &&
                                               showWindowName == "显示窗口" &&
                                               showWindowTextCount == 0 &&
                                               showWindowGeometryAligned &&
                                               (!showWindowActive ||
                                                showWindowButton.IsEnabled ==
                                                device.CanShowExistingWindow &&
                                                showWindowBounds.Width >= 28 &&
                                                showWindowBounds.Height >= 28 &&
                                                showWindowBounds.Right <= cardBounds.Right &&
                                                showWindowBounds.X >= powerSlotBounds.Right);
                // The expected action id follows PowerToggleShowsStop. One enabled slot button is
                // expected unless PowerToggleEnabled is false; true or null both expect one. The
                // ring's visibility must match the pending flag, and the primary toggle must be
                // Collapsed.
                bool evidenceReady = powerLabelVisible &&
                                     slotActionReserved &&
                                     queryActions == 0 &&
                                     powerToggle.Visibility == Visibility.Collapsed &&
                                     showWindowGeometryReady &&
                                     slotActionAutomationId == (device.PowerToggleShowsStop
                                         ? "CardPowerStopButton"
                                         : "CardPowerStartButton") &&
                                     enabledSlotButtons == (device.PowerToggleEnabled != false ? 1 : 0) &&
                                     powerPendingVisible == powerPending;

                // Measurements are returned alongside Ready so that a failing check can be traced
                // to the value that broke it.
                return new
                {
                    Ready = evidenceReady,
                    device.SidebarNumberLabel,
                    device.IsPowerStatusPolling,
                    PowerPending = powerPending,
                    ExistingWindowActions = queryActions,
                    PowerStateLabel = powerLabel.Text,
                    PowerStateLabelBounds = powerLabelBounds,
                    PowerStateDetail = powerDetail.Text,
                    CardBounds = cardBounds,
                    PowerStateDetailBounds = powerDetailBounds,
                    PowerSlotBounds = powerSlotBounds,
                    PowerStateDetailLoaded = powerDetail.IsLoaded,
                    PowerStateDetailEffectiveOpacity = PreviewEffectiveOpacity(powerDetail),
                    PowerStateDetailDesiredHeight = powerDetail.DesiredSize.Height,
                    PowerToggleVisible = powerToggle.Visibility == Visibility.Visible,
                    PowerToggleEnabled = powerToggle.IsEnabled,
                    PowerDetailVisible = powerDetailVisible,
                    PowerDetailUsable = powerDetailUsable,
                    ReservedActionSlotUsed = slotActionReserved,
                    PowerActionCount = visibleSlotChildren.Length,
                    PowerActionAutomationId = slotActionAutomationId,
                    PowerActionBounds = slotActionBounds,
                    PowerActionToolTip = slotActionTip,
                    PowerActionTextCount = slotActionTextCount,
                    ShowWindowGeometryReady = showWindowGeometryReady,
                    ShowWindowActive = showWindowActive,
                    ShowWindowEnabled = showWindowButton.IsEnabled,
                    ShowWindowBounds = showWindowBounds,
                    ShowWindowToolTip = showWindowTip,
                    ShowWindowName = showWindowName,
                    ShowWindowTextCount = showWindowTextCount,
                    ShowWindowGap = showWindowGap,
                    ShowWindowGeometryAligned = showWindowGeometryAligned,
                    PowerActionPendingVisible = powerPendingVisible,
                    PowerActionEnabledButtons = enabledSlotButtons
                };
            })
            .Where(sample => sample is not null)
            .OfType<object>()
            .ToArray();
    }

    /// <summary>将只读辅助点位映射到本页坐标，不缓存控件引用。</summary>
    private PreviewBounds BoundsInPage(FrameworkElement element)
    {
        // Maps the element's local rectangle, starting at 0,0 and sized by ActualWidth and
        // ActualHeight, into page space. Under a rotating or scaling transform, the result is the
        // axis-aligned box around the transformed rectangle.
        GeneralTransform transform = element.TransformToVisual(this);
        Windows.Foundation.Rect bounds = transform.TransformBounds(
            new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
        return new PreviewBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Depth-first pre-order: yields the element itself, then each child's whole subtree in
    /// child-index order, using nested iterators.
    /// </summary>
    private static IEnumerable<DependencyObject> PreviewVisualTree(DependencyObject element)
    {
        yield return element;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            foreach (DependencyObject child in PreviewVisualTree(VisualTreeHelper.GetChild(element, index)))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Multiplies the Opacity of each UIElement from the element up to the root. For example, a
    /// child at 0.8 under a parent at 0.5 gives 0.4, below the 0.8 threshold used above. Any
    /// non-Visible UIElement on the way returns 0 at once.
    /// </summary>
    private static double PreviewEffectiveOpacity(DependencyObject element)
    {
        double opacity = 1;
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is UIElement uiElement)
            {
                if (uiElement.Visibility != Visibility.Visible)
                {
                    return 0;
                }
                opacity *= uiElement.Opacity;
            }
        }
        return opacity;
    }

    private void AttachInlineUpdates()
    {
        // Keeps at most one binding alive and does nothing while the workspace is closing or in
        // the selection fixture.
        if (inlineUpdateBinding is not null || isWorkspaceClosing || isWorkspaceSelectionFixture)
        {
            return;
        }
        // Under the workspace visual preview, the binding is attached only when the update preview
        // is also active.
        if (App.IsWorkspaceVisualPreview && !App.HasUpdateVisualPreview)
        {
            return;
        }
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        // The flag argument is false under the workspace visual preview and true otherwise.
        // RefreshCollapsedUpdateHint is handed over as a callback.
        inlineUpdateBinding = new InlineUpdateBinding(
            app.UpdateCoordinator,
            this,
            InlineUpdatePanel,
            InlineUpdateButton,
            InlineUpdateLabel,
            InlineUpdateDetail,
            InlineUpdateProgress,
            !App.IsWorkspaceVisualPreview,
            RefreshCollapsedUpdateHint);
    }

    private void RefreshCollapsedUpdateHint()
    {
        // Update state is read from the panel's visibility, so the hint follows whatever state the
        // binding last applied to the panel.
        bool updateRequired = InlineUpdatePanel.Visibility ==
                              Microsoft.UI.Xaml.Visibility.Visible;
        SidebarExpandIcon.Glyph = updateRequired ? "\uE896" : "\uE700";
        // When an update is pending, the sidebar hint repeats the panel's current label text
        // before the fixed suffix.
        string text = updateRequired
            ? $"{InlineUpdateLabel.Text} · 展开侧边栏查看更新"
            : "展开侧边栏";
        // Tooltip and automation name receive the same text, so pointer users and assistive
        // technology see the same hint.
        ToolTipService.SetToolTip(SidebarExpandButton, text);
        AutomationProperties.SetName(SidebarExpandButton, text);
    }

    private async void OnInlineUpdateClick(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while the workspace is closing or once the binding has been detached.
        if (isWorkspaceClosing || inlineUpdateBinding is null)
        {
            return;
        }
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        // Passes the default token, so nothing here cancels the install once it has started.
        await app.UpdateCoordinator.InstallAsync(default);
    }

    /// <summary>
    /// Unloading the panel releases the binding through the same path as an explicit detach.
    /// </summary>
    private void OnInlineUpdateUnloaded(object sender, RoutedEventArgs e)
        => DetachInlineUpdates();

    private void DetachInlineUpdates()
    {
        // Clearing the field after Dispose lets AttachInlineUpdates pass its guard again later; a
        // second detach call does nothing.
        inlineUpdateBinding?.Dispose();
        inlineUpdateBinding = null;
    }
}
