using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Util;

namespace SybeTix.Services.Containers;

/// <summary>
/// The catalogue of store games that are really many games inside one container:
/// containers hold a whole series of titles side by side, and naming the package
/// alone cannot tell them apart.
/// </summary>
/// <remarks>
/// Refreshing is non-blocking: we use what we have, fetch in the background, and swap and
/// save if something changed. One request returns every title of every container, so
/// adding a container is a server change and not a build.
/// </remarks>
public static class GameContainerService
{
    private const string Tag = "[Containers]";
    /// <summary>
    /// Guards the catalogue fields and the refresh task together, so readers never see a title list
    /// paired with another map's version or fallback flag.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>The current catalogue. Null until a fetch or the cache lands.</summary>
    private static IReadOnlyList<GameContainerTitle>? _titles;
    private static string? _version;
    private static bool _usingFallback;

    /// <summary>The one background refresh, once started.</summary>
    private static Task? _refresh;

    /// <summary>
    /// Starts the one background refresh. Safe to call every launch: only the first call
    /// does any work.
    /// </summary>
    public static Task StartRefresh()
    {
        // The lock makes the null check and the assignment one step, so two launches racing here
        // still start only one refresh; later callers get the same task back.
        lock (Gate)
            return _refresh ??= Task.Run(() => RefreshAsync(default));
    }

    /// <summary>
    /// Waits for the startup refresh, but never longer than the timeout, so the first
    /// library scan can use the freshest catalogue without hanging when storefronts are offline.
    /// </summary>
    public static async Task WaitForRefreshAsync(TimeSpan timeout)
    {
        Task? refresh;
        lock (Gate)
            refresh = _refresh;

        // Nothing started or already finished means nothing to wait for, so the caller continues
        // at once.
        if (refresh is null || refresh.IsCompleted)
            return;

        // Whichever finishes first wins; the refresh keeps running after a timeout and lands later
        // through Set.
        await Task.WhenAny(refresh, Task.Delay(timeout));
    }

