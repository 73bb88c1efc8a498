/*
 * Defines record shapes for preview measurements (label text, combo box state, workspace layout
 * and rectangle bounds) and an HTTP handler that serves fixed responses for the device selector.
 * The handler expects the first request to be a POST to user/info, and answers it with four fixed
 * devices. After that it accepts line-quality POSTs for one account and device, and holds each one
 * open until CompleteLineQuality supplies a response or cancellation arrives. Counters track
 * total, forbidden, line-quality and cancelled requests. Disposing the handler cancels any request
 * that is still waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using calveLor.Services;

namespace calveLor.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// One preview label: its text, whether it loaded, its opacity and foreground opacity, and
    /// where it sits.
    /// </summary>
    private sealed record FilterPreviewText(
        string Text,
        bool Loaded,
        double Opacity,
        PreviewBounds Bounds,
        double ForegroundOpacity);

    /// <summary>
    /// Result of checking a combo box: how many items it has, its selected index, and whether the
    /// selection matches ExpectedLabel.
    /// </summary>
    private sealed record ComboPreview(
        bool Success,
        string Control,
        string ExpectedLabel,
        int Items,
        int SelectedIndex,
        bool SelectionMatches,
        PreviewBounds Bounds,
        FilterPreviewText[] Labels);

    /// <summary>
    /// Measured rectangles of the workspace regions, plus flags for each layout rule that was
    /// checked.
    /// </summary>
    private sealed record WorkspaceLayoutPreview(
        bool Success,
        PreviewBounds[] Controls,
        PreviewBounds FilterBar,
        PreviewBounds Commands,
        PreviewBounds Viewport,
        PreviewBounds Footer,
        bool NonOverlapping,
        bool FixedRows,
        bool BatchVisible,
        bool NoViewportOverlap,
        bool CommandsLeftAligned);

    private sealed partial record PreviewBounds(
        double X,
        double Y,
        double Width,
        double Height)
    {
        /// <summary>
        /// Right edge, for example X 10 and Width 40 give 50.
        /// </summary>
        public double Right => X + Width;

        /// <summary>
        /// Bottom edge, for example Y 20 and Height 30 give 50.
        /// </summary>
        public double Bottom => Y + Height;
    }

    /// <summary>
    /// Serves the device selector from fixed data without reaching remote
    /// services, and rejects every request it does not expect.
    /// </summary>
    private sealed partial class SelectionFixtureTransport : HttpMessageHandler
    {
        /// <summary>
        /// Device ids of accepted line-quality requests in arrival order; the check below only lets
        /// "offline-selection-4" through.
        /// </summary>
        public List<string> LineQualityTargets { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Counted before any check, so rejected requests also raise the count, and the first
            // request has the value 1.
            Requests++;
            // Requests > 1 keeps a line check from being the first call, and the null test allows
            // only one check to wait at a time; a second check arriving meanwhile falls through to
            // the rejection below.
            if (request.Method == HttpMethod.Post &&
                request.RequestUri?.AbsoluteUri == ClientEnvironment.ApiBaseUrl + "api/user/devices/line-quality" &&
                Requests > 1 &&
                pendingLineQuality is null)
            {
                var body = await request.Content.ReadAsStringAsync(cancellationToken);
                string targetId;
                using (var document = JsonDocument.Parse(body))
                {
                    var account = document.RootElement.GetProperty("account").GetString();
                    // A null id becomes empty, which then fails the comparison; a missing property
                    // makes GetProperty throw instead.
                    targetId = document.RootElement.GetProperty("system_device_id").GetString() ?? "";
                    if (account != "offline-selection-fixture" || targetId != "offline-selection-4")
                    {
                        ForbiddenRequests++;
                        throw new InvalidOperationException(
                            "The line-quality fixture rejected another account or device.");
                    }
                }

                LineQualityRequests++;
                LineQualityTargets.Add(targetId);
                // Continuations run asynchronously, so the caller's code after its await does not
                // run inline inside CompleteLineQuality's TrySetResult.
                var completion = new TaskCompletionSource<HttpResponseMessage>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                pendingLineQuality = completion;
                try
                {
                    // WaitAsync lets a cancelled request stop waiting without completing the
                    // shared source.
                    return await completion.Task.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Also reached when Dispose cancels the source, because the cancelled task
                    // surfaces as an OperationCanceledException.
                    CancelledLineQualityRequests++;
                    throw;
                }
                finally
                {
                    // Frees the slot so the next line check can be accepted; the reference test
                    // leaves any newer pending source untouched.
                    if (ReferenceEquals(pendingLineQuality, completion))
                        pendingLineQuality = null;
                }
            }

            // Any request other than the first one, when it is a POST to user/info, is refused.
            if (request.Method != HttpMethod.Post ||
                request.RequestUri?.AbsoluteUri != ClientEnvironment.ApiBaseUrl + "api/user/info" ||
                Requests != 1)
            {
                ForbiddenRequests++;
                throw new InvalidOperationException(
                    "The selection fixture forbids this API request.");
            }

            // Builds devices numbered 1 to 4; for example, number 1 gives id "offline-selection-1"
            // and connected_days "71".
            var devices = Enumerable.Range(1, 4).Select(number => new
            {
                system_device_id = $"offline-selection-{number}",
                device_run_name = $"离线演示 {number}",
                connected_days = (number + 70).ToString(),
                status = "active",
                online_status = "ONLINE",
                device_platform = "android",
                network = new
                {
                    ip = $"10000000000000000{number}",
                    country_code = "HK",
                    country_id = "15",
                    group_name = "演示分组",
                    tags = new[] { "演示标签" }
                }
            });
            var json = JsonSerializer.Serialize(new
            {
                status = "ok",
                data = new
                {
                    account = "offline-selection-fixture",
                    total_count = 0,
                    items = devices
                }
            });
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// Completes the pending line-quality request with a synthetic
        /// success or failure response.
        /// </summary>
        public void CompleteLineQuality(bool success)
        {
            // Throws when no check is waiting, for example before the request arrives or after it
            // was cancelled and cleared.
            var completion = pendingLineQuality
                ?? throw new InvalidOperationException("No synthetic line check is pending.");
            // Success returns 200 with fixed metrics for device 4; failure returns 503 with an
            // error body.
            var json = success
                ? JsonSerializer.Serialize(new
                {
                    status = "ok",
                    data = new
                    {
                        system_device_id = "offline-selection-4",
                        source = "server_proxy_http",
                        checked_at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        sample_count = 3,
                        success_count = 3,
                        timeout_count = 0,
                        success_rate = 100,
                        median_latency_ms = 180,
                        p95_latency_ms = 210,
                        jitter_ms = 50,
                        quality_grade = "A",
                        quality_score = 96
                    }
                })
                : JsonSerializer.Serialize(new
                {
                    status = "error",
                    error = "LINE_QUALITY_FAILED",
                    message = "synthetic-secret-do-not-show"
                });
            // TrySetResult fails if the source was already completed or cancelled. That can happen
            // before the awaiting request's finally block has cleared the slot.
            if (!completion.TrySetResult(new HttpResponseMessage(success
                    ? HttpStatusCode.OK
                    : HttpStatusCode.ServiceUnavailable)
                {
                    Content = new StringContent(
                        json,
                        System.Text.Encoding.UTF8,
                        "application/json")
                }))
            {
                throw new InvalidOperationException("The synthetic line check was already completed.");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Cancels a waiting check so its caller does not hang after the handler is disposed.
            if (disposing)
                pendingLineQuality?.TrySetCanceled();
            base.Dispose(disposing);
        }
    }
}
