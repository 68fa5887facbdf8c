/*
 * Deduplicates and throttles authorization attempts per string key. AuthorizeAsync finds or
 * creates the key's state and, under that state's lock, takes one of three paths. It joins the
 * attempt in flight, fails fast during the cooldown that follows a failure, or starts a new
 * attempt detached from any caller's token. CompleteAuthorizationAsync records success or failure
 * and clears the in-flight marker. ResetFailure lets an explicit retry skip the cooldown. Results
 * travel as object and each caller casts them back to T.
 */
using System.Collections.Concurrent;

namespace WorkspaceAdminTools.Services.Identity;

/// <summary>
/// Serializes OAuth requests for each distinct authorization key. Concurrent callers
/// share one authorization, and a failed handshake enters a short failure-only
/// cooldown that protects Google from automatic browser/request churn.
/// </summary>
public sealed class GoogleOAuthAuthorizationCoordinator
{
    private readonly TimeSpan _failureCooldown;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly ConcurrentDictionary<string, AuthorizationState> _states =
        new(StringComparer.Ordinal);

    public static GoogleOAuthAuthorizationCoordinator Shared { get; } =
        new GoogleOAuthAuthorizationCoordinator();

    /// <summary>
    /// An injectable clock and cooldown make the timing rules deterministic. The defaults are two
    /// minutes and the system UTC clock.
    /// </summary>
    public GoogleOAuthAuthorizationCoordinator(
        TimeSpan? failureCooldown = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _failureCooldown = failureCooldown ?? TimeSpan.FromMinutes(2);
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<T> AuthorizeAsync<T>(
        string authorizationKey,
        Func<CancellationToken, Task<T>> authorize,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(authorizationKey);
        ArgumentNullException.ThrowIfNull(authorize);

        // State objects are never removed, so a key's failure record persists between calls.
        var state = _states.GetOrAdd(authorizationKey, _ => new());
        Task<object?> authorization;
        lock (state.SyncRoot)
        {
            if (state.InProgress is not null)
            {
                authorization = state.InProgress;
            }
            else if (state.LastFailure is not null && _utcNow() < state.RetryAfter)
            {
                authorization = Task.FromException<object?>(new InvalidOperationException(
                    "Google authorization did not complete. The app will not open another browser window " +
                    "automatically; retry after the current sign-in attempt has been resolved.",
                    state.LastFailure));
            }
            else
            {
                // RunContinuationsAsynchronously keeps waiting callers' continuations from running
                // inline on the thread that completes the attempt.
                var completion = new TaskCompletionSource<object?>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                state.InProgress = completion.Task;
                authorization = completion.Task;
                // CancellationToken.None means a single waiter cancelling cannot abort an attempt
                // that others share. authorize runs synchronously, while the lock is held, until
                // its first await.
                _ = CompleteAuthorizationAsync(
                    state, completion, authorize, CancellationToken.None);
            }
        }

        // WaitAsync lets this caller stop waiting on cancellation while the shared attempt
        // continues. Every caller of one key must expect the type the running attempt returns, or
        // the cast throws.
        return (T)(await authorization.WaitAsync(cancellationToken))!;
    }

    /// <summary>
    /// A user-initiated retry should be able to open Google's browser again,
    /// even during the failure-only cooldown.
    /// </summary>
    public void ResetFailure(string authorizationKey)
    {
        // Unknown keys are ignored, and a reset while an attempt is running changes nothing.
        if (!_states.TryGetValue(authorizationKey, out var state)) return;
        lock (state.SyncRoot)
        {
            if (state.InProgress is null)
            {
                state.LastFailure = null;
                state.RetryAfter = default;
            }
        }
    }

    private async Task CompleteAuthorizationAsync<T>(
        AuthorizationState state,
        TaskCompletionSource<object?> completion,
        Func<CancellationToken, Task<T>> authorize,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await authorize(cancellationToken);
            lock (state.SyncRoot)
            {
                state.LastFailure = null;
                state.RetryAfter = default;
            }
            completion.TrySetResult(result);
        }
        catch (Exception ex)
        {
            lock (state.SyncRoot)
            {
                state.LastFailure = ex;
                // For example, a failure at 10:00 with the default cooldown makes new attempts
                // fail fast until 10:02.
                state.RetryAfter = _utcNow() + _failureCooldown;
            }
            completion.TrySetException(ex);
        }
        finally
        {
            lock (state.SyncRoot)
            {
                // Clears the marker only if it still refers to this attempt's task.
                if (ReferenceEquals(state.InProgress, completion.Task))
                {
                    state.InProgress = null;
                }
            }
        }
    }

    private sealed class AuthorizationState
    {
        public object SyncRoot { get; } = new();
        public Task<object?>? InProgress { get; set; }
        public Exception? LastFailure { get; set; }
        public DateTimeOffset RetryAfter { get; set; }
    }
}
