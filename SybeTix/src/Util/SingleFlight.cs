using System.Collections.Concurrent;

namespace SybeTix.Util;

// Coalesces concurrent callers that ask for the same key onto one execution of
// work() via Lazy, so N callers pay for one. Entries self-remove once the flight
// settles, whether it ended in success, exception, or cancel: a caller whose
// token fires has only left the WaitAsync -- the underlying task still completes
// and its continuation runs.
public sealed class SingleFlight<T>
{
    private readonly ConcurrentDictionary<string, Lazy<Task<T>>> _flights =
        new ConcurrentDictionary<string, Lazy<Task<T>>>(StringComparer.Ordinal);

    public int InFlightCount => _flights.Count;

    public async Task<T> RunAsync(string key, Func<Task<T>> work, CancellationToken ct = default)
    {
        Lazy<Task<T>> created = null;

        var lazy = _flights.GetOrAdd(
            key,
            _ => created = new Lazy<Task<T>>(() => Start(work), LazyThreadSafetyMode.ExecutionAndPublication));

        // Only the caller that actually won the GetOrAdd race arms the removal.
        if (ReferenceEquals(lazy, created))
        {
            lazy.Value.ContinueWith(
                _ => Forget(key, lazy),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        return ct.CanBeCanceled
            ? await lazy.Value.WaitAsync(ct).ConfigureAwait(false)
            : await lazy.Value.ConfigureAwait(false);
    }

    // Remove only if the key still maps to this exact flight -- otherwise this
    // completion must not evict a newer flight enqueued for the same key.
    private void Forget(string key, Lazy<Task<T>> flight)
    {
        ((ICollection<KeyValuePair<string, Lazy<Task<T>>>>)_flights)
            .Remove(new KeyValuePair<string, Lazy<Task<T>>>(key, flight));
    }

    public void Clear() => _flights.Clear();

    private static Task<T> Start(Func<Task<T>> work)
    {
        try
        {
            return work();
        }
        catch (Exception ex)
        {
            return Task.FromException<T>(ex);
        }
    }
}
