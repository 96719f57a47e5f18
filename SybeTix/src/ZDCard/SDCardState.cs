using System;
using System.Collections.Generic;
using SybeTix.Util;

namespace SybeTix.ZDCard;

/// <summary>
/// Process-wide set of inserted ZD card ids, fed by card insertion and removal notifications and by the
/// startup enumeration.
/// </summary>
public static class SDCardState
{
    private static readonly object Gate = new();
    private static readonly HashSet<string> _insertedIds = new(StringComparer.OrdinalIgnoreCase);
    private static int _updates;
    private static DateTime? _lastUpdatedUtc;
    private static bool _known;

    /// <summary>Copy of the inserted cardIds, as returned by <see cref="Snapshot"/>.</summary>
    public static IReadOnlySet<string> InsertedCardIds => Snapshot();

    /// <summary>True once the process has either enumerated attached drives or seen its first card insertion or removal
    /// event. Set unconditionally rather than only when the set is non-empty: a definitive "no cards inserted" enumeration
    /// must land as known, the same way a definitive "cardId X inserted" does.</summary>
    public static bool IsKnown
    {
        get { lock (Gate) return _known; }
    }

    /// <summary>
    /// Marks the state known without changing the inserted set. Idempotent: <see cref="BecameKnown"/>
    /// fires only on the first transition.
    /// </summary>
    public static void MarkKnown()
    {
        bool becameKnown;
        lock (Gate)
        {
            // The flag is tested and set under the lock, so only one caller sees the false-to-true
            // change and raises BecameKnown once.
            becameKnown = !_known;
            _known = true;
        }
        // Events are raised outside the lock so a handler that reads this state cannot deadlock.
        if (becameKnown)
            BecameKnown?.Invoke();
    }

    /// <summary>
    /// Fires once, when the state first becomes known — through <see cref="MarkKnown"/>,
    /// <see cref="NotifyInserted"/> or <see cref="NotifyRemoved"/>, whichever lands first.
    /// </summary>
    public static event Action? BecameKnown;

    /// <summary>
    /// Copy of the inserted cardIds, taken under the lock so callers never need to hold it.
    /// </summary>
    public static HashSet<string> Snapshot() { lock (Gate) return new(_insertedIds, StringComparer.OrdinalIgnoreCase); }

    /// <summary>Counter incremented on every insert or remove notification. A version recorded before off-thread work
    /// and compared afterwards detects any notification that raced with that work.</summary>
    public static int UpdateCount { get { lock (Gate) return _updates; } }

    /// <summary>UTC time of the most recent insert or remove notification (startup enumeration counts as an insert).</summary>
    public static DateTime? LastUpdatedUtc { get { lock (Gate) return _lastUpdatedUtc; } }

    /// <summary>
    /// Fires on the notifying thread after the inserted set changes. Subscribers must marshal to the
    /// UI thread before touching UI objects.
    /// </summary>
    public static event Action? Changed;

    public static void NotifyInserted(string cardId)
    {
        bool added, becameKnown;
        lock (Gate)
        {
            added = _insertedIds.Add(cardId);
            // The counter increases even when the id was already present, so a repeated event
            // still supersedes an enumeration that is in flight.
            _updates++;
            _lastUpdatedUtc = DateTime.UtcNow;
            becameKnown = !_known;
            _known = true;
        }
        // BecameKnown is raised before Changed, so known-state subscribers react before set-change
        // subscribers do.
        if (becameKnown)
            BecameKnown?.Invoke();
        if (added)
            Changed?.Invoke();
    }

    public static void NotifyRemoved(string cardId)
    {
        bool removed, becameKnown;
        lock (Gate)
        {
            removed = _insertedIds.Remove(cardId);
            // A removal of an id that is not in the set still counts as an update and still makes
            // the state known, but raises no Changed.
            _updates++;
            _lastUpdatedUtc = DateTime.UtcNow;
            becameKnown = !_known;
            _known = true;
        }
        if (becameKnown)
            BecameKnown?.Invoke();
        if (removed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Records a cardId identified by a scan as inserted. Returns false when the cardId is empty or
    /// already known to be inserted, so no redundant <see cref="Changed"/> fires.
    /// </summary>
    public static bool LearnFromScan(string cardId)
    {
        if (string.IsNullOrEmpty(cardId))
            return false;
        // The check and the insert take the lock separately; if two scans race, both can reach
        // NotifyInserted, and only the one whose Add succeeds raises Changed.
        lock (Gate)
        {
            if (_insertedIds.Contains(cardId))
                return false;
        }
        NotifyInserted(cardId);
        return true;
    }

    /// <summary>Thread-safe membership check: is this ZD cardId currently on an inserted card?</summary>
    public static bool IsInserted(string cardId)
    {
        if (string.IsNullOrEmpty(cardId))
            return false;
        lock (Gate)
            return _insertedIds.Contains(cardId);
    }
}
