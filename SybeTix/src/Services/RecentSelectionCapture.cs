namespace SybeTix.Services;

/// <summary>
/// Finds an entry again after its collection has been rebuilt. Identity is the
/// entry's key.
/// </summary>
public static class RecentSelectionCapture
{
    /// <summary>
    /// The first entry whose key matches, case-insensitively; -1 for a null or
    /// empty key, which never matches an entry.
    /// </summary>
    public static int IndexOfKey<T>(
        IReadOnlyList<T> items, string? key, Func<T, string?> keyOf)
    {
        // Blank keys are refused up front, so an entry whose own key is empty can never be chosen
        // as the match.
        if (string.IsNullOrEmpty(key))
        {
            return -1;
        }

        for (var i = 0; i < items.Count; i++)
        {
            // Ordinary-case comparison matches the case-insensitive key sets used by RecentsMerge
            // and InstallStampLedger.
            if (string.Equals(keyOf(items[i]), key, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }
}
