/*
 * Merges installed games with owned-library entries into one ordered list of display items. Build
 * drops any owned entry already represented by an installed game and sorts both kinds together.
 * LiveInstalledId, SameGame and Diff resolve installed ids, match items across types and compare
 * id sets.
 */
using SybeTix.Services.StoreAccounts;

namespace SybeTix.Controls;

public sealed record MergeInstalled(object Item, string Title, StoreProvider? Provider, string? StoreKey, bool OnRemovedCard);
public sealed record MergeOwned(object Item, string Title, StoreProvider Provider, string ProviderGameId, string? InstalledGameId);

public static class LibraryMerge
{
    public static List<object> Build(IReadOnlyList<MergeInstalled> installed, IReadOnlyList<MergeOwned> owned,
        StoreProvider? providerFilter, LibrarySort sort, IComparer<string> titleComparer,
        out int ownedNotInstalled)
    {
        ownedNotInstalled = 0;
        // A null filter keeps every owned entry; the filter never applies to installed entries,
        // which are all kept.
        var scope = owned.Where(o => !providerFilter.HasValue || o.Provider == providerFilter.Value).ToList();

        var reachable = new HashSet<(StoreProvider, string)>();
        foreach (var i in installed)
        {
            // An installed entry lacking a provider or a store key cannot hide an owned entry.
            if (i.Provider is { } p && i.StoreKey is not null) reachable.Add((p, i.StoreKey));
        }

        // Example: installed (Steam, "10"), and owned Steam "10" and Xbox "x", both without
        // InstalledGameId; only the Xbox entry stays, so the count is 1.
        var ownedStandalone = scope.Where(o =>
            o.InstalledGameId is null && !reachable.Contains((o.Provider, o.ProviderGameId))).ToList();

        var shownInstalled = installed.ToList();
        ownedNotInstalled = ownedStandalone.Count;

        // n records input position, with installed entries first, so the final ThenBy keeps
        // equal-title entries in their input order.
        var entries = shownInstalled.Select((i, n) => (i.Item, i.Title, Installed: true, n))
            .Concat(ownedStandalone.Select((o, n) => (o.Item, o.Title, Installed: false, n: shownInstalled.Count + n))).ToList();
        IOrderedEnumerable<(object Item, string Title, bool Installed, int n)> ordered = sort switch
        {
            LibrarySort.AZ => entries.OrderBy(e => e.Title ?? string.Empty, titleComparer),
            LibrarySort.ZA => entries.OrderByDescending(e => e.Title ?? string.Empty, titleComparer),
            _ => entries.OrderBy(e => e.Installed ? 0 : 1).ThenBy(e => e.Title ?? string.Empty, titleComparer),
        };
        return ordered.ThenBy(e => e.n).Select(e => e.Item).ToList();
    }

    /// <summary>
    /// Non-numeric ids pass through unchanged; a numeric id survives only if the set contains it,
    /// so "42" absent from the set gives null.
    /// </summary>
    public static string? LiveInstalledId(string? installedGameId, IReadOnlySet<int> libraryDbIds)
    {
        if (installedGameId is null) return null;
        return !int.TryParse(installedGameId, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int id) ? installedGameId
            : libraryDbIds.Contains(id) ? installedGameId : null;
    }

    public static bool SameGame(object previous, object candidate,
        Func<object, (StoreProvider Provider, string Id)?> storeKeyOf)
    {
        if (previous == candidate) return true;
        // Two distinct objects of the same type never match; objects of different types match only
        // when both store keys exist with the same provider and a case-insensitively equal id.
        if (previous.GetType() == candidate.GetType()) return false;
        return storeKeyOf(previous) is (var pp, var pi) && storeKeyOf(candidate) is (var cp, var ci)
            && pp == cp && string.Equals(pi, ci, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shown [1,2,3] and database [2,4] give Add [1,3] and Remove [4], each in input order.
    /// </summary>
    public static (List<int> Add, List<int> Remove) Diff(IReadOnlyList<int> shown, IReadOnlyList<int> inDatabase)
    {
        var db = new HashSet<int>(inDatabase);
        var current = new HashSet<int>(shown);
        return (shown.Where(id => !db.Contains(id)).ToList(), inDatabase.Where(id => !current.Contains(id)).ToList());
    }
}
