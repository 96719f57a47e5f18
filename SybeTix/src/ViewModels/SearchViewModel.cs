using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.GamePass;
using SybeTix.Util;

namespace SybeTix.ViewModels;

/// <summary>
/// What the Search view is currently showing. The router reads this to
/// explain an empty pane: nothing typed means recent software, or nothing
/// recent at all; a query with no matches is its own message.
/// </summary>
public enum SearchResultKind
{
    Empty,
    Recent,
    Matches,
    NoMatches,
}

/// <summary>
/// Find a game across the whole library: installed, store-owned and Game
/// Pass, regardless of category. The launcher's Library search is scoped to
/// the selected group; this is not.
///
/// There are no categories here, so no group headings and no counts in the
/// tiles. A game that sits in five captures still appears exactly once.
/// </summary>
public sealed class SearchViewModel : IDisposable
{
    private const string LogTag = "[Search]";

    /// <summary>
    /// Long enough that a full word does not get sent, short enough that a
    /// deliberate trigger does not feel broken.
    /// </summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Culture-aware and case-insensitive, so the title order follows the user's locale.
    /// </summary>
    private static readonly StringComparer TitleComparer =
        StringComparer.Create(CultureInfo.CurrentCulture, ignoreCase: true);

    /// <summary>All Games, so installed and store-owned titles are included.</summary>
    private const string AllGamesNameKey = "group_all_games";

    /// <summary>
    /// A searchable entry: the source item, its title, and whether it still
    /// has anything to launch. Ranking is item-agnostic; how a tile is drawn
    /// is decided once an entry has won.
    /// </summary>
    private sealed record Candidate(object Item, string Title, bool Installed);

    /// <summary>
    /// What the view shows: the ranked matches, or the recent titles resolved
    /// to the same item instances the search pool is built from. Recent
    /// titles that are not in this library are dropped rather than
    /// synthesised: Search never invents a tile.
    /// </summary>
    public IReadOnlyList<object> Results { get; private set; } = Array.Empty<object>();

    public SearchResultKind Kind { get; private set; }

    /// <summary>
    /// Fired when the shown results change. The router uses this to mark the
    /// focusable tiles stale; it must not drive the search itself.
    /// </summary>
    public event Action<bool>? ResultsChanged;

    private readonly LibraryViewModel _library;
    private IReadOnlyList<Candidate> _candidates = Array.Empty<Candidate>();

    private int _queryVersion;
    private CancellationTokenSource? _pending;
    private string _query = string.Empty;
    private bool _disposed;
    private bool _rebuildPending;

    public SearchViewModel()
    {
        _library = new LibraryViewModel(null);

        // The only group GroupService guarantees is All Games. Everything
        // else may be empty or gone, and borrowing a Collection for an
        // identical set of tiles would mean two code paths doing the same
        // work.
        var allGames = DatabaseHelper.GetGroups(showHidden: false)
            .FirstOrDefault(g => g.NameKey == AllGamesNameKey);

        if (allGames != null)
        {
            _library.ApplyGroupSelection(allGames);
        }
        else
        {
            Logger.Instance.LogError("[Search] no 'group_all_games' group; searching installed games only");
        }

        // Subscribed after the group is applied, so changes raised while selecting All Games are
        // not heard; the explicit rebuild below covers them.
        _library.OwnedEntriesChanged += OnLibraryChanged;
        // Not driven by OwnedEntriesChanged: a sync that runs while Search is
        // open fills in placeholder tiles and metadata without the owned set
        // changing, so the grid never sees another entry.
        _library.FilteredViewInvalidated += OnLibraryChanged;
        _library.AllGamesList.CollectionChanged += OnGamesCollectionChanged;

        GamePassCatalogService.Changed += OnGamePassChanged;
        GamePassAvailability.Decided += OnGamePassChanged;

        // The order matters: ApplyEmptyQuery resolves recent titles against _candidates, so the
        // pool must exist before it runs.
        RebuildCandidates();
        ApplyEmptyQuery();
    }

