namespace SybeTix.Services;

public enum RecentSelectionReason
{
    /// <summary>The user had not acted; the list opens on its first entry.</summary>
    ResetToFirst,

    /// <summary>The user acted and their entry was still present.</summary>
    Preserved,

    /// <summary>
    /// The user acted and their entry was gone; the selection fell to what the
    /// removal left in the same position, rather than to the top of the list.
    /// </summary>
    KeptNear,

    /// <summary>
    /// Nothing to carry — an empty list, or one where neither the entry nor a
    /// position near it could be found.
    /// </summary>
    DefaultedToFirst,
}

/// <summary>
/// Decides which Recent Games entry is selected after a rebuild.
/// </summary>
public static class RecentSelection
{
    /// <summary>
    /// The index to select and why; -1 when the list is empty.
    /// </summary>
    public static (int Index, RecentSelectionReason Reason) Choose(
        bool userMoved, int preservedIndex, int nearestIndex, int count)
    {
        // A non-positive count always gives -1, whatever the other arguments say.
        if (count <= 0)
        {
            return (-1, RecentSelectionReason.DefaultedToFirst);
        }

        // This check comes before userMoved, so with neither index found the reason is
        // DefaultedToFirst even when the user never moved.
        if (preservedIndex < 0 && nearestIndex < 0)
        {
            return (0, RecentSelectionReason.DefaultedToFirst);
        }

        if (!userMoved)
        {
            return (0, RecentSelectionReason.ResetToFirst);
        }

        if (preservedIndex < 0)
        {
            // Clamped because the nearest index can come from the longer list before removal. With
            // count 3 and nearest 5, index 2 is selected.
            return (Math.Clamp(nearestIndex, 0, count - 1), RecentSelectionReason.KeptNear);
        }

        return (preservedIndex, RecentSelectionReason.Preserved);
    }

    /// <summary>The short form of a reason used in log lines.</summary>
    public static string LogReason(RecentSelectionReason reason) => reason switch
    {
        RecentSelectionReason.Preserved => "preserved",
        RecentSelectionReason.KeptNear => "kept-near",
        RecentSelectionReason.ResetToFirst => "reset-first",
        _ => "default",
    };

    public static string AppliedLine(int index, string? key, string reason)
        => $"[RecentGames] selection applied idx={index} key={key ?? "none"} (reason={reason})";
}
