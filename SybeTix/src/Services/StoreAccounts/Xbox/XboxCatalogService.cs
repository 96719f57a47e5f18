using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using SybeTix.Data;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>The artwork and install facts the Microsoft Store publishes for every Xbox-owned game.</summary>
/// <remarks>
/// <para>
/// Game Pass rows are synthesised from the package inventory, which does not carry Store poster art,
/// and bundles are a list item plus N child packages. This resolves the fields the catalog publishes
/// for each Product ID, so a game shows its box art and its install size before it is ever launched.
/// </para>
/// <para>
/// Each tab calls <see cref="BeginVisit"/> with its own name, and the queue is batched at 20 Product IDs
/// per <c>displaycatalog</c> request however many tabs are open. <see cref="BundleParents"/> remembers
/// which parent asked for each bundle child so the child's answer is folded into the parent's.
/// </para>
/// </remarks>
public static class XboxCatalogService
{
    /// <summary>
    /// Every log line this service writes starts with this prefix.
    /// </summary>
    private const string Tag = "[OwnedCatalog]";
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    private static readonly object Gate = new();
    private static readonly HashSet<string> Pending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> InFlight = new(StringComparer.OrdinalIgnoreCase);

    private static bool _scheduled;
    private static string? _visitTab;

    /// <summary>Every Product ID any tab has asked about, mapped to its owning row so the write-back updates the right game.</summary>
    private static readonly Dictionary<string, (StoreProvider Provider, string ProviderGameId)> Owners =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bundle child Product ID to the Product that asked for it, so the child's answer can be merged
    /// into the parent's shell.
    /// </summary>
    private static readonly Dictionary<string, string> BundleParents =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The per-visit accounting this session's tabs read from.</summary>
    public static readonly XboxCatalogSession Session = new();

    /// <summary>
    /// One client is shared by every batch. The 20-second timeout turns a stalled request into the
    /// failure path in FetchAsync, which records the whole batch as misses.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Raised on the UI thread after store artwork or sizes changed, so an open tab can re-read its rows.</summary>
    public static event Action? Changed;

    /// <summary>
    /// MinValue lets the first raise of the session go out at once, because its due time is already
    /// in the past.
    /// </summary>
    private static DateTime _lastChanged = DateTime.MinValue;
    /// <summary>
    /// Set while a delayed raise is waiting. Any call made in that time returns without doing
    /// anything, so a burst produces exactly one delayed raise.
    /// </summary>
    private static bool _changePending;

    /// <summary>How long a burst of per-batch refreshes waits before one re-resolve, so a tab opening under a full library re-fetches once rather than once per 20 games.</summary>
    private static readonly TimeSpan ChangeCoalesce = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Raise on the UI thread, but no more than once per <see cref="ChangeCoalesce"/>. A burst collapses
    /// into one delayed raise while the rest fall inside the guard.
    /// </summary>
    private static void RaiseChanged()
    {
        // Without a running WPF application there is no UI thread to raise on, so the change is
        // dropped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        TimeSpan wait;
        lock (Gate)
        {
            if (_changePending)
                return;

            var now = DateTime.UtcNow;
            var due = _lastChanged + ChangeCoalesce;
            if (now >= due)
            {
                _lastChanged = now;
                dispatcher.InvokeAsync(() => Changed?.Invoke());
                return;
            }

            _changePending = true;
            wait = due - now;

            // The delay runs off the lock. _lastChanged is stamped when the raise fires, so the
            // next window starts from then. For example, a call 100 ms after a raise waits 300 ms.
            Task.Run(async () =>
            {
                await Task.Delay(wait).ConfigureAwait(false);
                lock (Gate)
                {
                    _changePending = false;
                    _lastChanged = DateTime.UtcNow;
                }

                dispatcher.InvokeAsync(() => Changed?.Invoke());
            });
        }
    }

    /// <summary>The storefront market, from the current region; US when that cannot be read.</summary>
    private static string Market
    {
        get
        {
            // RegionInfo.CurrentRegion can throw in a stripped-down culture environment, so the
            // fallback keeps the URL well-formed.
            try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
            catch { return "US"; }
        }
    }

    /// <summary>The catalog wants a full culture name; a two-letter code matches no market and the lookup comes back empty.</summary>
    private static string Language
    {
        get
        {
            // The catalog is queried with a lower-case culture name. For example, "en-US" becomes
            // "en-us".
            try { return CultureInfo.CurrentUICulture.Name.ToLowerInvariant(); }
            catch { return "en-us"; }
        }
    }