    /// <summary>
    /// Load the Game Pass catalog if it is not already there, so the first
    /// search can reach a Game Pass title the Games tab has not needed yet.
    /// Called once, off the critical path; it never blocks the query UI.
    /// </summary>
    public async Task EnsureGamePassAsync()
    {
        try
        {
            // On disk from a previous run, or already decided this session.
            await GamePassCatalogService.EnsureAsync().ConfigureAwait(false);
            // Availability is only asked for while it is still unknown; once decided, it is not
            // queried again.
            if (GamePassAvailability.Known is null)
            {
                await GamePassAvailability.IsActiveAsync().ConfigureAwait(false);
            }
            // Logs only counts and a flag, never titles.
            Logger.Instance.Log($"{LogTag} Game Pass catalog in hand: {GamePassCatalogService.Entries.Count} entries, showing={LibraryViewModel.ShowGamePassTab}");
        }
        catch (Exception ex)
        {
            // Search still works over installed and store-owned games.
            Logger.Instance.LogError($"[Search] Game Pass catalog unavailable, searching without it: {ex.Message}");
        }
    }

    /// <summary>
    /// Debounce the query. Each keystroke supersedes the one before it, so a
    /// fast typist cannot queue up stale results behind a fresh one.
    /// </summary>
    public void SetQuery(string text)
    {
        _query = text ?? string.Empty;
        // Each call gets a unique version; only the run holding the latest version may apply its
        // results.
        var version = ++_queryVersion;

        // Cancelling the previous token ends its delay early, so at most one debounce is normally
        // waiting.
        _pending?.Cancel();
        _pending = new CancellationTokenSource();
        var token = _pending.Token;
        var query = _query;

        // Fire and forget: every failure is caught and logged inside RunDebouncedAsync.
        _ = RunDebouncedAsync(query, version, token);
    }

