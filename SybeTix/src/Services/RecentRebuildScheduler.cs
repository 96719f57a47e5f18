namespace SybeTix.Services;

/// <summary>
/// Serialises "rebuild the list from current facts" passes and coalesces
/// requests that arrive while one is running into exactly one extra pass after
/// it.
///
/// This type owns only the flight bookkeeping; the rebuild itself is the pass
/// handed to the constructor.
/// </summary>
public sealed class RecentRebuildScheduler
{
    private readonly Func<Task> _pass;
    private readonly Action<int>? _onCoalesced;
    private readonly Action<string>? _logError;

    private bool _inFlight;
    private TaskCompletionSource? _queued;

    /// <param name="pass">The complete rebuild body.</param>
    /// <param name="onCoalesced">Invoked once per request that was folded into a queued pass.</param>
    /// <param name="logError">Invoked once per pass that threw.</param>
    public RecentRebuildScheduler(
        Func<Task> pass,
        Action<int>? onCoalesced = null,
        Action<string>? logError = null)
    {
        _pass = pass ?? throw new ArgumentNullException(nameof(pass));
        _onCoalesced = onCoalesced;
        _logError = logError;
    }

    /// <summary>Passes that have been started.</summary>
    public int Passes { get; private set; }

    /// <summary>Passes that threw. They are reported and not retried; the next
    /// request runs a fresh pass, so a transient failure cannot wedge the queue.</summary>
    public int Failures { get; private set; }

    public async Task RequestAsync()
    {
        if (_inFlight)
        {
            // Counts every request folded into the pending pass; the count is never reset, so the
            // callback sees a running total across the scheduler's lifetime.
            _onCoalesced?.Invoke(++_coalesced);

            // Created lazily by the first request to arrive during a pass; later arrivals reuse
            // it, so any number of overlapping requests add exactly one extra pass.
            _queued ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            // Every request that arrives during a pass shares the one queued
            // pass and waits for it to finish.
            await _queued.Task;
            return;
        }

        // No lock guards this flag, so coalescing assumes every RequestAsync call comes from one
        // synchronisation context, such as the UI thread.
        _inFlight = true;

        // A pass that absorbed queued requests serves their waiters; one that did
        // not serves nobody. A pass that throws must not leave the callers
        // behind it waiting forever.
        TaskCompletionSource? serving = null;
        try
        {
            while (true)
            {
                Passes++;
                await _pass();

                // The finished pass covers every request that was queued
                // before it started.
                serving?.TrySetResult();
                serving = null;

                // Requests that arrived during the pass just run leave a queued source; the loop
                // takes it and runs once more, and stops when nothing new arrived.
                if (_queued == null)
                {
                    break;
                }

                // The source is moved into "serving" before the next pass starts, so requests
                // arriving during that pass create a fresh source for a further pass.
                serving = _queued;
                _queued = null;
            }
        }
        catch (Exception ex)
        {
            Failures++;

            _logError?.Invoke($"[RecentGames] rebuild pass failed: {ex.GetType().Name}: {ex.Message} StackTrace: {ex.StackTrace}");
            throw;
        }
        finally
        {
            // On a throw, both the waiters of the pass that failed and any queued behind it are
            // released instead of hanging; only the original caller sees the exception.
            serving?.TrySetResult();
            _queued?.TrySetResult();
            _queued = null;
            _inFlight = false;
        }
    }

    private int _coalesced;
}
