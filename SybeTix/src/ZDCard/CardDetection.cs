using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Util;

namespace SybeTix.ZDCard;

/// <summary>
/// Owns the startup SD-card enumeration: runs it, publishes the resulting card set into
/// <see cref="SDCardState"/>, and flips <see cref="SDCardState.IsKnown"/>.
/// </summary>
/// <remarks>
/// <para>
/// One enumeration serves every caller: concurrent callers queue on a gate, and a caller that finds the
/// state already known returns without enumerating again.
/// </para>
/// <para>
/// The read is bounded (<see cref="Budget"/>). When the enumeration fails or does not answer within the
/// budget, the state stays unknown; a slow read still publishes once it lands, unless a card event
/// arrived in the meantime.
/// </para>
/// <para>
/// <see cref="Enumerate"/> is a delegate so the budget and publish logic do not depend on the drive
/// watcher directly.
/// </para>
/// </remarks>
public static class CardDetection
{
    /// <summary>The enumeration to run; null until wired, in which case nothing is enumerated.</summary>
    public static Func<Task<IReadOnlyList<DetectedCard>>>? Enumerate;

    /// <summary>Receives diagnostic lines; null discards them.</summary>
    public static Action<string>? Log;

    /// <summary>
    /// How long a read waits for the enumeration before answering.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(5);

    /// <summary>Serialises enumeration reads so concurrent callers do not walk the drives in parallel.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static readonly object StateGate = new();
    private static IReadOnlyList<DetectedCard> _lastResult = Array.Empty<DetectedCard>();

    /// <summary>
    /// Cards (manifest <c>cardId</c> plus foreign flag) as of the last publication. Empty before the
    /// first publication.
    /// </summary>
    public static IReadOnlyList<DetectedCard> LastResult
    {
        get { lock (StateGate) return _lastResult; }
    }

    /// <summary>True when the last publication contained this card with a manifest written on another machine.</summary>
    public static bool IsForeign(string cardId)
    {
        // Matches card ids case-insensitively, the same as the inserted set.
        lock (StateGate)
            return _lastResult.Any(c => c.ForeignDevice &&
                string.Equals(c.CardId, cardId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The one fact-establishing path for the startup card set. Returns immediately when the state is
    /// already known; otherwise runs (or joins) the single enumeration and waits up to
    /// <see cref="Budget"/> for it, then publishes whatever set the read produced.
    /// </summary>
    /// <returns>True when the state holds a real set (known); false when there is no enumerator wired or
    /// the enumeration failed or stalled past the budget — the state then stays unknown.</returns>
    public static async Task<bool> EnsureKnownAsync(string caller)
    {
        if (SDCardState.IsKnown)
            return true;
        if (Enumerate == null)
            return false;

        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked under the gate: a caller that queued behind a read which has since
            // published returns without enumerating a second time.
            if (SDCardState.IsKnown)
                return true;
            return await EnumerateOnceAsync(caller).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Unconditionally re-enumerates drives and re-publishes, bypassing the known short-circuit.
    /// </summary>
    public static async Task<bool> RefreshAsync(string caller)
    {
        // With no enumerator wired this reports the current state instead of false, so a state
        // already known stays reported as known.
        if (Enumerate == null)
            return SDCardState.IsKnown;

        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await EnumerateOnceAsync(caller).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<bool> EnumerateOnceAsync(string caller)
    {
        // Records the notification counter before reading so Publish can tell whether an insert or
        // remove event raced with this read.
        var versionAtStart = SDCardState.UpdateCount;
        Task<IReadOnlyList<DetectedCard>> reading;
        try
        {
            // Starting the delegate can throw synchronously; that is caught here apart from a
            // failure of the returned task.
            reading = Enumerate!();
        }
        catch (Exception ex)
        {
            Log?.Invoke($"[CardDetection] enumeration failed ({caller}): {ex.GetType().Name} {ex.Message}; card state stays unknown");
            return false;
        }

        bool finished;
        IReadOnlyList<DetectedCard> cards;
        try
        {
            (finished, cards) = await TaskTimeout.WaitAsync(reading, Budget).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"[CardDetection] enumeration failed ({caller}): {ex.GetType().Name} {ex.Message}; card state stays unknown");
            return false;
        }

        if (finished)
        {
            Publish(cards, versionAtStart, caller, late: false);
            // Reports IsKnown rather than true, since Publish is what flips the state.
            return SDCardState.IsKnown;
        }

        // Slow read: answer for now, but keep the task so its real result still publishes when it lands —
        // a card event that arrived while it was pending supersedes it through Publish's version check.
        _ = reading.ContinueWith(task =>
        {
            if (task.IsFaulted)
            {
                Log?.Invoke($"[CardDetection] enumeration failed after the {Budget.TotalSeconds:0}s budget ({caller}): {task.Exception?.GetBaseException().GetType().Name}; card state stays unknown");
                return;
            }
            // A canceled read publishes nothing and logs nothing, leaving the state unknown.
            if (task.IsCanceled)
                return;
            Publish(task.Result, versionAtStart, caller, late: true);
        }, TaskScheduler.Default);

        Log?.Invoke($"[CardDetection] enumeration did not answer within {Budget.TotalSeconds:0}s ({caller}); " +
            "card state stays unknown until it does");
        return false;
    }

    /// <summary>
    /// Applies the cards a read produced and flips the state known. A card event that landed during the
    /// read supersedes it (its set already stands), so only the state flips.
    /// </summary>
    private static void Publish(IReadOnlyList<DetectedCard> cards, int versionAtStart, string caller, bool late)
    {
        // A null set from the enumerator is treated as "no cards inserted", which still makes the
        // state known.
        cards ??= Array.Empty<DetectedCard>();
        var ids = cards.Count > 0 ? string.Join(",", cards.Select(c => c.CardId)) : "no cards inserted";
        // Any notification since the read began means the event's set is newer, so the read's
        // cards are dropped and only the known flag flips.
        if (SDCardState.UpdateCount != versionAtStart)
        {
            SDCardState.MarkKnown();
            Log?.Invoke($"[CardDetection] enumeration {(late ? "finished after the budget" : "finished")} ({caller}): {ids}; " +
                "superseded by a card event that arrived while it ran, so the event's set stands");
            return;
        }

        // LastResult is replaced before the inserts fire, so handlers of Changed or BecameKnown
        // already see the matching foreign flags.
        lock (StateGate) _lastResult = cards;
        foreach (var card in cards)
            SDCardState.NotifyInserted(card.CardId);
        SDCardState.MarkKnown();
        Log?.Invoke(late
            ? $"[CardDetection] enumeration finished after the {Budget.TotalSeconds:0}s budget ({caller}): {ids}; card state is now known"
            : $"[CardDetection] enumerated ({caller}): {ids}");
    }
}