    /// <summary>
    /// Queue a refresh for whichever Xbox rows need one.
    /// </summary>
    public static void Request(IEnumerable<OwnedGame> rows)
    {
        // Busy-check under the lock that already owns Pending/InFlight, so an ID a worker is about
        // to drain cannot be missed.
        bool Busy(string id)
        {
            lock (Gate)
                return Pending.Contains(id) || InFlight.Contains(id);
        }

        if (rows is null)
            return;
        // The rows are enumerated twice, once by Filter and once below, so a one-shot sequence is
        // materialised first.
        var list = rows as IList<OwnedGame> ?? rows.ToList();

        // Filter runs outside Gate and calls Busy, which takes Gate. Calling Filter under Gate
        // would only work because Monitor locks are re-entrant.
        var wanted = Session.Filter(list, DateTime.UtcNow, Busy);
        if (wanted.Count == 0)
            return;

        var scheduled = false;
        lock (Gate)
        {
            foreach (var row in list)
            {
                var id = row?.StoreProductId;
                if (id is null || row!.Provider != StoreProvider.Xbox) continue;

                // Remember the latest owner, so the write-back follows the row that asked last.
                if (!string.Equals(row.ProviderGameId, id, StringComparison.OrdinalIgnoreCase)
                    || !Owners.ContainsKey(id))
                    Owners[id] = (row.Provider, row.ProviderGameId);

                // The owner map above is updated for every Xbox row, wanted or not. Only IDs that
                // Filter returned are queued.
                if (wanted.Contains(id, StringComparer.OrdinalIgnoreCase))
                    scheduled |= Pending.Add(id);
            }
        }

        if (scheduled)
            Schedule();
    }

    /// <summary>
    /// Open a hit-count window for one tab's scan. Every page calls this with its own name,
    /// so one line shows how much Xbox mapping work asked the service and how much was already known.
    /// </summary>
    /// <remarks>
    /// Because every page's "visit" is delimited in time rather than owned by the page, opening tabs
    /// back-to-back interleaves their counting windows and each page's line counts whatever the shared
    /// <see cref="XboxCatalogSession"/> holds since that page's own <c>BeginVisit</c>.
    /// </remarks>
    /// <param name="tab">The page opening the window, so its line names the tab that paid for it.</param>
    public static void BeginVisit(string tab)
    {
        string? finishedTab;
        lock (Gate)
        {
            // Ordinal comparison, so a tab name that differs only in case opens a new window.
            if (string.Equals(_visitTab, tab, StringComparison.Ordinal))
                return;

            finishedTab = _visitTab;
            _visitTab = tab;
        }

        // Close the last window only when another tab starts one, so re-entering the page that is
        // already open keeps counting into its own visit.
        Report(finishedTab);
    }

    /// <summary>
    /// Close the open window and clear the hit-count session.
    /// </summary>
    public static void EndVisit()
    {
        string? finishedTab;
        lock (Gate)
        {
            finishedTab = _visitTab;
            _visitTab = null;
        }

        // A close with no window open reports nothing, including when none was ever opened.
        Report(finishedTab);
    }

    /// <summary>
    /// Log the window named <paramref name="tab"/> finished under, and start a fresh one.
    /// </summary>
    private static void Report(string? tab)
    {
        // This always resets the counters, even when the finished window is not logged. Work done
        // with no tab open is therefore discarded at the next BeginVisit.
        var visit = Session.StartVisit();
        if (tab is null || visit.IsEmpty)
            return;

        Logger.Instance.Log($"{Tag} {visit.Line(tab)}");
    }

    /// <summary>
    /// Debounce the batch so a scan page announcing its games one <see cref="Request"/> call at a time
    /// still sends one <c>displaycatalog</c> request, not one per page.
    /// </summary>
    private static void Schedule()
    {
        // Only one timer is armed at a time. Requests that arrive during the 250 ms delay join the
        // same drain.
        lock (Gate)
        {
            if (_scheduled) return;
            _scheduled = true;
        }

        Task.Run(async () =>
        {
            await Task.Delay(Debounce).ConfigureAwait(false);
            // The flag is cleared before draining, so IDs added during the drain arm a new timer.
            // A second drain can then run at the same time as this one. The two never share an ID,
            // because each ID moves from Pending to InFlight under Gate.
            lock (Gate) _scheduled = false;
            await DrainAsync().ConfigureAwait(false);
        });
    }

    private static async Task DrainAsync()
    {
        while (true)
        {
            List<string> batch;
            lock (Gate)
            {
                // Batches hold at most 20 IDs, the displaycatalog page size. A loop that drains 45
                // pending IDs sends batches of 20, 20 and 5.
                batch = Pending.Take(20).ToList();
                if (batch.Count == 0) break;
                foreach (var id in batch)
                {
                    Pending.Remove(id);
                    InFlight.Add(id);
                }
            }

            try
            {
                // A throw here still clears InFlight in the finally block, so those IDs can be
                // requested again. The throw then ends this drain, and IDs left in Pending wait
                // for the next Schedule.
                await FetchAsync(batch).ConfigureAwait(false);
            }
            finally
            {
                lock (Gate)
                    foreach (var id in batch)
                        InFlight.Remove(id);
            }
        }
    }

