namespace SybeTix.Services;

/// <summary>
/// An entry of the Recent Games row: the item shown, its key and the time it
/// was started.
/// </summary>
public readonly record struct RecentEntry(object Item, string Key, DateTime StartedUtc);

/// <summary>
/// Pure list logic for the Recent Games row, kept free of WPF and IO.
/// </summary>
public static class RecentsMerge
{
    /// <summary>
    /// Downloads first, in order of their start time, then the recents. A
    /// download whose key already has a recent entry is not listed again and is
    /// reported in <paramref name="superseded"/>; of several downloads under one
    /// key only the first is listed. The result is cut to
    /// <paramref name="max"/> when that is positive.
    /// </summary>
    public static List<object> Build(
        IReadOnlyList<RecentEntry> downloads,
        IReadOnlyList<RecentEntry> recents,
        int max,
        out List<string> superseded)
    {
        superseded = new List<string>();

        var items = new List<object>(recents.Select(static r => r.Item));
        if (downloads.Count == 0)
        {
            Truncate(items, max);
            return items;
        }

        // Case-insensitive, so "Foo" and "foo" count as the same title when deciding that a
        // download is superseded.
        var recentKeys = new HashSet<string>(recents.Select(static r => r.Key), StringComparer.OrdinalIgnoreCase);

        var downloadRows = new List<object>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // OrderBy is stable, so downloads with equal start times keep their input order, and the
        // earliest of several with one key wins the single row.
        foreach (var d in downloads.OrderBy(static d => d.StartedUtc))
        {
            if (recentKeys.Contains(d.Key))
            {
                // A recent entry with the same key already stands for this
                // download, so it does not get a second row.
                superseded.Add(d.Key);
                continue;
            }

            // A repeated key is dropped silently; only keys that collide with a recent entry are
            // reported as superseded.
            if (seenKeys.Add(d.Key))
            {
                downloadRows.Add(d.Item);
            }
        }

        items.InsertRange(0, downloadRows);
        Truncate(items, max);
        return items;
    }

    /// <summary>
    /// What the Recent Games row orders installed apps by: the later of the
    /// last play and the install time. Without an install time it is the last
    /// play, which may itself be unknown.
    /// </summary>
    public static DateTime? Activity(DateTime? lastPlayed, DateTime? installedAt)
    {
        if (installedAt is not { } installed)
        {
            return lastPlayed;
        }

        // A play exactly equal to the install time yields the install time; either way the value
        // is the same.
        return lastPlayed is { } played && played > installed ? played : installed;
    }

    /// <summary>
    /// Installs newer than the latest play of any item move to the front of the
    /// list, newest install first; every other item keeps its place in the
    /// order behind them.
    /// </summary>
    public static List<T> PinFreshInstalls<T>(
        IReadOnlyList<T> items, Func<T, (DateTime? LastPlayed, DateTime? InstalledAt)> times)
    {
        // With no known plays this stays at MinValue, so every item with an install time counts as
        // fresh and is pinned.
        var latestPlay = DateTime.MinValue;
        foreach (var item in items)
        {
            if (times(item).LastPlayed is { } played && played > latestPlay)
            {
                latestPlay = played;
            }
        }

        // Strictly later than the latest play: an install stamped at the same instant as a play is
        // not pinned.
        var pinned = items
            .Where(i => times(i).InstalledAt is { } installed && installed > latestPlay)
            .OrderByDescending(i => times(i).InstalledAt)
            .ToList();

        if (pinned.Count == 0)
        {
            return items.ToList();
        }

        // Set membership relies on T's equality; two equal items would both be treated as pinned
        // and neither would appear in the remaining list.
        var freshSet = new HashSet<T>(pinned);
        return pinned.Concat(items.Where(i => !freshSet.Contains(i))).ToList();
    }

    /// <summary>
    /// Live downloads lead the list. The order within the downloads and within
    /// the rest is the list's own.
    /// </summary>
    public static List<T> PinLiveDownloads<T>(IReadOnlyList<T> items, Func<T, bool> isDownloading)
    {
        var ordered = items.Where(isDownloading).ToList();

        // When none or all are downloading the order cannot change, so a plain copy is returned.
        if (ordered.Count == 0 || ordered.Count == items.Count)
        {
            return items.ToList();
        }

        var liveSet = new HashSet<T>(ordered);
        return ordered.Concat(items.Where(i => !liveSet.Contains(i))).ToList();
    }

    /// <summary>
    /// Admitted entries go in front of the list, followed by the list in its
    /// original order; the result is at most <paramref name="max"/> entries
    /// when that is positive.
    /// </summary>
    public static List<T> AdmitLiveDownloads<T>(IReadOnlyList<T> items, IReadOnlyList<T> admitted, int max)
    {
        if (admitted.Count == 0)
        {
            return items.ToList();
        }

        // Admitted entries are not removed from items, so an entry present in both appears twice.
        // With max 5, 2 admitted and 6 items, 8 become 5.
        var merged = new List<T>(admitted);
        merged.AddRange(items);
        if (max > 0 && merged.Count > max)
        {
            merged.RemoveRange(max, merged.Count - max);
        }

        return merged;
    }

    private static void Truncate(List<object> items, int max)
    {
        if (max > 0 && items.Count > max)
        {
            items.RemoveRange(max, items.Count - max);
        }
    }
}
