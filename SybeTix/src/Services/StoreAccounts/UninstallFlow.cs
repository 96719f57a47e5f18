/*
 * Decides when uninstall is offered, logs a confirmed uninstall and hands it to a caller-supplied
 * remover, and watches for removals that outlast the flow. UninstallWatch tracks one removal by
 * package family name and ends it on the first of three signals: the task, a matching package
 * event, or a library change showing the game gone. WatchLateRemoval logs if the removal task is
 * still running a set time later.
 */
namespace SybeTix.Services.StoreAccounts;

public enum UninstallFrom { Tile, GameOptions }

public static class UninstallFlow
{
    public static readonly TimeSpan LateRemovalAfter = TimeSpan.FromSeconds(60);

    public static bool ShowUninstall(bool installed, bool acceptedAsGame, StoreCapabilities providerCapabilities,
        bool running, bool operationInProgress) =>
        installed
        && acceptedAsGame
        && providerCapabilities.HasFlag(StoreCapabilities.UninstallHeadless)
        && !running
        && !operationInProgress;

    public static string FromLabel(UninstallFrom from) => from == UninstallFrom.GameOptions ? "game-options" : "library";

    public static string ConfirmedLine(string title, UninstallFrom from, bool warnSaves) =>
        $"[Uninstall] confirmed '{title}' from={FromLabel(from)} warnSaves={warnSaves.ToString().ToLowerInvariant()}";

    public static Task<bool> OnConfirmed(string title, string pfn, UninstallFrom from, bool warnSaves,
        Func<string, string, Task<bool>> remove, Action<string> log)
    {
        // The confirmation is logged before remove runs, so it is recorded even if remove throws.
        log(ConfirmedLine(title, from, warnSaves));
        return remove(pfn, title);
    }

    public static Task WatchLateRemoval(Task<bool> removal, string pfn, string endedBy, TimeSpan after,
        Action<string> log, Func<TimeSpan, Task>? delay = null)
    {
        // This continuation runs only when the removal faults and reads its Exception, marking it
        // observed so it is not reported as an unobserved task exception; the continuation itself
        // is discarded.
        removal.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        if (removal.IsCompleted)
            return Task.CompletedTask;

        Func<TimeSpan, Task> wait = delay ?? (d => Task.Delay(d));
        return Task.Run(async () =>
        {
            // Exceptions from the delay or from log are swallowed, so the returned task does not
            // fault.
            try
            {
                var first = await Task.WhenAny(removal, wait(after)).ConfigureAwait(false);
                // Logs only when the timer wins and the removal is still running; TotalSeconds is
                // truncated, so an after of 90.5 s prints 90.
                if (first != removal && !removal.IsCompleted)
                    log(LateRemovalLine(pfn, (int)after.TotalSeconds, endedBy));
            }
            catch
            {
            }
        });
    }

    public static string LateRemovalLine(string pfn, int seconds, string endedBy) =>
        $"[Uninstall] removal of '{pfn}' still pending {seconds} s after flow ended by {endedBy}";

    /// <summary>
    /// A null, zero or negative dbId prints none, as do an empty pfn or productId; the id is
    /// formatted with invariant culture.
    /// </summary>
    public static string IdentityLine(string title, int? dbId, string pfn, string? productId, string itemType) =>
        $"[GameLaunchOverlay] '{title}' listens on dbId={(dbId.HasValue && dbId.Value > 0 ? dbId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none")} "
        + $"pfn={(string.IsNullOrEmpty(pfn) ? "none" : pfn)} productId={(string.IsNullOrEmpty(productId) ? "none" : productId)} item={itemType}";
}

/// <summary>
/// Holds one removal at a time: Begin resets it, only the first End after Begin returns true and
/// records its reason, and later signals return false.
/// </summary>
public sealed class UninstallWatch
{
    public const string ByTask = "task";
    public const string ByPackageEvent = "package-event";
    public const string ByLibraryChange = "library-change";

    public string? Pfn { get; private set; }
    public bool Pending { get; private set; }
    public string? EndedBy { get; private set; }

    public void Begin(string pfn)
    {
        Pfn = pfn;
        Pending = true;
        EndedBy = null;
    }

    public bool EndByTask() => End(ByTask);

    /// <summary>
    /// Only a package event whose pfn matches the watched one, ignoring case, ends the watch; an
    /// empty pfn on either side never matches.
    /// </summary>
    public bool EndByPackageEvent(string completedPfn) =>
        !string.IsNullOrEmpty(completedPfn) && !string.IsNullOrEmpty(Pfn)
        && string.Equals(completedPfn, Pfn, StringComparison.OrdinalIgnoreCase)
        && End(ByPackageEvent);

    public bool EndByLibraryChange(bool stillInstalled) => !stillInstalled && End(ByLibraryChange);

    private bool End(string by)
    {
        if (!Pending) return false;
        Pending = false;
        EndedBy = by;
        return true;
    }
}
