/*
 * Drives a WebView2 fixture page with OS-level mouse input and checks, through page state read by
 * script, that the input arrived as trusted DOM events in the expected places.
 * AssertStableAndClickAsync checks the page width, clicks four fixture buttons through
 * ClickSidebarSelectorAsync and runs the drag. It then confirms the page identity is unchanged and
 * records a check entry. ExerciseNativeDragAsync presses, moves in eight steps and releases over
 * the phone element, then tests the recorded samples against the line from (0.22, 0.44) to (0.82,
 * 0.74). Both methods count the page's "hits" and "drags" arrays before acting, so only entries
 * added afterwards are examined.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace calveLor.Views;

public sealed partial class ResizeSmokeWindow : Window
{
    /// <summary>
    /// The page must be at the expected width and keep its document while each fixture button
    /// takes one trusted native click and the phone a native drag; the step is then recorded.
    /// </summary>
    private async Task AssertStableAndClickAsync(
        Window owner,
        FrameworkElement ownerRoot,
        WebView2 webView,
        string host,
        string state,
        int navigationCount,
        int navigationDelta,
        int expectedWidth)
    {
        var before = await ReadStateAsync(webView);
        Assert(before.GetProperty("width").GetDouble() == expectedWidth,
            $"{host} {state}: the page is not at the expected width {expectedWidth}.");
        // Skip(previousHits) later uses this count to look only at hits produced by this step's
        // clicks.
        var previousHits = before.GetProperty("hits").GetArrayLength();
        var buttons = new[] { "a", "b", "c", "d" };
        foreach (var id in buttons)
            await ClickSidebarSelectorAsync(owner, ownerRoot, webView, "#" + id);
        var drag = await ExerciseNativeDragAsync(webView, owner, ownerRoot, host, state);
        var after = await ReadStateAsync(webView);
        Assert(after.GetProperty("identity").GetString() == before.GetProperty("identity").GetString(),
            $"{host} {state}: the page was replaced during native input.");
        // Take limits the result to four entries, and SequenceEqual then requires them in the
        // exact order a, b, c, d.
        var hits = after.GetProperty("hits").EnumerateArray().Skip(previousHits).Take(buttons.Length).ToArray();
        Assert(hits.Select(hit => hit.GetProperty("id").GetString()).SequenceEqual(buttons) &&
               hits.All(hit => hit.GetProperty("trusted").GetBoolean()),
            $"{host} {state}: native clicks did not reach each fixture button as trusted input.");
        // The drag summary returned by ExerciseNativeDragAsync is stored in the shared checks list
        // next to the navigation counts.
        checks.Add(new { host, action = state, navigationCount, navigationDelta, width = expectedWidth, drag, passed = true });
    }

    private static async Task<object> ExerciseNativeDragAsync(
        WebView2 webView,
        Window owner,
        FrameworkElement ownerRoot,
        string surface,
        string state)
    {
        // The rectangle is read once, so every target point below is based on the layout as it was
        // before the drag.
        var raw = await webView.CoreWebView2.ExecuteScriptAsync(
            "(() => {const p=document.getElementById('phone').getBoundingClientRect();return {x:p.left,y:p.top,width:p.width,height:p.height};})()");
        using var document = JsonDocument.Parse(raw);
        var phone = document.RootElement;
        await Task.Delay(100);

        // The drag starts 22% across and 44% down the phone; a phone at x=100 with width 200 gives
        // a CSS x of 144.
        var startPoint = CssPointToScreen(
            owner,
            ownerRoot,
            webView,
            phone.GetProperty("x").GetDouble() + 0.22 * phone.GetProperty("width").GetDouble(),
            phone.GetProperty("y").GetDouble() + 0.44 * phone.GetProperty("height").GetDouble());
        // The pointer is moved and allowed to settle over the start point before the press, so the
        // pointerdown lands there.
        SendMouseMoveAbsolute(startPoint.X, startPoint.Y);
        await Task.Delay(150);

        // Counted before the press, so earlier drags are left out of the samples.
        var previousCount = (await ReadStateAsync(webView))
            .GetProperty("drags").GetArrayLength();
        var pressed = false;
        try
        {
            SendMouseButton(2);
            // The flag is set only after the press call returns, so the finally block sends a
            // release only when a press was sent and an exception cannot leave the button held.
            pressed = true;
            await Task.Delay(100);
            for (var step = 1; step <= 8; step++)
            {
                // Step 8 reaches (0.82, 0.74) and step 4 gives (0.52, 0.59); the slope is 0.3 /
                // 0.6 = 0.5, which the trajectory check uses.
                var normalizedX = 0.22 + 0.6 * step / 8d;
                var normalizedY = 0.44 + 0.3 * step / 8d;
                var point = CssPointToScreen(
                    owner,
                    ownerRoot,
                    webView,
                    phone.GetProperty("x").GetDouble() + normalizedX * phone.GetProperty("width").GetDouble(),
                    phone.GetProperty("y").GetDouble() + normalizedY * phone.GetProperty("height").GetDouble());
                SendMouseMoveAbsolute(point.X, point.Y);
                await Task.Delay(100);
            }
        }
        finally
        {
            if (pressed)
                SendMouseButton(4);
        }

        // The pause gives the page time to record pointerup before the state is read.
        await Task.Delay(120);
        var samples = (await ReadStateAsync(webView))
            .GetProperty("drags")
            .EnumerateArray()
            .Skip(previousCount)
            .ToArray();
        // The serialized samples go into every failure message below to aid diagnosis.
        var events = JsonSerializer.Serialize(samples.Select(sample => new
        {
            type = sample.GetProperty("type").GetString(),
            id = sample.GetProperty("id").GetString(),
            trusted = sample.GetProperty("trusted").GetBoolean(),
            buttons = sample.GetProperty("buttons").GetInt32(),
            nx = sample.GetProperty("nx").GetDouble(),
            ny = sample.GetProperty("ny").GetDouble(),
            domNx = sample.GetProperty("domNx").GetDouble(),
            domNy = sample.GetProperty("domNy").GetDouble()
        }));

        // One pointerdown plus at least eight moves and a pointerup are required, so fewer than
        // ten samples means events were dropped or the drag never completed.
        Assert(
            samples.Length >= 10
                && samples[0].GetProperty("type").GetString() == "pointerdown"
                && samples[^1].GetProperty("type").GetString() == "pointerup",
            $"{surface} {state}: native drag trajectory incomplete. Fixture events: {events}");

        var maxTrajectoryError = 0d;
        foreach (var sample in samples)
        {
            Assert(
                sample.GetProperty("trusted").GetBoolean(),
                "Untrusted synthetic DOM input cannot pass the native drag gate. Fixture events: " + events);
            var sampleX = sample.GetProperty("nx").GetDouble();
            // The expected y on the line is 0.44 + (x − 0.22) × 0.5; for nx 0.52 this is 0.59. The
            // larger error of the nx/ny and domNx/domNy pairs is kept.
            var error = Math.Abs(sample.GetProperty("ny").GetDouble() - (0.44 + (sampleX - 0.22) * 0.5));
            error = Math.Max(
                error,
                Math.Abs(sample.GetProperty("domNy").GetDouble()
                    - (0.44 + (sample.GetProperty("domNx").GetDouble() - 0.22) * 0.5)));
            maxTrajectoryError = Math.Max(maxTrajectoryError, error);
            Assert(
                error <= 0.035,
                $"{surface} {state}: captured drag coordinates drifted. Fixture events: {events}");
        }

        var first = samples[0];
        var last = samples[^1];
        // The worst of the four endpoint distances must stay within the same 0.035 tolerance as
        // the path.
        var maxEndpointError = new[]
        {
            Math.Abs(first.GetProperty("nx").GetDouble() - 0.22),
            Math.Abs(first.GetProperty("ny").GetDouble() - 0.44),
            Math.Abs(last.GetProperty("nx").GetDouble() - 0.82),
            Math.Abs(last.GetProperty("ny").GetDouble() - 0.74)
        }.Max();
        Assert(
            maxEndpointError <= 0.035,
            $"{surface} {state}: drag endpoints missed normalized targets. Fixture events: {events}");

        // The summary becomes the drag field of the check entry recorded by the caller.
        return new
        {
            Count = samples.Length,
            MaxTrajectoryError = maxTrajectoryError,
            MaxEndpointError = maxEndpointError,
            Passed = true
        };
    }
}
