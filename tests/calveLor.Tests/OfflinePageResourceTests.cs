/*
 * Checks that each offline page or script is embedded in the assembly that holds
 * WindowsClientVersion, under the manifest resource name in its theory row. It also checks that
 * the resource's text contains every marker that row lists, each matched by an ordinal,
 * case-sensitive search.
 */
namespace calveLor.Tests;

/// <summary>
/// The offline pages that --iphone-radar-preview, --iphone-dual-smoke and --resize-smoke read from
/// the app's assembly, read the way their loaders read them.
/// </summary>
public sealed class OfflinePageResourceTests
{
    [Theory]
    [InlineData("RalteVel.IPhoneRadarPreview.html", new[] { "</head>", "id=\"preview-root\"" })]
    [InlineData("RalteVel.IPhoneRadarPreviewModel.js", new[] { "window.RalteVelIPhoneRadarPreviewModel" })]
    [InlineData("RalteVel.IPhoneRadarPreview.js", new[] { "window.RalteVelIPhoneRadarPreview", "mount(config)", "dispose()", "status: 'ready'" })]
    [InlineData("RalteVel.OfflineIPhoneDual.html", new[] { "window.RalteVelIPhoneDualSmokeFixture", "runNativeStage(phase)", "window.RalteVelIPhoneDualUI", "getState", "window.__ralteVelIPhoneDualIdentity", "window.__ralteVelIPhoneDualDocument", "id=\"iphone-dual-capture\"", "id=\"iphone-dual-binding\"", "id=\"iphone-dual-settings\"", "class=\"cbd-hint\"", "class=\"cbd-advice\"" })]
    [InlineData("RalteVel.OfflineBrateBexSidebar.html", new[] { "<head>", "</body>", "window.sidebarFixture", "class=\"ga3-player-sdk-container\"", "id=\"offline-phone\"", "class=\"phone-label\"", "class=\"_tool_bar_zoki4_1\"", "_top_icon_list_zoki4_319", "id=\"fixture-more\"", "id=\"fixture-menu\"", "id=\"fixture-confirmation\"", "id=\"fixture-cancel\"" })]
    public void EachPageShipsUnderItsNameWithWhatItsLoaderUses(string name, string[] required)
    {
        // GetManifestResourceStream returns null for a name that is not embedded, so a missing
        // page fails on the null check before any reading.
        using var stream = typeof(WindowsClientVersion).Assembly.GetManifestResourceStream(name);
        Assert.NotNull(stream);
        using var reader = new StreamReader(stream);
        var text = reader.ReadToEnd();

        // Assert.All checks every marker and reports each one that is missing, not just the first.
        Assert.All(required, part => Assert.Contains(part, text, StringComparison.Ordinal));
    }
}
