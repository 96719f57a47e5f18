using System;
using System.Collections.Generic;

namespace SybeTix.Services.DownloadQueue;

/// <summary>
/// A game the download manager just installed, held at "installing" until its card
/// has been flushed.
/// </summary>
public sealed record FlushHoldEntry(string Key, string Provider, string ProviderGameId,
    string PackageFamilyId, string Title, string Root, DateTime SinceUtc);

/// <summary>
/// The holds a download manager's finished games have open on their cards, and the
/// rules that decide them. The manager owns one of these; the queue shows from it.
///
/// A game whose card is not one this session wrote (<c>cardRoot = null</c>) is not
/// held. Caps (<see cref="Cap"/>) are enforced by the caller, which has the clock and
/// the worker; this type holds the state and answers questions.
/// </summary>
public sealed class DownloadFlushHold
{
    /// <summary>
    /// App keys are matched case-insensitively, with at most one hold per key. A newer
    /// StoreFinished replaces the older entry.
    /// </summary>
    private readonly Dictionary<string, FlushHoldEntry> _held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The longest a finished game's row may show "installing" instead.</summary>
    public static readonly TimeSpan Cap = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Holds a finished game or returns it unchanged. The queue row of a held game
    /// shows "installing" with no percent and nothing to pause or cancel, because a
    /// flush must not be stopped halfway.
    /// </summary>
    public DownloadQueueRow StoreFinished(DownloadQueueRow completed, string? cardRoot, DateTime nowUtc)
    {
        // Without a card, any earlier hold for the key is dropped, so a stale hold cannot later
        // end or keep this row.
        if (cardRoot is null)
        {
            _held.Remove(completed.Key);
            return completed;
        }
        // Replacing the entry makes End return false for the old one.
        _held[completed.Key] = new FlushHoldEntry(completed.Key, completed.Provider, completed.ProviderGameId,
            completed.PackageFamilyId, completed.Title, cardRoot, nowUtc);
        // Controls stay None until a later row is built; Complete does not restore them.
        return completed with
        {
            State = DownloadQueueState.Installing, Percent = null, Controls = DownloadControls.None,
        };
    }

    public FlushHoldEntry? Get(string key) => _held.TryGetValue(key, out var e) ? e : null;

    public bool IsHeld(string key) => _held.ContainsKey(key);

    /// <summary>
    /// Whether a hold belongs to the game <paramref name="provider"/> names as one of
    /// <paramref name="ids"/>, matched against the hold's game id or package family id.
    /// Blank ids match nothing.
    /// </summary>
    public bool IsHeld(string provider, params string?[] ids)
    {
        // An empty provider never matches.
        if (string.IsNullOrEmpty(provider)) return false;
        foreach (var entry in _held.Values)
        {
            if (!string.Equals(entry.Provider, provider, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var id in ids)
                if (!string.IsNullOrWhiteSpace(id)
                    && (string.Equals(entry.ProviderGameId, id, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(entry.PackageFamilyId, id, StringComparison.OrdinalIgnoreCase)))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// True if the caller removed the hold and may set the row's completed state.
    /// False if the hold was already gone (capped) or replaced by a newer one, in
    /// which case the caller does nothing and only logs the verdict.
    /// </summary>
    public bool End(FlushHoldEntry entry)
    {
        // Identity is used, not record equality. Two holds for the same game stored at the same
        // instant are equal as records, and only the exact entry may end its own hold.
        if (!_held.TryGetValue(entry.Key, out var cur) || !ReferenceEquals(cur, entry)) return false;
        _held.Remove(entry.Key);
        return true;
    }

    /// <summary>
    /// This removes without the identity check and reports whether a hold existed.
    /// </summary>
    public bool Forget(string key) => _held.Remove(key);

    /// <summary>
    /// The row a flush that has returned demands: completed, with no percent.
    /// </summary>
    public static DownloadQueueRow Complete(DownloadQueueRow held) =>
        held with { State = DownloadQueueState.Completed, Percent = null };

    public static string HeldLine(FlushHoldEntry e) =>
        $"[DownloadQueue] {e.Provider} '{e.Title}' held at installing until the card is flushed ({e.Root})";

    /// <summary>
    /// For Capped the ms value is ignored and the cap is printed instead.
    /// </summary>
    public static string EndLine(FlushHoldEntry e, FlushHoldEnd how, long ms) => how == FlushHoldEnd.Capped
        ? $"[DownloadQueue] {e.Provider} '{e.Title}' completed; flush still running after {Cap.TotalSeconds:0} s"
        : $"[DownloadQueue] {e.Provider} '{e.Title}' completed after flush ({ms} ms)";
}
