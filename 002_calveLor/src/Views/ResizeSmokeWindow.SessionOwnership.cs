/*
 * Runs a scripted check of which browser session owns the device's live view. It seeds the wall
 * tile's WebView2 from a fixture page, then shows two things: a blocked handoff keeps the old
 * document, and a completed handoff leaves the tile at about:blank. It then opens a separate
 * DeviceViewerWindow on the same source and changes the wall zoom five times; meanwhile the tile
 * must stay released and the viewer's page must keep its identity and a ticking clock. Closing the
 * viewer must fire its release event and restore the tile at the last zoom width with a single
 * navigation. Each stage asserts and then appends a record to ownershipChecks, and later stages
 * depend on the state earlier ones leave behind.
 */
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text.Json;
using calveLor.Services;
using calveLor.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;

namespace calveLor.Views;

public sealed partial class ResizeSmokeWindow : Window {
    /// <summary>
    /// The environment is only handed to the detached viewer; the tile reuses the existing
    /// tileWebView control.
    /// </summary>
    private async Task CheckSessionOwnershipAsync(CoreWebView2Environment environment, Uri fixtureUri) {
        // Seed the tile through its observable source, not by painting an image.
        // The native tile owns a genuine WebView2 session that can later be
        // released by handoff and reloaded from the same source.
        int tileNavigationCount = 0;
        // Counts every navigation the tile control starts for the rest of the method; later checks
        // compare this running count against snapshots taken at each stage.
        tileWebView.NavigationStarting += (_, __) => tileNavigationCount++;
        var tile = new TileScenario { owner = this, fixtureUri = fixtureUri };
        // The scenario handler is attached before any tileDevice property is set, so it observes
        // the seeding changes as well as everything after them.
        tileDevice.PropertyChanged += tile.OnTileDevicePropertyChanged;
        int seedWidth = BrateBexLiveViewUriBuilder.PhoneWidthForZoom(81);
        // Layout is set to the seed width before the URI is assigned, so the settled read below
        // can check the page against that same width.
        SetTileLayout(seedWidth);
        tileDevice.RawLiveViewUri = fixtureUri;
        tileDevice.TileLiveActive = true;
        tileDevice.LiveViewUri = BrateBexLiveViewUriBuilder.BuildTileUri(fixtureUri, seedWidth);
        // Waits until the page reports the seed width; the identity it returns is the baseline
        // that later checks compare against.
        var seeded = await ReadSettledStateAsync(tileWebView, expectedWidth: seedWidth);
        string initialDocument = seeded.GetProperty("identity").GetString()!;
        // The lease is granted and live state cleared before suspending; the fail-closed check
        // later requires both to still hold after the blocked handoff.
        tileDevice.SetDetachedViewerLease(1);
        tileDevice.TileLiveActive = false;
        tileDevice.LiveViewUri = null;
        // Cancels only navigations to about:blank, so the release navigation is blocked while any
        // other navigation still passes; the finally block removes it even if SuspendAsync throws.
        TypedEventHandler<CoreWebView2, CoreWebView2NavigationStartingEventArgs> blockLateTileNavigation = (_, args) => {
            if (string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) args.Cancel = true;
        };
        tileWebView.CoreWebView2.NavigationStarting += blockLateTileNavigation;
        bool handoffFailedClosed;
        try {
            // The 600 ms timeout bounds the wait, and a false result is what counts as failing
            // closed here.
            handoffFailedClosed = !await DeviceTileWebViewHandoff.SuspendAsync(tileWebView,
                TimeSpan.FromMilliseconds(600));
        } finally {
            tileWebView.CoreWebView2.NavigationStarting -= blockLateTileNavigation;
        }
        // A false return alone is not enough: the lease must still be held, the tile must still be
        // inactive, and the page must still report the seeded identity.
        handoffFailedClosed = handoffFailedClosed
            && tileDevice.HasDetachedViewerLease(1)
            && !tileDevice.TileLiveActive;
        if (handoffFailedClosed) {
            var stillServing = await ReadStateAsync(tileWebView);
            handoffFailedClosed =
                stillServing.GetProperty("identity").GetString() == initialDocument;
        }
        Assert(handoffFailedClosed,
            "A cancelled browser handoff falsely reported that its old document had been released.");
        ownershipChecks.Add(new {device = "cancelled-handoff-fails-closed", firstReleased = false,
            secondReleased = false, failedClosed = true});
        // This second attempt runs with the blocker removed and no explicit timeout, so the
        // about:blank navigation can go through.
        bool tileReleased = await DeviceTileWebViewHandoff.SuspendAsync(tileWebView);
        Assert(tileReleased,"Native tile browser did not release its document before detached open.");
        // SuspendAsync hides the tile but intentionally leaves the same native
        // document loaded.  Prove the stronger condition before granting the
        // provider a second mobile document: the tile browser must be at
        // about:blank, otherwise closing one player could stop another.
        Assert(string.Equals(tileWebView.Source?.AbsoluteUri, "about:blank",
            StringComparison.OrdinalIgnoreCase)
            && (await ReadStateAsync(tileWebView)).ValueKind == JsonValueKind.Null,
            "Handoff only hid the tile; its old provider document is still alive.");
        ownershipChecks.Add(new {
            device = "tile-document-released-before-open",
            initialDocumentSeeded = initialDocument is not null, tileReleased = true});

        // A second independent native session must load the same observable
        // source.  The controlled page records its identity and tick clock; if
        // the detached surface were replaced, the identity would change, and
        // if it stalled, the tick clock would stop advancing.
        var viewer = new DeviceViewerWindow(tileDevice, fixtureUri, environment);
        viewers.Add(viewer);
        // Reads ViewerWebView by reflection over public and non-public instance fields; if the
        // field is missing or null, the method throws InvalidOperationException rather than
        // continuing without a browser.
        var viewerWebView = (WebView2)typeof(DeviceViewerWindow).GetField("ViewerWebView",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(viewer)
            ?? throw new InvalidOperationException("Could not inspect independent ownership fixture.");
        int detachedNavigationCount = 0;
        viewerWebView.NavigationStarting += (_, __) => detachedNavigationCount++;
        viewer.Activate();
        viewer.AppWindow.Resize(FitDesktop(410, 820));
        await ReadReadyStateAsync(viewerWebView);
        await Task.Delay(800);
        // Baseline for the viewer: the identity must stay the same, and the tick count must end
        // strictly higher after the zoom loop.
        var initialState = await ReadStateAsync(viewerWebView);
        string initialDocumentIdentity = initialState.GetProperty("identity").GetString()!;
        int initialTileTicks = initialState.GetProperty("ticks").GetInt32();
        // Snapshots taken here keep navigations made during viewer startup from counting against
        // the zoom loop.
        int tileNavigationsBeforeZoom = tileNavigationCount;
        int detachedNavigationsBeforeZoom = detachedNavigationCount;
        int latestWidth = seedWidth;
        // Exercise the zoom path deterministically, then close the viewer.
        // It must restore the latest wall width.
        foreach (int zoom in new[] { 104, 50, 150, 81, 136 }) {
            // Each step imitates a wall resize by setting the layout, turning tile live state back
            // on and assigning a new tile URI at that width.
            latestWidth = BrateBexLiveViewUriBuilder.PhoneWidthForZoom(zoom);
            SetTileLayout(latestWidth);
            tileDevice.TileLiveActive = true;
            tileDevice.LiveViewUri = BrateBexLiveViewUriBuilder.BuildTileUri(fixtureUri, latestWidth);
            await Task.Delay(350);
            // After 350 ms the device must again show the viewer open, the tile inactive and no
            // live URI, even though this step just set both; the tile page must also still read as
            // null.
            Assert(tileDevice.IsDetachedViewerOpen && !tileDevice.TileLiveActive
                && tileDevice.LiveViewUri is null,
                "A wall resize or late result reclaimed detached ownership.");
            var stillReleased = await ReadStateAsync(tileWebView);
            Assert(stillReleased.ValueKind == JsonValueKind.Null,
                "Wall scaling revived its released browser document.");
        }
        var settledDetached = await ReadStateAsync(viewerWebView);
        // The condition remains strict: no replacement document and an
        // advancing tick clock.
        bool detachedDocumentKept = tileNavigationCount == tileNavigationsBeforeZoom
            && detachedNavigationCount == detachedNavigationsBeforeZoom
            && settledDetached.GetProperty("identity").GetString() == initialDocumentIdentity
            && settledDetached.GetProperty("ticks").GetInt32() > initialTileTicks;
        // Requires zero new navigations on both controls across all five steps, the same viewer
        // identity, and a tick count above the baseline.
        Assert(detachedDocumentKept,
            "Changing the wall width reloaded, replaced, or stalled the independent browser.");
        ownershipChecks.Add(new {
            device = "wall-zoom-does-not-reclaim-detached",
            tileNavigations = tileNavigationCount - tileNavigationsBeforeZoom,
            detachedNavigations = detachedNavigationCount - detachedNavigationsBeforeZoom,
            zoomsExercised = 5, browserLive = true,
            sameDocument = true, documentTicked = true});

        bool released = false;
        bool browserGoneAtRelease = false;
        int tileNavigationsBeforeRestore = tileNavigationCount;
        // CoreWebView2 is captured before closing, so the probe below targets the session object
        // that was released.
        var coreWebView = viewerWebView.CoreWebView2;
        // Both flags are set inside the event, and WaitUntilAsync polls released to know the close
        // has finished.
        viewer.BrowserSessionReleasedEvent += (_, __) => {
            released = true;
            browserGoneAtRelease = true;
        };
        // The window only releases its browser; the tile takes the device back at the latest width.
        viewer.BrowserSessionReleasedEvent += new DetachedViewerScenario { viewer = viewer, tile = tile, latestWidth = latestWidth }.OnBrowserSessionReleased;
        viewer.CloseForCleanup();
        await WaitUntilAsync(() => Task.FromResult(released),
            "Closed independent browser never released its session.");
        // browserActive becomes true only when the script call on the captured CoreWebView2
        // throws; a successful call leaves it false and fails the assertion.
        bool browserActive = false;
        try { await coreWebView!.ExecuteScriptAsync("window.smoke || null"); }
        catch { browserActive = true; }
        // Waits for the tile page to settle at the last zoom width before the viewer is dropped
        // from viewers.
        var updatedTile = await ReadSettledStateAsync(tileWebView, expectedWidth: latestWidth);
        viewers.Remove(viewer);
        // Exactly one tile navigation is allowed since the close, and the resulting identity must
        // differ from the seeded one, showing a fresh load rather than the old document.
        Assert(browserGoneAtRelease && browserActive
            && !tileDevice.IsDetachedViewerOpen && tileDevice.TileLiveActive
            && tileNavigationCount - tileNavigationsBeforeRestore == 1
            && updatedTile.GetProperty("identity").GetString() != initialDocument,
            "Closing independent view did not release before a single latest-width wall restoration.");
        // Stores the width the page reports as a double beside the requested latestWidth, so the
        // two can be compared in the record.
        ownershipChecks.Add(new {device = "close-restores-latest-wall-width-once",
            releasedBeforeQueryEndExit = browserGoneAtRelease,
            browserActiveAfterRelease = browserActive,
            restorationNavigations = tileNavigationCount - tileNavigationsBeforeRestore,
            tileWidth = latestWidth,
            restoredWidth = updatedTile.GetProperty("width").GetDouble(), tileLive = true});
    }
}