    private static async Task FetchAsync(List<string> productIds)
    {
        Session.CountBatch();

        var stopwatch = Stopwatch.StartNew();
        var url = XboxCatalog.BuildUrl(productIds, Market, Language);

        string json;
        try { json = await Http.GetStringAsync(url).ConfigureAwait(false); }
        catch (Exception ex)
        {
            // A failed request records every ID as an empty answer. Those IDs are then served from
            // the session and not retried until the session is cleared.
            Session.Record(productIds, null);
            Logger.Instance.Log($"{Tag} batch n={productIds.Count} failed: {ex.GetType().Name} {ex.Message}");
            return;
        }

        var answers = XboxCatalog.Parse(json);
        Session.Record(productIds, answers);

        foreach (var entry in answers)
        {
            string? bundleParent;
            // Children are merged into their parent's combined answer before the write-back loop
            // below reads it with TryGet.
            lock (Gate) BundleParents.TryGetValue(entry.ProductId, out bundleParent);
            if (bundleParent is not null)
                Session.MergeChild(bundleParent, entry);
        }
        var posters = 0;
        var heroes = 0;
        var sized = 0;
        var noInstallable = 0;
        var pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var changed = false;

        foreach (var entry in answers)
        {
            (StoreProvider Provider, string ProviderGameId) owner;
            lock (Gate)
            {
                // An answer with no owning row is skipped, so nothing is written for an ID that no
                // row asked about.
                if (!Owners.TryGetValue(entry.ProductId, out owner))
                    continue;
            }

            string? parent;
            lock (Gate) BundleParents.TryGetValue(entry.ProductId, out parent);

            // A bundle without a size of its own queues its children, which are written back to the
            // bundle's owning row.
            if (parent is null && entry.DownloadSizeBytes is null && entry.Children.Count > 0)
                foreach (var child in entry.Children)
                {
                    pending[child] = entry.ProductId;
                    lock (Gate)
                    {
                        Owners[child] = owner;
                        BundleParents[child] = entry.ProductId;
                    }
                }

            // A child writes the merged parent answer to the parent's owning row. Its own fields
            // fill only the artwork the merge lacks.
            var shell = parent is not null && Session.TryGet(parent, out var withSizes) ? withSizes : entry;

            if (entry.PosterUrl is not null) posters++;
            if (entry.HeroUrl is not null) heroes++;
            if (entry.DownloadSizeBytes is not null) sized++;
            if (shell.NoInstallablePackage == true) noInstallable++;

            DatabaseHelper.UpdateOwnedCatalog(owner.Provider, owner.ProviderGameId,
                shell.PosterUrl ?? entry.PosterUrl, shell.HeroUrl ?? entry.HeroUrl,
                shell.IsStub ? shell.StubInstallSizeBytes : shell.DownloadSizeBytes,
                DateTime.UtcNow, XboxCatalog.PackageStateOf(
                    shell.NoInstallablePackage, shell.Launcher, shell.IsStub), shell.IsStub);
            changed = true;
        }

        stopwatch.Stop();
        Logger.Instance.Log($"{Tag} batch n={productIds.Count} resolved poster={posters} hero={heroes} size={sized}{(noInstallable > 0 ? $" no-package={noInstallable}" : string.Empty)} in {stopwatch.ElapsedMilliseconds} ms"
            + (pending.Count > 0 ? $" ({pending.Count} bundle{(pending.Count == 1 ? "" : "s")} to follow)" : string.Empty));

        // Re-resolve whenever any row was written.
        if (changed)
            RaiseChanged();

        if (pending.Count > 0)
        {
            // A child already in flight is skipped. Pending is a set, so adding an ID twice does
            // nothing.
            bool added = false;
            lock (Gate)
                foreach (var id in pending.Keys)
                    if (!InFlight.Contains(id))
                        added |= Pending.Add(id);
            if (added) Schedule();
        }
    }

    /// <summary>
    /// Return <paramref name="row"/> with its cached artwork folded in, fetching and waiting through one
    /// batch when its catalog data is due for a refresh.
    /// </summary>
    public static async Task<OwnedGame?> EnsureAsync(OwnedGame? row)
    {
        if (row is null)
            return null;
        // Only the Xbox catalog fills Product poster art, by Product ID, so a non-Xbox row is already as
        // good as it gets.
        if (row.Provider != StoreProvider.Xbox || string.IsNullOrWhiteSpace(row.StoreProductId))
            return row;

        // A row whose catalog data is still fresh is returned as it is.
        if (!XboxCatalog.NeedsRefresh(row.CatalogFetchedAt, DateTime.UtcNow))
            return row;

        // Already answered this session: fold the answer in without a request.
        if (Session.TryGet(row.StoreProductId, out var _))
            return Session.Enrich(row, DateTime.UtcNow);

        // Request can filter this row out, for example because it is already queued. The wait loop
        // below still watches the ID.
        Request(new[] { row });

        try
        {
            // The wait is bounded at 20 × 250 ms, about 5 s. After that the stored row is returned
            // even if the batch has not finished.
            for (var i = 0; i < 20; i++)
            {
                bool busy;

                lock (Gate)
                    busy = Pending.Contains(row.StoreProductId) || InFlight.Contains(row.StoreProductId);

                if (!busy)
                    break;

                await Task.Delay(250).ConfigureAwait(false);
            }

            // The write-back updated the database, not this object, so the row is re-read from the
            // database.
            var stored = Data.DatabaseHelper.GetOwnedGame(row.Provider, row.ProviderGameId);
            return Session.Enrich(stored ?? row, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not refresh '{row.Title}': {ex.Message}");
            return row;
        }
    }
}
