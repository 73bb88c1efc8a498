/*
 * Drives an update prompt: it checks for a newer client version, installs it while reporting
 * progress, and then hands off to a restart callback, exposing the result as bindable properties.
 * All mutable state is guarded by one lock. A revision counter, raised when an install starts and
 * on Dispose, lets late results from superseded work be discarded. CheckAsync and InstallAsync
 * start background work and return a shared completion task, so repeated calls join the running
 * operation, and starting an install cancels a running check. Notifications, progress updates and
 * the restart callback go through Dispatch to the synchronization context captured at
 * construction.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace calveLor.Services;

internal sealed class ClientUpdateCoordinator : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// FailureDetail compares against this value to tell an update that passed validation apart
    /// from one that did not.
    /// </summary>
    private const string ReadyToInstallDetail = "点击更新 · 自动重启";

    private readonly Func<CancellationToken, Task<ClientUpdateInfo>> check;
    private readonly Func<ClientUpdateInfo, IProgress<ClientUpdateProgress>, CancellationToken, Task> install;
    /// <summary>
    /// Both hooks default to no-ops for the delegate constructor; only the service constructor
    /// replaces them.
    /// </summary>
    private readonly Action confirmPrepared = () => { };
    private readonly Func<bool, Task> revokePrepared = _ => Task.CompletedTask;
    private readonly Action applyReady;
    private readonly TimeProvider timeProvider;
    private readonly TimeSpan checkInterval;
    private readonly object gate = new();
    /// <summary>
    /// Captured on the constructing thread; when it is null, Dispatch runs everything inline on the
    /// calling thread.
    /// </summary>
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    /// <summary>
    /// Cancelled only by Dispose; every check and install token is linked to it, so disposal
    /// cancels both kinds of work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>
    /// Held so InstallAsync can cancel an in-flight check.
    /// </summary>
    private CancellationTokenSource? checkCancellation;
    private Task? checkTask;
    private Task? installTask;
    /// <summary>
    /// Throttles checks: with the default interval, a check at time t makes calls before t plus
    /// five minutes return at once. It is cleared only when a check is cancelled without being
    /// superseded.
    /// </summary>
    private DateTimeOffset? lastCheckAt;
    private ClientUpdateInfo? availableUpdate;
    private UpdateState state = UpdateState.Hidden;
    private string detailText = string.Empty;
    private double progressValue;
    private bool indeterminate;
    /// <summary>
    /// Raised only by InstallAsync and Dispose. Async work captures the value at start and drops
    /// its result if the value has changed since.
    /// </summary>
    private int revision;
    private bool disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ClientUpdateCoordinator(
        ClientUpdateService service,
        string currentVersion,
        Action applyReady)
        : this(
            token => service.CheckForUpdateAsync(currentVersion, token),
            (update, progress, token) => service.StartAutomaticUpdateAsync(update, progress, token),
            applyReady)
    {
        // These two hooks replace the no-op defaults, so only this constructor confirms or revokes
        // a prepared handoff.
        confirmPrepared = service.ConfirmAutomaticUpdateHandoff;
        revokePrepared = service.RevokeAutomaticUpdateHandoffAsync;
    }

    internal ClientUpdateCoordinator(
        Func<CancellationToken, Task<ClientUpdateInfo>> check,
        Func<ClientUpdateInfo, IProgress<ClientUpdateProgress>, CancellationToken, Task> install,
        Action applyReady,
        TimeProvider? timeProvider = null,
        TimeSpan? checkInterval = null)
    {
        this.check = check ?? throw new ArgumentNullException(nameof(check));
        this.install = install ?? throw new ArgumentNullException(nameof(install));
        this.applyReady = applyReady ?? throw new ArgumentNullException(nameof(applyReady));
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // A null interval means five minutes, and a null clock means the system clock, so tests
        // can inject both.
        this.checkInterval = checkInterval ?? TimeSpan.FromMinutes(5);
    }

    public bool IsVisible
    {
        get
        {
            lock (gate)
            {
                return !disposed && state != UpdateState.Hidden;
            }
        }
    }

    public bool CanInstall
    {
        get
        {
            lock (gate)
            {
                return !disposed
                    && availableUpdate is not null
                    && state is UpdateState.Available or UpdateState.Failed;
            }
        }
    }

    public string TargetVersionLabel
    {
        get
        {
            lock (gate)
            {
                return FormatTargetVersion(availableUpdate?.Version);
            }
        }
    }

    /// <summary>
    /// Math.Floor truncates, so a progress of 42.7 shows as 42. The default arm covers Hidden and
    /// Available. Reading TargetVersionLabel takes gate again, which works because Monitor locks
    /// are reentrant.
    /// </summary>
    public string ButtonText
    {
        get
        {
            lock (gate)
            {
                return state switch
                {
                    UpdateState.Installing => indeterminate
                        ? "正在更新…"
                        : $"下载中 {Math.Floor(progressValue):0}%",
                    UpdateState.Failed => "重试更新",
                    UpdateState.Handoff => "正在重启…",
                    _ => TargetVersionLabel is { Length: > 0 } label
                        ? "更新至 " + label
                        : "有新版本"
                };
            }
        }
    }

    public string DetailText
    {
        get
        {
            lock (gate)
            {
                return detailText;
            }
        }
    }

    public double ProgressValue
    {
        get
        {
            lock (gate)
            {
                return progressValue;
            }
        }
    }

    public bool IsProgressVisible
    {
        get
        {
            lock (gate)
            {
                return !disposed && state is UpdateState.Installing or UpdateState.Handoff;
            }
        }
    }

    public bool IsIndeterminate
    {
        get
        {
            lock (gate)
            {
                return state == UpdateState.Handoff || indeterminate;
            }
        }
    }

    public Task CheckAsync(CancellationToken cancellationToken = default)
    {
        int expectedRevision;
        CancellationTokenSource cancellation;
        TaskCompletionSource completion;
        lock (gate)
        {
            // Checks are refused during an install or handoff, so a check cannot overwrite the
            // Installing or Handoff state.
            if (disposed || installTask is not null || state == UpdateState.Handoff
                || cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            if (checkTask is not null)
            {
                return checkTask;
            }

            DateTimeOffset now = timeProvider.GetUtcNow();
            // This runs after the join test, so a running check is still returned even within the
            // interval.
            if (lastCheckAt is DateTimeOffset previous && now - previous < checkInterval)
            {
                return Task.CompletedTask;
            }

            // The time is recorded before the check runs, so a failing check still counts toward
            // the throttle.
            lastCheckAt = now;
            expectedRevision = revision;
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            checkCancellation = cancellation;
            // Callers only ever see this task complete successfully, because the worker finishes
            // it with TrySetResult in every path.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            checkTask = completion.Task;
        }

        _ = CheckCoreAsync(expectedRevision, cancellation, completion);
        return completion.Task;
    }

    private async Task CheckCoreAsync(
        int expectedRevision,
        CancellationTokenSource cancellation,
        TaskCompletionSource completion)
    {
        try
        {
            // A null result is handled and hides the prompt.
            ClientUpdateInfo? result = await check(cancellation.Token).ConfigureAwait(false);
            lock (gate)
            {
                // A result is dropped if the coordinator was disposed, if the check was cancelled,
                // or if an install started after the check began.
                if (disposed || cancellation.IsCancellationRequested || revision != expectedRevision)
                {
                    return;
                }

                // The stored copy cannot be changed through the settable properties of the object
                // the checker returned.
                availableUpdate = result?.Snapshot();
                state = availableUpdate is null ? UpdateState.Hidden : UpdateState.Available;
                detailText = availableUpdate is null ? string.Empty : AvailableDetail(availableUpdate);
                progressValue = 0;
                indeterminate = false;
            }

            NotifyChanged();
        }
        catch (Exception)
        {
        }
        finally
        {
            lock (gate)
            {
                // Clearing the time lets an immediate retry happen after a caller cancellation.
                // When InstallAsync or Dispose caused the cancel, the raised revision keeps the
                // throttle in place.
                if (cancellation.IsCancellationRequested && revision == expectedRevision)
                {
                    lastCheckAt = null;
                }

                // The slot is cleared only if it still belongs to this run.
                if (ReferenceEquals(checkTask, completion.Task))
                {
                    checkTask = null;
                    checkCancellation = null;
                }
            }

            cancellation.Dispose();
            completion.TrySetResult();
        }
    }

    public Task InstallAsync(CancellationToken cancellationToken = default)
    {
        int expectedRevision;
        CancellationTokenSource cancellation;
        ClientUpdateInfo update;
        TaskCompletionSource completion;
        lock (gate)
        {
            if (disposed || state == UpdateState.Handoff || cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            // A second call joins the running install rather than starting another.
            if (installTask is not null)
            {
                return installTask;
            }

            if (availableUpdate is null)
            {
                return Task.CompletedTask;
            }

            // Raising the revision voids any in-flight check result and any late progress or
            // outcome from an earlier install.
            expectedRevision = ++revision;
            update = availableUpdate.Snapshot();
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            installTask = completion.Task;
            // The state switches to Installing and is announced before any work starts, so the
            // button changes at once.
            state = UpdateState.Installing;
            detailText = "下载完成后自动重启";
            progressValue = 0;
            indeterminate = true;
            checkCancellation?.Cancel();
        }

        NotifyChanged();
        _ = InstallCoreAsync(update, expectedRevision, cancellation, completion);
        return completion.Task;
    }

    private async Task InstallCoreAsync(
        ClientUpdateInfo update,
        int expectedRevision,
        CancellationTokenSource cancellation,
        TaskCompletionSource completion)
    {
        try
        {
            // Calls the revoke hook with true before installing, the same call the failure path
            // makes for cleanup. Dispose passes false.
            await revokePrepared(true).ConfigureAwait(false);
            // A cancellation during revoke jumps to the catch block, which shows the cancelled
            // message.
            cancellation.Token.ThrowIfCancellationRequested();

            // Report synchronously from the updater. Dispatching through the captured
            // synchronization context would allocate an unbounded queue for every block
            // when the UI thread is busy.
            InlineProgress progress = new(value => Dispatch(() =>
            {
                lock (gate)
                {
                    // Stale reports are dropped: after disposal, after cancellation, after a newer
                    // install, or once the state has left Installing.
                    if (disposed || cancellation.IsCancellationRequested
                        || revision != expectedRevision || state != UpdateState.Installing)
                    {
                        return;
                    }

                    // A NaN or infinite ratio shows 0. Otherwise the ratio is scaled and clamped,
                    // so 0.375 gives 37.5 and 1.2 gives 100.
                    progressValue = double.IsFinite(value.ProgressRatio)
                        ? Math.Clamp(value.ProgressRatio * 100d, 0d, 100d)
                        : 0d;
                    indeterminate = value.IsIndeterminate;
                    // An updater message containing this substring switches the detail text to the
                    // verification wording.
                    detailText = value.Message.Contains("校验", StringComparison.Ordinal)
                        ? "正在校验更新包"
                        : "下载完成后自动重启";
                }

                NotifyChanged();
            }));

            await install(update, progress, cancellation.Token).ConfigureAwait(false);
            // Cancellation that arrives after install returns still counts as a failure, so
            // disposal never leads into a handoff.
            cancellation.Token.ThrowIfCancellationRequested();

            lock (gate)
            {
                if (disposed || revision != expectedRevision)
                {
                    return;
                }

                state = UpdateState.Handoff;
                detailText = "更新已就绪";
                progressValue = 100d;
                indeterminate = true;
            }

            NotifyChanged();
            // An exception from the confirm hook or applyReady faults this task and lands in the
            // catch block below, which marks the install Failed.
            await ApplyReadyOnContextAsync(expectedRevision).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failed revoke takes priority in the detail text over both cancellation and the
            // validation-based message.
            bool cleanupFailed = false;
            try
            {
                await revokePrepared(true).ConfigureAwait(false);
            }
            catch (Exception)
            {
                cleanupFailed = true;
            }

            lock (gate)
            {
                // The revoke above still runs after Dispose; only the state update is skipped.
                if (disposed || revision != expectedRevision)
                {
                    return;
                }

                state = UpdateState.Failed;
                indeterminate = false;
                detailText = cleanupFailed
                    ? "更新器尚未退出，请重试"
                    : cancellation.IsCancellationRequested
                        ? "更新已取消，可重试"
                        : FailureDetail(update);
            }

            NotifyChanged();
        }
        finally
        {
            lock (gate)
            {
                // The finally block also runs after the early returns, so the install slot is
                // always released for this run.
                if (ReferenceEquals(installTask, completion.Task))
                {
                    installTask = null;
                }
            }

            cancellation.Dispose();
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// The action is posted, so it may run after Dispose or a newer install. The state is checked
    /// again before the hooks are called, and a stale run completes without calling them.
    /// </summary>
    private Task ApplyReadyOnContextAsync(int expectedRevision)
    {
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try
            {
                lock (gate)
                {
                    if (disposed || revision != expectedRevision || state != UpdateState.Handoff)
                    {
                        completion.TrySetResult();
                        return;
                    }
                }

                confirmPrepared();
                applyReady();
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        });

        return completion.Task;
    }

    /// <summary>
    /// Accepts an optional v or V, three numeric parts of one to four digits each, and optional
    /// pre-release and build suffixes, which are removed. For example, V1.20.3-beta.2+b5 gives
    /// v1.20.3, while 1.2 gives an empty string. The length cap keeps the regex input short.
    /// </summary>
    private static string FormatTargetVersion(string? version)
    {
        if (string.IsNullOrEmpty(version) || version.Length > 64)
        {
            return string.Empty;
        }

        Match match = Regex.Match(
            version,
            @"\A[vV]?(?<number>[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4})(?:-[A-Za-z0-9]+(?:[.-][A-Za-z0-9]+)*)?(?:\+[A-Za-z0-9]+(?:[.-][A-Za-z0-9]+)*)?\z",
            RegexOptions.CultureInvariant);
        return match.Success ? "v" + match.Groups["number"].Value : string.Empty;
    }

    /// <summary>
    /// Only the two handled exception types become detail text; any other exception from validation
    /// propagates.
    /// </summary>
    private static string AvailableDetail(ClientUpdateInfo update)
    {
        try
        {
            ClientUpdateService.ValidateAutomaticUpdate(update);
            return ReadyToInstallDetail;
        }
        catch (InvalidOperationException)
        {
            return "此版本暂不支持自动更新";
        }
        catch (InvalidDataException)
        {
            return "更新信息暂不可用";
        }
    }

    /// <summary>
    /// An update that passes validation gets the generic retry text; an invalid one keeps its
    /// validation message.
    /// </summary>
    private static string FailureDetail(ClientUpdateInfo update)
    {
        string detail = AvailableDetail(update);
        return detail == ReadyToInstallDetail ? "更新失败，可重试" : detail;
    }

    /// <summary>
    /// Runs inline when there is no captured context or when the caller is already on it, so calls
    /// from the UI thread are synchronous.
    /// </summary>
    private void Dispatch(Action action)
    {
        if (context is null || SynchronizationContext.Current == context)
        {
            action();
            return;
        }

        context.Post(_ => action(), null);
    }

    /// <summary>
    /// An empty property name signals that every property changed. Disposal is checked when the
    /// posted action runs, so a notification queued before Dispose is dropped.
    /// </summary>
    private void NotifyChanged() =>
        Dispatch(() =>
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        });

    /// <summary>
    /// Repeated calls are ignored. Raising the revision voids all in-flight work, and cancelling
    /// lifetime stops it. The revoke then runs in the background, and its errors are ignored.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            ++revision;
            lifetime.Cancel();
        }

        _ = RevokeOnDisposeAsync();
    }

    private async Task RevokeOnDisposeAsync()
    {
        try
        {
            await revokePrepared(false).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A check moves Hidden to Available or back. An install moves to Installing, then to Handoff
    /// or Failed, and a Failed state can be installed again.
    /// </summary>
    private enum UpdateState
    {
        Hidden,
        Available,
        Installing,
        Failed,
        Handoff
    }

    /// <summary>
    /// Calls the callback on the reporting thread, unlike Progress&lt;T&gt;, which posts each
    /// report to its captured context.
    /// </summary>
    private sealed class InlineProgress : IProgress<ClientUpdateProgress>
    {
        public InlineProgress(Action<ClientUpdateProgress> report) => this.report = report;
        private readonly Action<ClientUpdateProgress> report;

        public void Report(ClientUpdateProgress value) => report(value);
    }
}
