using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Matching an owned row's title against a query, so a click lands on
/// the right row instead of the first one painted. Pure: the caller
/// supplies (id, title) pairs so this needs no UI types and is unit
/// tested directly.
/// </summary>
public static class OwnedTitleMatch
{
    /// <summary>
    /// Returns the row title to scroll to, or null if none fits. An
    /// exact (case-insensitive) title wins over a substring; a
    /// substring hit is taken only when it is unambiguous, so a vague
    /// query scrolls nowhere rather than to whichever string happens to
    /// come first.
    /// </summary>
    public static (string Id, string Title)? Resolve(
        string query, IReadOnlyList<(string Id, string Title)> owned, out List<(string Id, string Title)> candidates)
    {
        // Only the query and the titles are trimmed; ids are passed through as given.
        var q = query.Trim();
        var titled = owned
            .Where(o => !string.IsNullOrWhiteSpace(o.Id) && !string.IsNullOrWhiteSpace(o.Title))
            .Select(o => (o.Id, o.Title.Trim()))
            .ToList();

        // Two rows with the same exact title make the result null, with both left in candidates
        // for the caller.
        candidates = titled.Where(o => string.Equals(o.Item2, q, StringComparison.OrdinalIgnoreCase)).ToList();
        // An empty query skips the substring pass, since every title would contain it.
        if (candidates.Count == 0 && q.Length > 0)
            candidates = titled.Where(o => o.Item2.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // Example: query "halo" against "Halo 2" and "Halo 3" gives two candidates and null.
        return candidates.Count == 1 ? candidates[0] : null;
    }
}
