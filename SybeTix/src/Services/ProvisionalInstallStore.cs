using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SybeTix.Models;

namespace SybeTix.Services;

/// <summary>App-lifetime memory of games whose store record says they are downloading.
/// Added when a download is first seen, removed when the game turns up for real or the
/// record goes away. Session memory only: nothing is restored on a later run, and there
/// are no database or file writes.
/// Keyed by store+nativeId so the id spaces of different stores cannot collide.</summary>
public sealed class ProvisionalInstallStore
{
    public static ProvisionalInstallStore Instance => _instance.Value;

    private readonly Dictionary<string, ProvisionalInstallItem> _items =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Raised on the UI thread after a real insert or a real removal (not for a
    /// no-op add of an id already present, or a remove that found nothing).</summary>
    public event Action? Changed;

    /// <summary>Raised on the UI thread when a provisional removal actually happened,
    /// after <see cref="Changed"/>. Carries the (store, nativeId) key so listeners can
    /// prune their own per-id memory instead of leaking it for the session.</summary>
    public event Action<string, string>? Removed;

    private ProvisionalInstallStore() { }

    private static string Key(string store, string nativeId) => store + ":" + nativeId;

    /// <summary>Oldest first, for the flyout list.</summary>
    public IReadOnlyList<ProvisionalInstallItem> Snapshot()
    {
        // A copy is taken under the lock, so callers can enumerate it while other threads add or
        // remove entries.
        lock (_lock) return _items.Values.OrderBy(i => i.StartedAtUtc).ToList();
    }

    public bool Contains(string store, string nativeId)
    {
        lock (_lock) return _items.ContainsKey(Key(store, nativeId));
    }

    public void Add(ProvisionalInstallItem item)
    {
        OnUi(() =>
        {
            bool added;
            // TryAdd keeps the first item for a key, so a repeat sighting neither replaces
            // StartedAtUtc nor raises Changed.
            lock (_lock) added = _items.TryAdd(Key(item.LibrarySource, item.gameId), item);
            if (added) Changed?.Invoke();
        });
    }

    public void Remove(string store, string nativeId)
    {
        OnUi(() =>
        {
            bool removed;
            // Items are keyed by LibrarySource and gameId, so Remove must be given those same two
            // values.
            lock (_lock) removed = _items.Remove(Key(store, nativeId));
            if (removed)
            {
                Changed?.Invoke();
                Removed?.Invoke(store, nativeId);
            }
        });
    }

    // The events are consumed by WPF views; every mutation runs on the dispatcher thread.
    private static void OnUi(Action a)
    {
        // With no application or dispatcher, for example in a test, the action runs inline on the
        // calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(a);
        else
            a();
    }

    private static readonly Lazy<ProvisionalInstallStore> _instance = new(() => new ProvisionalInstallStore());
}