    private async Task RunDebouncedAsync(string query, int version, CancellationToken token)
    {
        try
        {
            await Task.Delay(Debounce, token);

            // Take a local copy of the pool before leaving the UI thread. A rebuild replaces
            // _candidates with a new list instead of changing the old one, so this ranking keeps
            // reading one consistent snapshot.
            var candidates = _candidates;
            var ranked = await Task.Run(() => Rank(query, candidates), token);

            // The token is checked again here because the ranking may finish after cancellation,
            // and a newer version or a Flush may already have applied its own results. Any result
            // that is no longer the latest is dropped, so a late answer can never overwrite a
            // fresher one.
            if (token.IsCancellationRequested || version != _queryVersion || _disposed)
            {
                return;
            }

            // Cleared only by the run that wins. Flush treats a null _pending as nothing waiting,
            // so clearing it any earlier would make Flush skip a query that has not been shown.
            _pending = null;

            // The pool did not change, so there is nothing to rebuild along
            // with the ranking; rebuilding anyway replaces every tile the
            // selector is standing on while the user is typing.
            Apply(query, ranked, queryChanged: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[Search] query failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Run whatever is pending now. The controller's open gesture routes
    /// through this so a quick type-then-Y reports results matching what was
    /// typed instead of the home state it left behind.
    /// </summary>
    public void Flush()
    {
        // Nothing pending, or the pending query was already superseded: what is on screen already
        // matches _query.
        if (_pending == null || _pending.IsCancellationRequested)
        {
            return;
        }

        _pending.Cancel();
        _pending = null;
        // Bumping the version makes any debounced run still in flight fail its version check, so
        // it cannot replace what Flush applies next.
        _queryVersion++;

        var query = _query;
        Apply(query, Rank(query, _candidates), queryChanged: true);
    }

    /// <summary>
    /// Pure, no shared state: safe to run off the UI thread for the whole
    /// library, which is the point of keeping <see cref="GameSearch"/> pure.
    /// </summary>
    private static List<object>? Rank(string query, IReadOnlyList<Candidate> candidates)
    {
        // A query that normalises to nothing ranks nothing; the home state
        // is shown instead.
        if (GameSearch.Normalize(query).Length == 0)
        {
            // Null means show the home state. An empty list means a real query that found nothing,
            // and Apply turns that into NoMatches.
            return null;
        }

        return GameSearch.Rank(
            candidates,
            query,
            c => c.Title,
            c => c.Installed,
            TitleComparer)
            .Select(c => c.Item)
            .ToList();
    }

    private void Apply(string query, List<object>? ranked, bool queryChanged)
    {
        if (ranked is null)
        {
            ApplyEmptyQuery();
        }
        else
        {
            Results = ranked;
            // Results is replaced as a whole list, never edited in place, so the view always sees
            // a complete set.
            Kind = ranked.Count > 0 ? SearchResultKind.Matches : SearchResultKind.NoMatches;

            // The title is never logged; length and counts are enough to
            // tell a missing game from normalisation or a failed lookup.
            Logger.Instance.Log($"{LogTag} query len={query.Length} matches={ranked.Count} of {_candidates.Count}");
        }

        // The flag is false when only the pool changed (RerunInPlace), so listeners can tell a new
        // query from a refresh of the same one.
        ResultsChanged?.Invoke(queryChanged);
    }

    /// <summary>
    /// The home state: the last software the user opened, freshest first.
    /// It reuses the same item instances as the search candidates, so opening
    /// one resolves to the same record either view would.
    ///
    /// Linking is by id, not by identity: owned games are matched by db row
    /// id first and by store key second. A recent title with no match in the
    /// library, or one already shown, is left out, never invented.
    /// </summary>
    private void ApplyEmptyQuery()
    {
        var home = MainViewModel.RecentGamesSnapshot;

        // By db row id, not reference equality: the snapshot holds Game
        // instances the candidate list does not, so they are different
        // objects for the same row.
        var ownedByDbId = new Dictionary<int, object>();
        var ownedByStoreKey = new Dictionary<(StoreProvider Provider, string ProviderGameId), object>();
        foreach (var candidate in _candidates)
        {
            if (candidate.Item is Game candidateGame && candidateGame.dbId > 0)
            {
                // TryAdd keeps the first candidate in grid order when two items share a row id or
                // a store key.
                ownedByDbId.TryAdd(candidateGame.dbId, candidateGame);
            }

            var candidateKey = StoreKeyOf(candidate.Item);
            if (candidateKey.HasValue)
            {
                ownedByStoreKey.TryAdd(candidateKey.Value, candidate.Item);
            }
        }

        var resolved = new List<object>();
        // Deduplicated by instance: two recent entries that resolve to the same owned object show
        // one tile.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var unlinked = 0;

        foreach (var entry in home ?? Array.Empty<Game>())
        {
            // Recent app items are never linked to a tile and only counted as left out.
            if (entry is RecentAppItem)
            {
                // The same reason the general apps carousel drops these.
                unlinked++;
                continue;
            }

            object? owned = null;
            // A provisional entry, or one with no row id, is matched only by store key.
            if (!entry.IsProvisional && entry.dbId > 0)
            {
                ownedByDbId.TryGetValue(entry.dbId, out owned);
            }

            if (owned is null)
            {
                var entryKey = StoreKeyOf(entry);
                if (entryKey.HasValue)
                {
                    ownedByStoreKey.TryGetValue(entryKey.Value, out owned);
                }
            }

            if (owned is null)
            {
                unlinked++;
                continue;
            }

            // Two recent entries may resolve to one owned game; show it once.
            if (!seen.Add(owned))
            {
                unlinked++;
                continue;
            }

            resolved.Add(owned);
        }

        Results = resolved;
        // Empty means nothing recent could be linked; the router shows a different message for
        // NoMatches.
        Kind = resolved.Count > 0 ? SearchResultKind.Recent : SearchResultKind.Empty;

        var logger = Logger.Instance;
        logger.Log($"{LogTag} recent: home={home?.Count ?? 0} shown={resolved.Count} left out={unlinked}");
    }

    /// <summary>
    /// The candidate pool for the current filtering and arrangement.
    /// </summary>
    private void RebuildCandidates()
    {
        var allGames = _library.FilteredGames.Cast<Game>().ToList();
        var ordered = _library.ArrangeForGrid(allGames);

        var candidates = new List<Candidate>(ordered.Count);
        var selected = new HashSet<object>(ReferenceEqualityComparer.Instance);

        // Store keys already in the pool, so a Game Pass title that is also
        // owned is not added a second time.
        var claimed = new HashSet<(StoreProvider Provider, string ProviderGameId)>();

        foreach (var item in ordered)
        {
            // The arranged list may hold the same instance twice; it becomes a candidate only
            // once.
            if (!selected.Add(item))
            {
                continue;
            }

            var owned = StoreKeyOf(item);
            if (owned.HasValue)
            {
                // Recorded so the Game Pass pass below can recognise this title by its store key.
                claimed.Add(owned.Value);
            }

            candidates.Add(ToCandidate(item));
        }

        var added = 0;
        var duplicates = 0;

        // Game Pass runs no device detection, so there is never an installed
        // exe to launch from search; its entries qualify on the catalog
        // alone. Filtered and arranged exactly like the grid's own virtual
        // strips, so search cannot reach anything the grid could not.
        if (LibraryViewModel.ShowGamePassTab)
        {
            // An empty base list is passed, so this yields only the Game Pass entries, arranged by
            // the grid's own rules.
            var gamePassEntries = _library.ArrangeGamePassForGrid(Array.Empty<Game>());
            foreach (var item in gamePassEntries)
            {
                // The same instance is already in the pool.
                if (selected.Contains(item))
                {
                    duplicates++;
                    continue;
                }

                var owned = StoreKeyOf(item);

                // This title is already here as an owned entry, so it is not
                // added a second time: one candidate, one tile.
                if (owned.HasValue && claimed.Contains(owned.Value))
                {
                    duplicates++;
                    continue;
                }

                selected.Add(item);
                if (owned.HasValue)
                {
                    claimed.Add(owned.Value);
                }
                candidates.Add(ToCandidate(item));
                added++;
            }
        }

        // The whole list is swapped in one assignment and never changed afterwards. This is what
        // makes it safe for a background Rank to hold the previous list.
        _candidates = candidates;
        Logger.Instance.Log($"{LogTag} candidates={candidates.Count} (all games={ordered.Count}, game pass added={added} already there={duplicates})");
    }

    private static Candidate ToCandidate(object item) => item switch
    {
        Game game =>
            new Candidate(game, game.DisplayTitle ?? string.Empty, Installed: true),

        // Store-owned but not installed; opening it resolves like any
        // owned entry (install and launch).
        OwnedLibraryEntry owned =>
            new Candidate(owned, owned.Title, Installed: false),

        // VirtualTitle: nothing on this machine to find.
        _ =>
            new Candidate(item, item.ToString() ?? string.Empty, Installed: false),
    };

    private static (StoreProvider Provider, string ProviderGameId)? StoreKeyOf(object item) =>
        item switch
        {
            OwnedLibraryEntry owned =>
                (owned.Provider, owned.ProviderGameId),

            Game game when StoreKeyRule.TryGetKey(
                game.LibrarySource, game.PackageFamilyId, game.gameId, out var provider, out var id) =>
                (provider, id),

            _ => null,
        };

    private void OnGamesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        OnLibraryChanged();

    /// <summary>
    /// On every library change, coalesced onto the dispatcher; the whole
    /// candidate pool is rebuilt.
    /// </summary>
    private void OnLibraryChanged() => ScheduleRebuild();

    private void ScheduleRebuild()
    {
        // One rebuild at a time sits in the queue; further changes before it runs are absorbed by
        // it.
        if (_disposed || _rebuildPending)
        {
            return;
        }

        // With no running Application there is no dispatcher to marshal onto, so the change is
        // ignored.
        if (Application.Current is not { } app)
        {
            return;
        }

        _rebuildPending = true;

        // Background, not Normal: a sync burst can fire more than one
        // change, and Normal-priority rebuilds stacked on the dispatcher
        // would hold up input while Search is open.
        app.Dispatcher.InvokeAsync(() =>
        {
            // Cleared before the rebuild runs, so a change raised during the rebuild schedules one
            // more pass instead of being lost.
            _rebuildPending = false;
            if (_disposed)
            {
                return;
            }

            RebuildCandidates();
            RerunInPlace();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The Game Pass catalog landed or its availability was settled, possibly
    /// on a background thread. The work is marshalled onto the dispatcher so
    /// nothing here touches database access or observable collections off
    /// the UI thread.
    /// </summary>
    private void OnGamePassChanged()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // Raised possibly off the UI thread, so all of the work, including the rebuild, is queued
        // onto the dispatcher.
        app.Dispatcher.InvokeAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            // Availability not decided yet: start deciding it.
            if (GamePassAvailability.Known is null)
            {
                // Discarded on purpose: when the decision lands, Decided fires and leads back
                // here, which schedules the rebuild.
                _ = GamePassAvailability.IsActiveAsync();
            }

            ScheduleRebuild();
        });
    }

    /// <summary>
    /// Re-rank the current query against the rebuilt pool. Not routed through
    /// SetQuery: the text has not changed, so a new version and a 150 ms wait
    /// would only stale the results already on screen.
    /// </summary>
    private void RerunInPlace()
    {
        // No query, nothing to rank; the home state holds either way.
        Apply(_query, Rank(_query, _candidates), queryChanged: false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling makes a waiting debounce end with OperationCanceledException; a ranking
        // already running is discarded by the _disposed check.
        _pending?.Cancel();
        _library.OwnedEntriesChanged -= OnLibraryChanged;
        _library.FilteredViewInvalidated -= OnLibraryChanged;
        _library.AllGamesList.CollectionChanged -= OnGamesCollectionChanged;
        GamePassCatalogService.Changed -= OnGamePassChanged;
        GamePassAvailability.Decided -= OnGamePassChanged;
        // The library is disposed only after every handler is detached, so it cannot call back
        // into a disposed search.
        _library.Dispose();
    }
}
