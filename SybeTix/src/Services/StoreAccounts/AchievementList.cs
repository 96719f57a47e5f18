using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// <b>The pure achievement list rules</b>: which achievements are visible, how they are ordered per tab,
/// and the count and points shown in the header.
/// </summary>
public static partial class AchievementList
{
    /// <summary>The tab-aware filtered list: unlocked first (newest first), then in progress (most progress first), then locked.</summary>
    public static List<Achievement> Arrange(IEnumerable<Achievement> all, AchievementTab tab)
    {
        // Revoked achievements are dropped before tab filtering, so they never appear in any tab.
        var visible = Visible(all);
        return visible
            .Where(a => tab switch
            {
                AchievementTab.Unlocked => IsUnlocked(a),
                AchievementTab.Locked => !IsUnlocked(a),
                _ => true,
            })
            .OrderBy(Group)
            .ThenByDescending(a => IsUnlocked(a) ? a.UnlockedAt ?? DateTime.MinValue : DateTime.MinValue)
            .ThenByDescending(a => ShowsProgress(a) ? a.Progress!.Value.Fraction : 0)
            // stable: ties keep incoming order
            .ToList();
    }

    /// <summary>
    /// The header count line's numbers: achieved and total count the same visible list the renderer shows.
    /// </summary>
    public static (int Unlocked, int Total) Count(IEnumerable<Achievement> all)
    {
        var visible = Visible(all);
        // Both counts use the visible list, so revoked unlocked achievements raise neither number.
        return (visible.Count(IsUnlocked), visible.Count);
    }

    /// <summary>
    /// The earned and maximum points over the visible list; HasScores tells whether any achievement has a point value.
    /// </summary>
    public static (int Earned, int Max, bool HasScores) Points(IEnumerable<Achievement> all)
    {
        // A null score counts as 0, so HasScores is needed to tell "no points" from "zero points".
        var visible = Visible(all);
        return (
            visible.Where(IsUnlocked).Sum(a => a.Score ?? 0),
            visible.Sum(a => a.Score ?? 0),
            visible.Any(a => a.Score != null));
    }

    /// <summary>Sort group: unlocked, then showing progress, then the rest.</summary>
    private static int Group(Achievement a) => IsUnlocked(a) ? 0 : ShowsProgress(a) ? 1 : 2;

    public static bool IsUnlocked(Achievement a) => a.State == AchievementState.Achieved;
    /// <summary>
    /// Secret achievements are masked only until they are unlocked.
    /// </summary>
    public static bool IsMasked(Achievement a) => a.IsSecret && !IsUnlocked(a);
    /// <summary>Every achievement that is not revoked.</summary>
    public static List<Achievement> Visible(IEnumerable<Achievement> all) => all.Where(a => !a.IsRevoked).ToList();
}

/// <summary>Which achievements a tab shows.</summary>
public enum AchievementTab { All, Unlocked, Locked }
