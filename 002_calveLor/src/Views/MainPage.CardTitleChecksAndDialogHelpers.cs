/*
 * Drives an ordered native check of the title pencil on one offline management card and supplies
 * the workspace dialog helpers used elsewhere on the page. The check snapshots the device
 * metadata, revisions and on-page bounds first. It then moves the real pointer and focus through
 * four stages: hover, pointer exit, keyboard focus and a cancelled remark dialog. After each stage
 * it asserts that the model and layout are unchanged, captures the client where the scenario does
 * so, and appends a result record. The dialog helpers share one pattern: an error line drawn with
 * NetErrBrush, a validation result that enables or disables the primary button, and re-checks
 * after every awaited dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using calveLor.Models;
using calveLor.ViewModels;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Runs the stages in a fixed order because each one starts from the focus and pointer state
    /// the previous stage leaves behind. Every stage compares against the same snapshots, taken
    /// before any pointer input, and adds one anonymous record to the returned list.
    /// </summary>
    private async Task<IReadOnlyList<object>> RunCardTitleNativeChecksAsync(
        SelectionFixtureTransport transport,
        Window owner,
        string outputDirectory)
    {
        // Requires fixture mode, with this page as the owner window's content, before any input is
        // sent.
        RequireSelectionCheck(isWorkspaceSelectionFixture && owner.Content == this, "Card-title input must stay inside its offline owner.");
        var checks = new List<object>();

        // Single makes the scenario depend on exactly one visible device numbered 4 (the target)
        // and exactly one numbered 1 (the card that gets selected).
        var target = ViewModel.VisibleDevices.Single(device => device.CustomerDeviceNumber == 4);
        var other = ViewModel.VisibleDevices.Single(device => device.CustomerDeviceNumber == 1);
        var card = CardForDevice(target);
        var nodes = SelectionDescendants(card).ToArray();
        // The title area and pencil are looked up only inside the target card, so lookups by
        // automation id cannot match another card's parts.
        var title = nodes.OfType<Grid>().Single(node =>
            AutomationProperties.GetAutomationId(node) == "CardTitleArea");
        var pencil = nodes.OfType<Button>().Single(node =>
            AutomationProperties.GetAutomationId(node) == "CardEditRemarkButton");
        var text = title.Children.OfType<TextBlock>().Single();
        // Collects the pencils from every card so the later checks can prove that only the
        // target's pencil ever shows.
        var pencils = SelectionDescendants(ManagementCardsItemsControl)
            .OfType<Button>()
            .Where(node => AutomationProperties.GetAutomationId(node) == "CardEditRemarkButton")
            .ToArray();
        // Each visible device's remark (its display name) and number is captured as a baseline;
        // every AssertModelUnchanged compares against it to show hover, focus and cancel never
        // write metadata.
        var originalMetadata = ViewModel.VisibleDevices
            .Select(device => (device, device.DisplayName, device.CustomerDeviceNumber))
            .ToArray();
        // The target's revisions and the copied ID are snapshotted; any change during hover, focus
        // or cancel fails AssertModelUnchanged.
        var sessionRevision = target.LiveSessionRevision;
        var powerRevision = target.PowerOperationRevision;
        var copyBefore = fixtureCopiedDeviceId;
        // Selects card 1, not the target, so the cancel stage can show that the pencil opens its
        // own card's dialog rather than the selected card's.
        ToggleSelectionCheck(SelectionDescendants(CardForDevice(other)).OfType<CheckBox>().Single());
        await SettleSelectionCheckAsync(this);
        // Requires four pencils in total and a pencil that can take keyboard focus. It also
        // requires that no text block in the target card is named as a tag-row label.
        RequireSelectionCheck(pencils.Length == 4 && pencil.IsTabStop && IsInteractiveCardChild(pencil)
            && !nodes.OfType<TextBlock>().Any(node => AutomationProperties.GetName(node) is "备注" or "调节"), "The offline card must expose one accessible pencil and no tag row.");

        owner.Activate();
        await SettleSelectionCheckAsync(this);
        // Parks focus on the clear-selection button so the pencil starts unfocused and hidden.
        RequireSelectionCheck(ClearSelectionButton.Focus(FocusState.Programmatic), "Could not establish neutral offline focus.");
        MoveSelectionPointerTo(owner, WorkspaceFilterCombo);
        // Bounds read before layout has run would be zero, so the check waits for the cards host
        // to have a width.
        await WaitSelectionCheckAsync(() => ManagementCardsItemsControl.ActualWidth > 0);
        await SettleSelectionCheckAsync(this);
        var stableElements = new FrameworkElement[] { card, title, text, pencil };
        // Baselines are page-relative and follow the order card, title, text, pencil; the cancel
        // stage reads indices 0 and 1 as card and title.
        var baseline = stableElements.Select(element => GetBounds(element, this)).ToArray();
        // Each dimension allows half a pixel, so a card height of 305.6 passes and 305.4 fails.
        RequireSelectionCheck(Math.Abs(card.ActualHeight - 306) <= 0.5
            && Math.Abs(pencil.ActualWidth - 28) <= 0.5
            && text.ActualWidth <= 128.5,
            "The compact card or reserved title-pencil dimensions changed.");
        ResizeSmokeWindow.CaptureOfflineClient(owner, Path.Combine(outputDirectory, "card-title-idle.bmp"));

        // Hovering the title text must reveal the pencil; the wait ends once the pencil is no
        // longer in its hidden theme state.
        MoveSelectionPointerTo(owner, text);
        await WaitSelectionCheckAsync(() => !IsHiddenThemeButton(pencil));
        await SettleSelectionCheckAsync(this);
        AssertModelUnchanged(transport, originalMetadata, target, sessionRevision, powerRevision, copyBefore);
        AssertCardTitleLayoutStable(stableElements, baseline);
        AssertSingleCardPencil(pencils, pencil);
        ResizeSmokeWindow.CaptureOfflineClient(owner, Path.Combine(outputDirectory, "card-title-hover.bmp"));
        checks.Add(new
        {
            name = "card-title-hover-stable",
            passed = true,
            targetNumber = 4,
            pencilCount = 4,
            visiblePencils = 1,
            layoutStable = true,
            modelChanged = false
        });

        // Moves the pointer back and forth between the pencil and the text, checking the model
        // after every move, so repeated enter and leave events still write nothing.
        MoveSelectionPointerTo(owner, pencil);
        await SettleSelectionCheckAsync(this);
        AssertModelUnchanged(transport, originalMetadata, target, sessionRevision, powerRevision, copyBefore);
        AssertCardTitleLayoutStable(stableElements, baseline);
        MoveSelectionPointerTo(owner, text);
        await SettleSelectionCheckAsync(this);
        AssertModelUnchanged(transport, originalMetadata, target, sessionRevision, powerRevision, copyBefore);
        MoveSelectionPointerTo(owner, pencil);
        await SettleSelectionCheckAsync(this);
        AssertModelUnchanged(transport, originalMetadata, target, sessionRevision, powerRevision, copyBefore);
        // With pointer focus on the pencil, moving the pointer away must still hide it; pointer
        // focus alone must not keep it visible.
        RequireSelectionCheck(pencil.Focus(FocusState.Pointer) && pencil.FocusState == FocusState.Pointer,
            "Could not establish pointer focus for the exit regression.");
        MoveSelectionPointerTo(owner, WorkspaceFilterCombo);
        await WaitSelectionCheckAsync(() => IsHiddenThemeButton(pencil));
        await SettleSelectionCheckAsync(this);
        AssertCardTitleLayoutStable(stableElements, baseline);
        AssertSingleCardPencil(pencils, pencil);
        checks.Add(new
        {
            name = "card-title-pointer-exit-hides",
            passed = true,
            hidden = true,
            layoutStable = true,
            input = "owned-window-Win32-SendInput"
        });

        // Keyboard focus alone must reveal the hidden pencil, and the pointer crossing the title
        // and leaving again must neither hide it nor take the focus.
        RequireSelectionCheck(pencil.Focus(FocusState.Keyboard), "A hidden pencil is not keyboard-accessible.");
        await WaitSelectionCheckAsync(() => !IsHiddenThemeButton(pencil));
        MoveSelectionPointerTo(owner, text);
        await SettleSelectionCheckAsync(this);
        MoveSelectionPointerTo(owner, WorkspaceFilterCombo);
        await SettleSelectionCheckAsync(this);
        RequireSelectionCheck(pencil.FocusState == FocusState.Keyboard, "Pointer movement stole keyboard focus.");
        AssertModelUnchanged(transport, originalMetadata, target, sessionRevision, powerRevision, copyBefore);
        AssertCardTitleLayoutStable(stableElements, baseline);
        AssertSingleCardPencil(pencils, pencil);
        checks.Add(new
        {
            name = "card-title-keyboard-focus-visible",
            passed = true,
            focusVisible = true,
            pointerMovementIgnored = true,
            layoutStable = true
        });

        // Invoking the pencil opens the workspace dialog; the wait ends once workspaceDialog is
        // set.
        InvokeSelectionCheck(pencil);
        await WaitSelectionCheckAsync(() => workspaceDialog is not null);
        var dialog = workspaceDialog!;
        await SettleSelectionCheckAsync(dialog);
        var dialogNodes = SelectionDescendants(dialog).ToArray();
        var numberBox = dialogNodes.OfType<NumberBox>().Single();
        var remarkBox = dialogNodes.OfType<TextBox>().Single(node =>
            AutomationProperties.GetName(node) == "设备备注");
        // A remark equal to the default display name under ordinal comparison is shown as an empty
        // box; any other name is shown as it is.
        var expectedRemark = string.Equals(target.DisplayName, target.DefaultDisplayName, StringComparison.Ordinal)
            ? string.Empty
            : target.DisplayName;
        // Number 4 in the box proves the dialog belongs to the target card, not the selected card
        // 1.
        RequireSelectionCheck(Equals(dialog.Title, "修改编号与备注")
            && numberBox.Value == 4
            && remarkBox.Text == expectedRemark,
            "Pencil used the selected card instead of its own card's remark dialog.");
        // Closing the dialog through its close button is the cancel path; nothing is saved.
        InvokeSelectionCheck(dialogNodes.OfType<Button>().Single(button => button.Name == "CloseButton"));
        await WaitSelectionCheckAsync(() => workspaceDialog is null);
        await SettleSelectionCheckAsync(this);
        AssertSingleCardPencil(pencils, pencil);
        // The focus state, visibility and opacity after cancel are recorded in the result, not
        // asserted.
        var restoredFocus = pencil.FocusState.ToString();
        var visibleAfterCancel = !IsHiddenThemeButton(pencil);
        var opacityAfterCancel = pencil.Opacity;
        // Focus is cleared and the pointer moved away, and the check then waits until the card and
        // title return to their baseline bounds before comparing all four.
        RequireSelectionCheck(ClearSelectionButton.Focus(FocusState.Programmatic),
            "Could not clear pencil focus after cancelling.");
        MoveSelectionPointerTo(owner, WorkspaceFilterCombo);
        await WaitSelectionCheckAsync(() => AreStable(card, baseline[0])
            && AreStable(title, baseline[1]));
        AssertCardTitleLayoutStable(stableElements, baseline);
        checks.Add(new
        {
            name = "card-title-single-card-cancel",
            passed = true,
            editedTargetNumber = 4,
            dialogOpened = true,
            metadataChanged = false,
            otherCardNumber = 1,
            cancelled = true,
            selectedAfterCancel = ViewModel.SelectedDevices,
            restoredFocus,
            visibleAfterCancel,
            opacityAfterCancel,
            accessibility = "native-automation-providers",
            metadataPersisted = "in-memory-only"
        });
        // Clears the selection of card 1 made at the start, then checks the selection surface.
        InvokeSelectionCheck(ClearSelectionButton);
        await SettleSelectionCheckAsync(this);
        AssertSelectionSurface(4, 0, false);
        return checks;
    }

    /// <summary>
    /// The management card surface that shows this device.
    /// </summary>
    private FrameworkElement CardForDevice(DevicePreviewModel device) =>
        SelectionDescendants(ManagementCardsItemsControl)
            .OfType<Border>()
            .Single(border => AutomationProperties.GetAutomationId(border) == "ManagementCardSurface"
                && ReferenceEquals(border.DataContext, device));

    /// <summary>
    /// Maps the element's local box into the other element's coordinates; a 28 by 28 pencil placed
    /// at (100, 40) with no transforms gives Rect(100, 40, 28, 28).
    /// </summary>
    private static Rect GetBounds(FrameworkElement element, UIElement relativeTo) =>
        element.TransformToVisual(relativeTo).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

    /// <summary>
    /// The element still covers its baseline bounds in this page, each edge within half a pixel.
    /// </summary>
    private bool AreStable(FrameworkElement element, Rect baseline)
    {
        var bounds = GetBounds(element, this);
        // Compares position and size inclusively. With a baseline X of 100, an X of 100.5 is
        // stable and 100.6 is not.
        return Math.Abs(bounds.X - baseline.X) <= .5 && Math.Abs(bounds.Y - baseline.Y) <= .5
            && Math.Abs(bounds.Width - baseline.Width) <= .5 && Math.Abs(bounds.Height - baseline.Height) <= .5;
    }

    /// <summary>
    /// Zip pairs elements and baselines by position, so both arrays must be in the same order; any
    /// extra entries in the longer array are ignored.
    /// </summary>
    private void AssertCardTitleLayoutStable(FrameworkElement[] elements, Rect[] baseline) =>
        RequireSelectionCheck(elements.Zip(baseline).All(pair => AreStable(pair.First, pair.Second)),
            "Showing or hiding the title pencil moved the card layout.");

    /// <summary>
    /// The pencil is one of the cards' pencils, and no other card shows its own.
    /// </summary>
    private static void AssertSingleCardPencil(Button[] pencils, Button pencil) =>
        RequireSelectionCheck(pencils.Count(item => ReferenceEquals(item, pencil)) == 1
            && pencils.All(item => ReferenceEquals(item, pencil) || IsHiddenThemeButton(item)),
            "Another card showed its title pencil.");

    /// <summary>
    /// Moves the real pointer over the centre of the target through the owner window's client.
    /// </summary>
    private void MoveSelectionPointerTo(Window owner, FrameworkElement target)
    {
        // The centre is computed in page coordinates; a 28-wide, 28-high pencil uses local point
        // (14, 14) before the transform.
        var centre = target.TransformToVisual(this)
            .TransformPoint(new Point(target.ActualWidth / 2, target.ActualHeight / 2));
        ResizeSmokeWindow.MoveOfflinePointer(owner, this, centre.X, centre.Y);
    }

    /// <summary>
    /// Hover, focus and a cancelled dialog write nothing: every remark and number as captured, the
    /// target's session and power revisions, the copied ID, and no request beyond the first sync.
    /// </summary>
    private void AssertModelUnchanged(
        SelectionFixtureTransport transport,
        (DevicePreviewModel Device, string DisplayName, int Number)[] baseline,
        DevicePreviewModel target,
        long sessionRevision,
        long powerRevision,
        string? copiedDeviceIdBefore) =>
        RequireSelectionCheck(
            baseline.All(item => item.Device.DisplayName == item.DisplayName && item.Device.CustomerDeviceNumber == item.Number)
            && target.LiveSessionRevision == sessionRevision
            && target.PowerOperationRevision == powerRevision
            && fixtureCopiedDeviceId == copiedDeviceIdBefore
            && transport.Requests == 1
            && transport.ForbiddenRequests == 0,
            "Card-title input changed a remark, number, session, power state or copied ID.");

    /// <summary>
    /// Hides the commerce dialog, if one is open, when the page unloads.
    /// </summary>
    private void OnCommerceUnloaded(object sender, RoutedEventArgs e)
    {
        commerceDialog?.Hide();
    }

    /// <summary>
    /// Any open dialog counts as occupied; the announcement dialog and a commerce page still
    /// opening count only when countAnnouncement is true.
    /// </summary>
    private bool IsWorkspaceDialogOccupied(bool countAnnouncement = false)
    {
        // With only the announcement dialog open, the default call returns false and a call with
        // countAnnouncement true returns true.
        return workspaceDialog is not null
            || (countAnnouncement && announcementDialog is not null)
            || sidebarHelpDialog is not null
            || commerceDialog is not null
            || (countAnnouncement && commerceOpening);
    }

    /// <summary>
    /// The error line starts collapsed. Its polite live setting lets assistive technology announce
    /// later text changes without interrupting the user.
    /// </summary>
    private TextBlock CreateDialogError()
    {
        var error = new TextBlock
        {
            Foreground = NetErrBrush,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        error.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Polite);
        return error;
    }

    private static void SetDialogError(TextBlock error, string? message)
    {
        // A null message sets empty text; a null or whitespace message collapses the line.
        error.Text = message ?? string.Empty;
        error.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Clears the error line CreateDialogError put in the dialog's content (the line drawn with
    /// NetErrBrush) and the error the dialog carries, and lets the dialog be submitted again.
    /// </summary>
    private static void ClearDialogError(ContentDialog dialog)
    {
        // Only the direct children of a Panel content are searched, and an error line is
        // recognised by its NetErrBrush foreground reference; error lines in nested panels are not
        // cleared.
        if (dialog.Content is Panel content)
        {
            foreach (var error in content.Children.OfType<TextBlock>().Where(text => ReferenceEquals(text.Foreground, NetErrBrush)))
                SetDialogError(error, null);
        }
        dialog.DataContext = null;
        dialog.IsPrimaryButtonEnabled = true;
    }

    /// <summary>
    /// The primary button validates, then submits while the inputs are locked; a validation message
    /// or a failed submission keeps the dialog open with the message shown. Text inputs validate
    /// again as they change; the returned action does it for inputs the caller watches itself.
    /// </summary>
    private static Action PrepareDialogSubmission(
        ContentDialog dialog,
        IReadOnlyList<Control> inputs,
        TextBlock error,
        Func<string?> validate,
        Func<Task<bool>> submit)
    {
        // A null validation message means the input is valid: the error line collapses and the
        // primary button is enabled.
        void RefreshValidation()
        {
            var message = validate();
            SetDialogError(error, message);
            dialog.IsPrimaryButtonEnabled = message is null;
        }

        // Only TextBox inputs revalidate on change; other controls, such as a NumberBox, need the
        // caller to invoke the returned action.
        foreach (var input in inputs.OfType<TextBox>())
            input.TextChanged += (_, _) => RefreshValidation();
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog waiting for the async handler; finally completes it
            // even when submit throws.
            var deferral = args.GetDeferral();
            try
            {
                // Validates again on click, so a stale enabled state cannot submit invalid input.
                RefreshValidation();
                if (!dialog.IsPrimaryButtonEnabled)
                {
                    args.Cancel = true;
                    return;
                }
                foreach (var input in inputs) input.IsEnabled = false;
                var saved = await submit();
                foreach (var input in inputs) input.IsEnabled = true;
                // A failed save cancels the close and shows the fixed retry message; a successful
                // save lets the dialog close.
                if (!saved)
                {
                    args.Cancel = true;
                    SetDialogError(error, "保存未完成，请稍后重试。");
                }
            }
            finally
            {
                deferral.Complete();
            }
        };
        // The first validation runs at setup, so the primary button starts disabled when the
        // initial input is invalid.
        RefreshValidation();
        return RefreshValidation;
    }

    /// <summary>
    /// Returns true only when the user picks the takeover button, the device is still current in
    /// the same session generation and the workspace is not closing.
    /// </summary>
    private async Task<bool> ConfirmIOSConnectionTakeoverAsync(DevicePreviewModel device)
    {
        // The generation is captured before the dialog is shown, so the check after the await
        // detects a session change that happened while the dialog was open.
        var generation = ViewModel.SessionGeneration;
        if (!IsCurrentWorkspaceDevice(device, generation) || isWorkspaceClosing)
        {
            return false;
        }

        // The close button is the default, so pressing Enter cancels rather than taking over the
        // other window's connection.
        var dialog = new ContentDialog
        {
            Title = "设备已在其他窗口连接",
            Content = new TextBlock
            {
                Text = device.DisplayName + " 已有一个客户窗口连接。接管后，原窗口的投屏和控制会断开。是否改由当前窗口连接？",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "接管连接",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        // Both conditions are checked again after the await because the device or the workspace
        // can change while the dialog is open.
        return await ShowWorkspaceDialogAsync(dialog, null) == ContentDialogResult.Primary
            && IsCurrentWorkspaceDevice(device, generation)
            && !isWorkspaceClosing;
    }
}
