using System.Threading;
using System.Threading.Tasks;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The single place that decides when an open view does its own Epic check.
/// </summary>
public sealed class EpicUpdateViewGate
{
    /// <summary>
    /// This goes from 0 to 1 once, on the first Start, and is never reset. Any later call, from any
    /// thread, gets null.
    /// </summary>
    private int _started;

    public bool Started => Volatile.Read(ref _started) == 1;

    /// <summary>
    /// Starts the check this view asks of Epic, once per view instance. Null if the
    /// view already asked.
    /// </summary>
    public Task<EpicUpdateInfo?>? Start(System.Func<Task<EpicUpdateInfo?>> check) =>
        Interlocked.Exchange(ref _started, 1) == 0 ? check() : null;
}
