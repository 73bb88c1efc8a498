/*
 * Coordinates a one-time revocation of a prepared update with its confirmation, with both guarded
 * by one lock. Once WatchCancellation has registered a token, cancellation triggers RevokeAsync
 * unless Confirm has already run, and Confirm refuses once revocation has been requested.
 * RevokeAsync runs abort and then release at most once per attempt, shares the in-flight task with
 * concurrent callers, and allows a retry after a failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace calveLor.Services;

/// <summary>
/// Revokes a prepared update once when its cancellation token fires before
/// the handoff is confirmed.
/// </summary>
internal sealed class PreparedClientUpdateHandoff
{
    private readonly Func<Task> abort;

    private readonly object gate;

    private readonly Action release;

    private CancellationTokenRegistration cancellationRegistration;

    private bool confirmed;

    private bool revoked;

    /// <summary>
    /// Set when revocation starts and never cleared, so Confirm keeps refusing even after a failed
    /// attempt.
    /// </summary>
    private bool revocationRequested;

    /// <summary>
    /// The in-flight attempt shared by concurrent callers; it is reset to null on failure so the
    /// next RevokeAsync starts over.
    /// </summary>
    private Task<bool>? revocation;

    public PreparedClientUpdateHandoff(
        Func<Task> abort,
        Action release)
    {
        this.abort = abort;
        this.release = release;
        gate = new object();
    }

    internal void WatchCancellation(
        CancellationToken cancellationToken)
    {
        var registration = cancellationToken.Register(() =>
        {
            ObserveRevocationAsync();
        });
        lock (gate)
        {
            // If the token was already cancelled, Register ran the callback synchronously and the
            // flags may already be set, so the registration is dropped.
            if (confirmed || revoked || revocationRequested)
            {
                registration.Unregister();
            }
            else
            {
                cancellationRegistration = registration;
            }
        }
    }

    private async Task ObserveRevocationAsync()
    {
        try
        {
            await RevokeAsync();
        }
        catch (Exception)
        {
            // Callers that need the failure observe it through RevokeAsync.
        }
    }

    internal void Confirm()
    {
        lock (gate)
        {
            if (revoked || revocationRequested)
            {
                throw new OperationCanceledException("更新已取消。");
            }

            confirmed = true;
            cancellationRegistration.Unregister();
        }
    }

    internal Task<bool> RevokeAsync(
        bool includeConfirmed = false)
    {
        TaskCompletionSource<bool> completion;
        lock (gate)
        {
            if (revoked)
            {
                return Task.FromResult(true);
            }
            if (revocation is not null)
            {
                return revocation;
            }
            // A confirmed handoff reports false unless includeConfirmed forces revocation.
            if (confirmed && !includeConfirmed)
            {
                return Task.FromResult(false);
            }

            revocationRequested = true;
            cancellationRegistration.Unregister();
            // Awaiters' continuations are not run inline on the thread that completes the task.
            completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            revocation = completion.Task;
        }

        // Called outside the lock, so abort and release run without holding gate.
        RevokeCoreAsync(completion);
        return completion.Task;
    }

    private async Task RevokeCoreAsync(
        TaskCompletionSource<bool> completion)
    {
        try
        {
            await abort();
            // Runs only after abort succeeds; if either call throws, revoked stays false.
            release();
            lock (gate)
            {
                revoked = true;
            }
            completion.TrySetResult(true);
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                revocation = null;
            }
            completion.TrySetException(exception);
        }
    }
}
