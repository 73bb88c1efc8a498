/*
 * Drives an offline, in-memory workspace through the page's native UI automation providers and
 * checks that the native controls and the view model stay in step.
 * RunWorkspaceSelectionNativeChecksAsync builds a view model over a SelectionFixtureTransport and
 * loads four devices. It then opens the page in a window and walks through card copy,
 * select/clear, status filter, group filter and mode changes, then passes the same transport and
 * window to the card-title and line-quality runs. Each step drives a control with
 * ToggleSelectionCheck or InvokeSelectionCheck, waits with SettleSelectionCheckAsync, and verifies
 * the result with AssertSelectionSurface or RequireSelectionCheck; each passing step appends an
 * anonymous evidence object to the returned list. The transport's counters are shared by every
 * step, so each assertion depends on the exact calls made before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using calveLor.Models;
using calveLor.Services;
using calveLor.ViewModels;
using IOPath = System.IO.Path;

namespace calveLor.Views;

public sealed partial class MainPage
{
    /// <summary>
    /// Returns the evidence records in the order the steps ran. The page and window are torn down
    /// in the finally block whether the run completes or throws.
    /// </summary>
    internal static async Task<IReadOnlyList<object>> RunWorkspaceSelectionNativeChecksAsync(string outputDirectory)
    {
        // The group and order stores are rooted in a subfolder of outputDirectory; the workspace
        // view preferences are held in memory only.
        string fixtureDirectory = IOPath.Combine(outputDirectory, "workspace-selection-fixture");
        // The transport lives for the whole run; its Requests and ForbiddenRequests counters are
        // read by nearly every later assertion, including those in the chained runs.
        using var transport = new SelectionFixtureTransport();

        var vm = new MainViewModel(
            new RalteVelApiClient(transport),
            new DeviceGroupStore(fixtureDirectory),
            new DeviceOrderStore(fixtureDirectory),
            WorkspaceViewPreferences.InMemory(),
            null, false, false, false, null, false);
        vm.SetLoginAccount("offline-selection-fixture");
        // The single sync must cost exactly one transport request and yield four online,
        // controllable devices. Later checks still require Requests == 1, so no UI step here may
        // reach the service.
        await vm.SyncWorkspaceCommand.ExecuteAsync(null);
        RequireSelectionCheck(
            vm.IsAuthenticated
            && vm.VisibleDeviceCount == 4
            && transport.Requests == 1
            && vm.VisibleDevices.All(device => device.IsKnownOnline && device.CanControl && device.CanEnterSession),
            "The offline workspace inventory did not load.");

        // Puts the first two visible devices in a custom group, which gives the group filter a
        // two-device subset to show later (AssertSelectionSurface(2, 0, false)).
        vm.CreateDeviceGroup("双机");
        foreach (DevicePreviewModel device in vm.VisibleDevices.Take(2).ToArray())
        {
            vm.AssignDeviceToGroup(device, "双机", false);
        }

        var page = new MainPage(vm);
        var owner = new Window { Title = "RalteVel OFFLINE workspace selection", Content = page };
        var checks = new List<object>();
        owner.AppWindow.Resize(new SizeInt32(1280, 900));
        try
        {
            owner.Activate();
            // Waits until the page and its footer checkbox report IsLoaded before the first
            // surface check, which expects 4 visible devices and none selected.
            await WaitSelectionCheckAsync(() => page.IsLoaded && page.SelectVisibleCheckBox.IsLoaded);
            await SettleSelectionCheckAsync(page);
            page.AssertSelectionSurface(4, 0, false);

            // Finds device 4 by its customer number, then finds its card as the
            // ManagementCardSurface border whose DataContext is that same model instance. The
            // card's subtree is collected once so that the three child lookups share it.
            DevicePreviewModel metadataDevice = vm.VisibleDevices.Single(device => device.CustomerDeviceNumber == 4);
            DependencyObject[] metadataCard = SelectionDescendants(
                SelectionDescendants(page.ManagementCardsItemsControl)
                    .OfType<Border>()
                    .Single(border => AutomationProperties.GetAutomationId(border) == "ManagementCardSurface"
                        && ReferenceEquals(border.DataContext, metadataDevice)))
                .ToArray();
            TextBlock serialText = metadataCard.OfType<TextBlock>()
                .Single(node => AutomationProperties.GetAutomationId(node) == "CardSerialText");
            TextBlock deviceIdText = metadataCard.OfType<TextBlock>()
                .Single(node => AutomationProperties.GetAutomationId(node) == "CardDeviceIdText");
            Button copyButton = metadataCard.OfType<Button>()
                .Single(node => AutomationProperties.GetAutomationId(node) == "CardCopyDeviceIdButton");

            // The card shows serial "74" for customer number 4, whose header reads "4. …". Because
            // the two values differ, a card that swapped list number and provider serial would
            // fail this check.
            RequireSelectionCheck(
                serialText.Text == "74"
                && metadataDevice.CardHeaderTitle == "4. 离线演示 4"
                && deviceIdText.Text == "100000000000000004"
                && metadataDevice.CardRegionLabel == "中国香港"
                && metadataDevice.CardPlatformVersionLabel == "Android 15"
                && metadataDevice.CardTagsLabel == "演示标签",
                "The native card confused its list number, provider serial, ID or customer metadata.");
            // The copy button must count as an interactive card child and be a tab stop.
            RequireSelectionCheck(
                IsInteractiveCardChild(copyButton) && copyButton.IsTabStop,
                "Copy must remain a keyboard-accessible interactive child, excluded from card double-click.");
            // Copy should record the card's own device ID in fixtureCopiedDeviceId and leave
            // selection, the power toggle, detached viewers and the request count untouched.
            InvokeSelectionCheck(copyButton);
            await SettleSelectionCheckAsync(page);
            RequireSelectionCheck(
                page.fixtureCopiedDeviceId == metadataDevice.CardDeviceIdLabel
                && vm.SelectedDevices == 0
                && !metadataDevice.PowerTogglePending
                && page.detachedViewerWindows.Count == 0
                && transport.Requests == 1
                && transport.ForbiddenRequests == 0,
                "Copy changed selection, a cloud session, or targeted another card.");
            page.cardCopyFeedback?.Hide();
            checks.Add(new
            {
                State = "card-metadata-copy-isolated",
                Passed = true,
                VisibleDevices = 4,
                ListNumber = "74",
                KeyboardAccessible = true,
                CopySink = "isolated-synthetic-sink",
                SelectedDevices = 0
            });

            // Select-all, clear, then select-all again shows that the footer checkbox still works
            // after a clear. The final clear returns the page to zero selected so that the filter
            // steps start from a known state.
            ToggleSelectionCheck(page.SelectVisibleCheckBox);
            await SettleSelectionCheckAsync(page);
            page.AssertSelectionSurface(4, 4, true);
            InvokeSelectionCheck(page.ClearSelectionButton);
            await SettleSelectionCheckAsync(page);
            page.AssertSelectionSurface(4, 0, false);
            ToggleSelectionCheck(page.SelectVisibleCheckBox);
            await SettleSelectionCheckAsync(page);
            page.AssertSelectionSurface(4, 4, true);
            checks.Add(page.SelectionCheckEvidence("select-clear-select-once", transport));
            InvokeSelectionCheck(page.ClearSelectionButton);
            await SettleSelectionCheckAsync(page);

            // Every fixture device is known online, so the "unknown" status filter shows 0
            // devices. The restore button is found by its Command reference, and it must bring
            // back all 4 devices and move the combo to the "all" filter object.
            DeviceGroupFilterModel unknownFilter = vm.ConnectionFilters.Single(item => item.Key == "unknown");
            await SelectNativeComboItemAsync(page.WorkspaceFilterCombo, unknownFilter);
            page.AssertSelectionSurface(0, 0, false);
            InvokeSelectionCheck(SelectionDescendants(page)
                .OfType<Button>()
                .Single(button => ReferenceEquals(button.Command, vm.RestoreAllDevicesCommand)));
            await SettleSelectionCheckAsync(page);
            page.AssertSelectionSurface(4, 0, false);
            RequireSelectionCheck(
                ReferenceEquals(page.WorkspaceFilterCombo.SelectedItem, vm.SelectedConnectionFilter)
                && vm.SelectedConnectionFilter?.Key == "all",
                "Restore-all left the native status selector stale.");
            checks.Add(page.SelectionCheckEvidence("status-restore-all", transport));

            // The custom group shows its two assigned devices. The only non-custom group serves as
            // "all", and clicking its sidebar button must update both the combo's SelectedItem and
            // the model's SelectedGroup.
            DeviceGroupFilterModel pairGroup = vm.DeviceGroups.Single(item => item.Label == "双机");
            await SelectNativeComboItemAsync(page.WorkspaceGroupCombo, pairGroup);
            page.AssertSelectionSurface(2, 0, false);
            DeviceGroupFilterModel allGroup = vm.DeviceGroups.Single(item => !item.IsCustom);
            InvokeSelectionCheck(SelectionDescendants(page.DeviceGroupItems)
                .OfType<Button>()
                .Single(button => ReferenceEquals(button.DataContext, allGroup)));
            await SettleSelectionCheckAsync(page);
            page.AssertSelectionSurface(4, 0, false);
            RequireSelectionCheck(
                ReferenceEquals(page.WorkspaceGroupCombo.SelectedItem, allGroup)
                && ReferenceEquals(vm.SelectedGroup, allGroup),
                "Sidebar selection left the native group selector stale.");
            checks.Add(page.SelectionCheckEvidence("group-sidebar-all", transport));

            // Mode items are matched by Tag. This first checks the view-to-model direction with
            // "small" (screen wall), then the model-to-view direction by running ChangeModeCommand
            // with "cards" and reading the combo's SelectedValue.
            ComboBoxItem smallModeItem = page.WorkspaceModeCombo.Items
                .OfType<ComboBoxItem>()
                .Single(item => Equals(item.Tag, "small"));
            await SelectNativeComboItemAsync(page.WorkspaceModeCombo, smallModeItem);
            RequireSelectionCheck(
                vm.IsScreenWallMode && page.ScreenWallScrollViewer.Visibility == Visibility.Visible,
                "Native mode selection did not update the workspace.");
            vm.ChangeModeCommand.Execute("cards");
            await SettleSelectionCheckAsync(page);
            RequireSelectionCheck(
                Equals(page.WorkspaceModeCombo.SelectedValue, "cards")
                && vm.IsCardMode
                && page.CardsScrollViewer.Visibility == Visibility.Visible,
                "Model mode change left the native selector stale.");
            checks.Add(page.SelectionCheckEvidence("mode-command-roundtrip", transport));

            // Repeats select/clear after the filter and mode switches, and also requires that no
            // browser tile was created and that the request count is still 1.
            ToggleSelectionCheck(page.SelectVisibleCheckBox);
            await SettleSelectionCheckAsync(page);
            page.AssertSelectionSurface(4, 4, true);
            InvokeSelectionCheck(page.ClearSelectionButton);
            await SettleSelectionCheckAsync(page);
            page.AssertSelectionSurface(4, 0, false);
            RequireSelectionCheck(
                transport.Requests == 1 && transport.ForbiddenRequests == 0 && page.trackedTileWebViews.Count == 0,
                "Selection controls reached a live service or browser.");
            checks.Add(page.SelectionCheckEvidence("selection-bindings-still-live", transport));

            // These runs reuse the page, transport and window, so their counters continue from
            // here. The line-quality run asserts Requests == 4 after three line-quality requests,
            // so any request the card-title run makes also counts toward that total.
            checks.AddRange(await page.RunCardTitleNativeChecksAsync(transport, owner, outputDirectory));
            checks.AddRange(await page.RunCardLineQualityNativeChecksAsync(transport, owner, outputDirectory));
            return checks;
        }
        finally
        {
            // Closes the workspace before its owning window.
            page.CloseWorkspaceForExit();
            owner.Close();
        }
    }

    /// <summary>
    /// Uses device 4 as the target and device 1 as a selected bystander. After each phase,
    /// AssertSingleCardScope checks that only the target's line-quality state moved.
    /// </summary>
    private async Task<IReadOnlyList<object>> RunCardLineQualityNativeChecksAsync(SelectionFixtureTransport transport, Window owner, string outputDirectory)
    {
        var checks = new List<object>();
        DevicePreviewModel target = ViewModel.VisibleDevices.Single(device => device.CustomerDeviceNumber == 4);
        DevicePreviewModel other = ViewModel.VisibleDevices.Single(device => device.CustomerDeviceNumber == 1);

        // Looks cards up through ContainerFromItem and throws if the items control has not created
        // a container for that device.
        DependencyObject CardContainer(DevicePreviewModel device) =>
            ManagementCardsItemsControl.ContainerFromItem(device)
            ?? throw new InvalidOperationException("The fixture card is not realized.");

        // Selecting another card first means any spill of the line-quality action into selection
        // would change the count away from 1.
        ToggleSelectionCheck(SelectionDescendants(CardContainer(other)).OfType<CheckBox>().Single());
        await SettleSelectionCheckAsync(this);
        RequireSelectionCheck(
            other.IsSelected && !target.IsSelected && ViewModel.SelectedDevices == 1,
            "The line-quality fixture needs another selected device to prove single-card scope.");

        // Snapshots taken before the dialog opens; AssertSingleCardScope compares against them
        // with Equals after every phase.
        var sessionRevision = target.LiveSessionRevision;
        var powerRevision = target.PowerOperationRevision;
        string copyBefore = fixtureCopiedDeviceId;

        void AssertSingleCardScope() => RequireSelectionCheck(
            other.IsSelected
            && !target.IsSelected
            && ViewModel.SelectedDevices == 1
            && Equals(target.LiveSessionRevision, sessionRevision)
            && Equals(target.PowerOperationRevision, powerRevision)
            && fixtureCopiedDeviceId == copyBefore,
            "The line-quality check changed selection, a session, power state or the copied device ID.");

        Button entry = SelectionDescendants(CardContainer(target))
            .OfType<Button>()
            .Single(button => AutomationProperties.GetAutomationId(button) == "CardLineQualityButton");
        RequireSelectionCheck(
            IsInteractiveCardChild(entry) && entry.IsTabStop,
            "Line quality must be a keyboard-accessible button excluded from card double-click.");
        // The dialog is read from the workspaceDialog field once it becomes non-null, and its
        // automation ID confirms that it is the line-quality dialog.
        InvokeSelectionCheck(entry);
        await WaitSelectionCheckAsync(() => workspaceDialog is not null);
        ContentDialog dialog = workspaceDialog;
        RequireSelectionCheck(
            AutomationProperties.GetAutomationId(dialog) == "LineQualityDialog",
            "The card did not open the line-quality dialog through the workspace dialog gate.");
        await SettleSelectionCheckAsync(dialog);

        // Dialog buttons are matched by the names PrimaryButton and CloseButton; texts are matched
        // by automation ID. Each lookup runs against the dialog's current tree.
        Button DialogButton(string name) =>
            SelectionDescendants(dialog).OfType<Button>().Single(button => button.Name == name);
        TextBlock DialogText(string automationId) =>
            SelectionDescendants(dialog).OfType<TextBlock>().Single(text => AutomationProperties.GetAutomationId(text) == automationId);

        Button primary = DialogButton("PrimaryButton");
        Button close = DialogButton("CloseButton");
        ProgressRing progress = SelectionDescendants(dialog)
            .OfType<ProgressRing>()
            .Single(ring => AutomationProperties.GetAutomationId(ring) == "LineQualityProgress");
        // While the request is still pending, the checks require: primary and entry disabled,
        // close enabled, progress ring active, no result yet, and exactly one recorded target
        // equal to the device's SystemDeviceId.
        RequireSelectionCheck(
            !dialog.IsPrimaryButtonEnabled
            && !primary.IsEnabled
            && close.IsEnabled
            && !entry.IsEnabled
            && progress.IsActive
            && progress.Visibility == Visibility.Visible
            && target.LineQualityResult is null
            && transport.LineQualityTargets.SequenceEqual(new[] { target.SystemDeviceId }),
            "A pending line check must show busy state, block duplicate submission and retain close/cancel.");
        AssertSingleCardScope();
        checks.Add(new
        {
            State = "line-quality-single-card-busy",
            Passed = true,
            Method = "native-automation-providers",
            PendingRequests = 1,
            CloseAvailable = true
        });

        // Completes the pending request successfully. The property pattern then requires the
        // fixture's three-sample values, and the dialog texts must contain the median, success
        // rate, jitter and sample count. The dialog must also be the same instance, with the error
        // text collapsed.
        transport.CompleteLineQuality(true);
        await WaitSelectionCheckAsync(() => target.LineQualityResult is not null);
        await SettleSelectionCheckAsync(dialog);
        DeviceLineQualityResult? result = target.LineQualityResult;
        bool resultShown =
            result is
            {
                Source: "server_proxy_http",
                SampleCount: 3,
                SuccessCount: 3,
                SuccessRate: 100d,
                MedianLatencyMs: 180d,
                P95LatencyMs: 210d,
                JitterMs: 50d,
                TimeoutCount: 0,
                QualityGrade: "A",
                QualityScore: 96d
            }
            && DialogText("LineQualityResultTitle").Text == "线路优秀"
            && DialogText("LineQualityMedian").Text.Contains("180", StringComparison.Ordinal)
            && DialogText("LineQualitySuccessRate").Text.Contains("100", StringComparison.Ordinal)
            && DialogText("LineQualityJitter").Text.Contains("50", StringComparison.Ordinal)
            && DialogText("LineQualitySamples").Text.Contains("3", StringComparison.Ordinal)
            && DialogText("LineQualityErrorText").Visibility == Visibility.Collapsed
            && !progress.IsActive
            && workspaceDialog == dialog
            && primary.IsEnabled
            && transport.LineQualityRequests == 1;
        RequireSelectionCheck(resultShown, "The native dialog did not present the target's synthetic three-sample result.");
        AssertSingleCardScope();
        await SettleSelectionCheckAsync(dialog);
        // Reactivates the owner window before the bitmap capture into outputDirectory.
        owner.Activate();
        await SettleSelectionCheckAsync(dialog);
        ResizeSmokeWindow.CaptureOfflineClient(owner, IOPath.Combine(outputDirectory, "line-quality-result.bmp"));
        checks.Add(new
        {
            State = "line-quality-result-visible",
            Passed = true,
            Grade = "A",
            Source = "server_proxy_http",
            Samples = 3,
            MedianLatencyMs = 180,
            SuccessRate = 100,
            JitterMs = 50,
            Storage = "in-memory-only"
        });

        // The retry must clear the previous result and disable primary as soon as the second
        // request is issued, so an old success is never shown as current.
        InvokeSelectionCheck(primary);
        await WaitSelectionCheckAsync(() => transport.LineQualityRequests == 2);
        RequireSelectionCheck(
            !primary.IsEnabled && target.LineQualityResult is null,
            "A retry must not leave the old success displayed as the pending result.");
        // Completes the second request as a failure, then waits for primary to re-enable. The
        // error text must be visible and non-empty, and no text block in the dialog may contain
        // the given marker string.
        transport.CompleteLineQuality(false);
        await WaitSelectionCheckAsync(() => dialog.IsPrimaryButtonEnabled);
        await SettleSelectionCheckAsync(dialog);
        TextBlock errorText = DialogText("LineQualityErrorText");
        bool failureShown =
            target.LineQualityResult is null
            && errorText.Visibility == Visibility.Visible
            && errorText.Text.Length > 0
            && !SelectionDescendants(dialog)
                .OfType<TextBlock>()
                .Any(text => text.Text.Contains("synthetic-secret-do-not-show", StringComparison.Ordinal))
            && primary.IsEnabled
            && close.IsEnabled
            && !progress.IsActive
            && workspaceDialog == dialog;
        RequireSelectionCheck(failureShown, "The failed check must retain a safe retryable dialog without reflecting server error text.");
        AssertSingleCardScope();
        checks.Add(new
        {
            State = "line-quality-safe-error-retry",
            Passed = true,
            Requests = 2,
            ErrorRedacted = true,
            RetryEnabled = true
        });

        // Leaves the third request pending and closes the dialog. The total of 4 requests is the
        // one sync plus three line-quality calls, all aimed at the target. A fourth line-quality
        // request would mean closing the dialog triggered a retry.
        InvokeSelectionCheck(primary);
        await WaitSelectionCheckAsync(() => transport.LineQualityRequests == 3);
        InvokeSelectionCheck(close);
        await WaitSelectionCheckAsync(() => workspaceDialog is null);
        await SettleSelectionCheckAsync(this);
        RequireSelectionCheck(
            transport.Requests == 4
            && transport.LineQualityRequests == 3
            && transport.LineQualityTargets.All(id => id == target.SystemDeviceId)
            && target.LineQualityResult is null
            && entry.IsEnabled,
            "Closing the dialog must cancel only its pending request and never trigger an automatic retry.");
        AssertSingleCardScope();
        checks.Add(new
        {
            State = "line-quality-close-cancels",
            Passed = true,
            CancelledRequests = 1,
            LineQualityRequests = 3,
            EntryEnabled = true,
            AutomaticRetries = 0,
            OtherTargets = 0
        });

        // Clears the bystander's selection so the page ends at 4 visible and 0 selected, which is
        // the state the run started from.
        InvokeSelectionCheck(ClearSelectionButton);
        await SettleSelectionCheckAsync(this);
        AssertSelectionSurface(4, 0, false);
        return checks;
    }

    /// <summary>
    /// Cross-checks the model counts, the footer checkbox, the checked card checkboxes and the
    /// footer summary. The card checkbox count must equal visible, so every card must be realized.
    /// The summary total is fixed at 4, the fixture size: for example, visible 2 and selected 0
    /// must read "显示 2 / 4 台 · 已选择 0 台".
    /// </summary>
    private void AssertSelectionSurface(int visible, int selected, bool all)
    {
        CheckBox[] cardBoxes = SelectionDescendants(ManagementCardsItemsControl).OfType<CheckBox>().ToArray();
        bool consistent =
            ViewModel.VisibleDeviceCount == visible
            && ViewModel.SelectedDevices == selected
            && ViewModel.IsAllVisibleSelected == all
            && SelectVisibleCheckBox.IsChecked == all
            && cardBoxes.Length == visible
            && cardBoxes.Count(box => box.IsChecked == true) == selected
            && ViewModel.WorkspaceFooterSummary == $"显示 {visible} / 4 台 · 已选择 {selected} 台";
        RequireSelectionCheck(consistent, "Native cards, footer checkbox and model selection diverged.");
    }

    /// <summary>
    /// Captures the current state as evidence. Group or Filter is null when the combo's selected
    /// item is not a DeviceGroupFilterModel, and Mode is null when SelectedValue is not a string.
    /// </summary>
    private object SelectionCheckEvidence(string state, SelectionFixtureTransport transport)
    {
        return new
        {
            State = state,
            Passed = true,
            Method = "native-automation-providers",
            VisibleDevices = ViewModel.VisibleDeviceCount,
            SelectedDevices = ViewModel.SelectedDevices,
            FooterChecked = SelectVisibleCheckBox.IsChecked,
            Group = (WorkspaceGroupCombo.SelectedItem as DeviceGroupFilterModel)?.Label,
            Filter = (WorkspaceFilterCombo.SelectedItem as DeviceGroupFilterModel)?.Key,
            Mode = WorkspaceModeCombo.SelectedValue as string,
            Requests = transport.Requests,
            ForbiddenRequests = transport.ForbiddenRequests,
            BrowserTiles = trackedTileWebViews.Count
        };
    }

    /// <summary>
    /// Toggles through the checkbox's automation peer rather than setting IsChecked, so the
    /// control's own bindings and handlers run. It requires the checkbox to be enabled and on
    /// screen, and throws if the peer lacks a toggle provider.
    /// </summary>
    private static void ToggleSelectionCheck(CheckBox checkBox)
    {
        AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(checkBox);
        RequireSelectionCheck(checkBox.IsEnabled && peer is not null && !peer.IsOffscreen(), "Native checkbox is not interactable.");
        (peer.GetPattern(PatternInterface.Toggle) as IToggleProvider
            ?? throw new InvalidOperationException("Native toggle provider is missing.")).Toggle();
    }

    /// <summary>
    /// Invokes through the button's automation peer, so the click, including any bound command,
    /// goes through the control's own handling. The same enabled and on-screen precondition applies
    /// as for toggling.
    /// </summary>
    private static void InvokeSelectionCheck(Button button)
    {
        AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(button);
        RequireSelectionCheck(button.IsEnabled && peer is not null && !peer.IsOffscreen(), "Native button is not interactable.");
        (peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider
            ?? throw new InvalidOperationException("Native invoke provider is missing.")).Invoke();
    }
}
