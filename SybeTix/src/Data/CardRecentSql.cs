using System;
using System.Collections.Generic;

namespace SybeTix.Data;

/// <summary>
/// SQL fragments and the slot computation for card game listings.
/// </summary>
internal static class CardRecentSql
{
    /// <summary>Last activity: last play (epoch ms), else sideload scan.</summary>
    public const string LastActivity = "max(COALESCE(LastPlayed, 0), COALESCE(InstalledAt, 0))";

    /// <summary>
    /// One card's installed, visible rows.
    /// Order is: last activity newest first (null last).
    /// </summary>
    public const string InstalledByActivity =
        "SELECT * FROM Games WHERE CardId = @CardId AND InstalledDevice = 1 AND IsHidden = 0 " +
        "ORDER BY " + LastActivity + " DESC, rowid;";

    /// <summary>
    /// Visible slots from rows already in <see cref="InstalledByActivity"/> order: every row
    /// whose id is not a hidden parent, in the given order.
    /// </summary>
    public static List<T> Slots<T>(
        IEnumerable<T> orderedRows,
        Func<T, int> dbId,
        ISet<int> hiddenParents)
    {
        // Input order is kept, so the SQL ordering decides slot order. Empty input gives an empty
        // list.
        var result = new List<T>();

        foreach (var g in orderedRows)
        {
            // hiddenParents must not be null, and dbId is called once per row. Ids 3, 5, 7 with
            // {5} give 3, 7.
            if (hiddenParents.Contains(dbId(g))) continue;
            result.Add(g);
        }

        return result;
    }
}