    /// <summary>
    /// Refreshes the catalogue from the web API. Runs at startup on a background thread;
    /// a main-menu click never waits for it.
    /// </summary>
    public static async Task RefreshAsync(CancellationToken ct)
    {
        try
        {
            // The cache is read before the fetch so the decision below can compare versions and
            // still has something to keep if the fetch fails.
            var (cached, cachedVersion) = DatabaseHelper.GetGameContainers();
            var json = await SybeTixWebAPI.GetGameContainersJsonAsync("xbox", ct);
            var fresh = GameContainerMap.Parse(json);

            // A parsed map is written only when ShouldReplace accepts it against the cached
            // version, or when the cache is empty.
            if (fresh is { } f && GameContainerMap.ShouldReplace(cachedVersion, cached.Count == 0, f.Version))
            {
                // Memory is updated only after the database write succeeds, so a failed write
                // falls through and keeps the cached map in use.
                if (DatabaseHelper.ReplaceGameContainers(f.Titles, f.Version))
                {
                    Logger.Instance.Log($"{Tag} map {f.Version ?? "(no version)"}: {f.Titles.Count} title(s) " +
                                        $"(was {cachedVersion ?? "empty"})");
                    Set(f.Titles, fallback: false, version: f.Version);

                    // The map grew; any real container games already scanned are now split parents.
                    _ = Task.Run(async () =>
                    {
                        // Runs apart from the refresh so the refresh task, and anyone waiting on
                        // it, does not also wait for the library resync.
                        if (await ContainerSync.RunAsync(null, "map refresh") > 0)
                            GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
                    });
                    // Returning here skips the keep-the-cache step below, which would overwrite
                    // the fresh titles with the older cached list.
                    return;
                }
            }
            else if (fresh is not null)
            {
                Logger.Instance.Log($"{Tag} map {fresh.Value.Version} unchanged ({cached.Count} title(s))");
            }
            else if (json is not null)
            {
                // A body came back but did not parse; a null body means the fetch itself got
                // nothing.
                Logger.Instance.Log($"{Tag} map response not in the expected shape; keeping the cache");
            }

            // We either got no fresh map (offline / endpoint down / not deployed yet) or it
            // changed nothing. Keep what we had; if there was nothing at all, there is always
            // the built-in Call of Duty entry so the feature never stops working.
            if (cached.Count > 0)
                Set(cached, fallback: false, version: cachedVersion);
            else
            {
                Logger.Instance.Log($"{Tag} no cached map and no fresh one; using the built-in Call of Duty entry");
                Set(GameContainerMap.BuiltInFallback, fallback: true, version: null);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including in the cache read, leaves the in-memory catalogue as it was.
            Logger.Instance.LogError($"{Tag} refresh failed: {ex.Message}");
            // Deliberately does not fall back here: a startup with a warm cache already has
            // it, and a first ever startup that fails simply has no titles until the next one.
        }
    }

    /// <summary>
    /// All three fields change under one lock so UsingFallback and MapVersion always describe the
    /// list in _titles.
    /// </summary>
    private static void Set(IReadOnlyList<GameContainerTitle> titles, bool fallback, string? version)
    {
        lock (Gate)
        {
            _titles        = titles;
            _version       = version;
            _usingFallback = fallback;
        }
    }

    /// <summary>
    /// Every title the catalogue knows about, rereading the cache only while the
    /// in-memory value is still empty (so a panel with no network can still populate).
    /// </summary>
    public static IReadOnlyList<GameContainerTitle> All()
    {
        lock (Gate)
        {
            // The database read happens outside the lock, so a slow read never blocks the
            // background Set.
            if (_titles is not null)
                return _titles;
        }

        List<GameContainerTitle> cached;
        string? version = null;
        try
        {
            (cached, version) = DatabaseHelper.GetGameContainers();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not read the cached map: {ex.Message}");
            // An unreadable cache is treated as empty, which sends the caller to the built-in
            // entry below.
            cached = new List<GameContainerTitle>();
        }

        lock (Gate)
        {
            // Checked again because Set may have run during the read; its fresher map takes
            // priority over this cache.
            if (_titles is not null)
                return _titles;                    // a background refresh beat us

            // The built-in entry is returned without being stored, so every later call rereads the
            // cache until something real arrives.
            if (cached.Count == 0)
                return GameContainerMap.BuiltInFallback;

            _version = version;
            return _titles = cached;
        }
    }

    /// <summary>The titles inside one container, for the picker.</summary>
    public static IReadOnlyList<GameContainerTitle> GetTitles(string platform, string parentIdentity)
    {
        // A blank identity would otherwise match catalogue rows whose ParentIdentity is empty.
        if (string.IsNullOrWhiteSpace(parentIdentity))
            return Array.Empty<GameContainerTitle>();

        return All()
            .Where(t => string.Equals(t.Platform, platform, StringComparison.OrdinalIgnoreCase)
                     && string.Equals(t.ParentIdentity, parentIdentity, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>True when this package is a container with more than one title inside it.</summary>
    public static bool IsParent(string platform, string identity)
        => GetTitles(platform, identity).Count > 0;

    /// <summary>
    /// The parent container's display name for a child title, or null.
    /// </summary>
    public static string? ParentDisplayNameFor(SybeTix.Models.Game game)
    {
        if (game?.IsContainerChild != true || string.IsNullOrEmpty(game.gameId)) return null;
        // Child ids have the form parent identity, '#', title key. A leading '#' or no '#' gives
        // no usable identity.
        int hash = game.gameId.IndexOf('#');
        if (hash <= 0) return null;
        string identity = game.gameId[..hash];
        return All().FirstOrDefault(t =>
            string.Equals(t.ParentIdentity, identity, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(t.ParentDisplayName))?.ParentDisplayName;
    }

    /// <summary>The catalogue entry for a container child game, or null.</summary>
    public static GameContainerTitle? TitleFor(SybeTix.Models.Game game)
    {
        if (game?.IsContainerChild != true || string.IsNullOrEmpty(game.gameId)) return null;
        int hash = game.gameId.IndexOf('#');
        if (hash <= 0) return null;
        string identity = game.gameId[..hash];
        // A stored ContainerTitleKey takes priority; otherwise the key is everything after the
        // first '#'.
        string key      = game.ContainerTitleKey ?? game.gameId[(hash + 1)..];
        return All().FirstOrDefault(t =>
            string.Equals(t.ParentIdentity, identity, StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.TitleKey, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The display name for a container by identity, or null when it is not in the catalogue.</summary>
    public static string? DisplayNameOfContainer(string? identity)
    {
        if (string.IsNullOrEmpty(identity)) return null;
        return All().FirstOrDefault(t =>
            string.Equals(t.ParentIdentity, identity, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(t.ParentDisplayName))?.ParentDisplayName;
    }

    // --- Status, for the panel ------------------------------------------------

    /// <summary>True when we have not yet managed a live endpoint and are showing the built-in entry.</summary>
    public static bool UsingFallback { get { lock (Gate) return _usingFallback; } }

    /// <summary>The version of the map in use, or null.</summary>
    public static string? MapVersion
    {
        // Calling All first lets a panel opened before the refresh show the cached version instead
        // of null.
        get { _ = All(); lock (Gate) return _version; }
    }
}
