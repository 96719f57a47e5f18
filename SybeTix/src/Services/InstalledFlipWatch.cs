using System;
namespace SybeTix.Services;

/// <summary>
/// Coalesced install checks for the launch overlay: one read runs at a time, asks that arrive
/// while it runs are served by one more read with the latest reason, and the flip is decided once.
/// The gate is sampled before each read; while it names a holder, nothing is read.
/// </summary>
/// <typeparam name="T">what the read resolves the game to</typeparam>
/// <param name="gate">the open rule, null when a read is safe</param>
/// <param name="find">the read, run on a worker thread</param>
public sealed class InstalledFlipWatch<T>(
    string label,
    Func<string?> gate,
    Func<(T? game, InstallLookupResult result)> find,
    Action<T, string> flip,
    Action<string> log,
    Func<DateTime>? utcNow = null) where T : class
{
    // Latest wins: a backlog of asks while a read runs becomes one more read, never a queue.
    System.Threading.Tasks.Task<bool>? running;
    bool again, flipped, stopped;
    string reason = string.Empty;

    // Identical outcomes within QuietFor are logged once.
    string? lastOutcome;
    DateTime lastLoggedUtc;
    readonly object sync = new();
    readonly Func<DateTime> clock = utcNow ?? (() => DateTime.UtcNow);

    public bool Flipped { get { lock (sync) return flipped; } }

    public void Stop() { lock (sync) stopped = true; }

    /// <returns>True when the flip ran, either in this check or in an earlier one.</returns>
    public System.Threading.Tasks.Task<bool> CheckAsync(string reason)
    {
        lock (sync)
        {
            // Flipped is tested before stopped, so callers still get true after Stop once the flip
            // has run.
            if (flipped) return System.Threading.Tasks.Task.FromResult(true);
            if (stopped) return System.Threading.Tasks.Task.FromResult(false);
            // Any running loop reads again and reason under the lock before its next pass, so this
            // ask is served with the latest reason.
            again = true;
            this.reason = reason;
            // ??= keeps at most one loop; later asks join its task instead of starting another.
            return running ??= System.Threading.Tasks.Task.Run<bool>(ReadLoop);
        }
    }

    // Reads until an ask is left unanswered or the game is found, then flips once.
    bool ReadLoop()
    {
        while (true)
        {
            string reason;
            lock (sync)
            {
                // Clearing running under the same lock CheckAsync uses means an ask either sets
                // again before this test or starts a fresh loop after it.
                if (flipped || stopped || !again) { running = null; return flipped; }
                // Cleared before the read, so an ask that arrives during the read causes exactly
                // one more pass.
                again = false;
                reason = this.reason;
            }
            T? found = default;
            string? holder;
            string result;
            try
            {
                // The gate and the read run outside the lock, so CheckAsync never waits on them.
                holder = gate();
                if (holder is not null)
                    result = "not read";
                else
                {
                    var (game, meaning) = find();
                    // A game counts only with RowFound; a game returned with any other result is
                    // dropped.
                    found = meaning == InstallLookupResult.RowFound ? game : null;
                    result = meaning switch
                    {
                        InstallLookupResult.RowFound when game is not null => "row found",
                        InstallLookupResult.NotInstalled => "not installed",
                        _ => "not found",
                    };
                }
            }
            catch (Exception failure)
            {
                // A failed read is logged like any other outcome and is retried only if another
                // ask arrives.
                holder = null;
                result = "failed (" + failure.GetType().Name + ")";
            }
            Note(reason, holder, result);
            if (found is null) continue;
            lock (sync)
            {
                running = null;
                // A Stop that lands during the read wins, and the game is not flipped.
                if (stopped) return false;
                flipped = true;
            }
            // Runs outside the lock on the worker thread; flipped was set first, so this runs
            // once.
            flip(found, reason);
            return true;
        }
    }

    void Note(string reason, string? holder, string result)
    {
        var outcome = $"gate {holder ?? "none"}, {result}";
        var now = clock();
        lock (sync)
        {
            // Found always speaks; other outcomes are not repeated within QuietFor.
            if (result != "row found" && outcome == lastOutcome && now - lastLoggedUtc < QuietFor)
                return;
            lastOutcome = outcome;
            lastLoggedUtc = now;
        }
        log($"[GameLaunchOverlay] install check {label} ({reason}): {outcome}");
    }

    // Span within which an identical outcome is not logged again.
    public static readonly TimeSpan QuietFor = TimeSpan.FromSeconds(2);
}
