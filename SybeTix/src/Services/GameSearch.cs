using System.Text;

namespace SybeTix.Services;

/// <summary>
/// The pure half of the library search: the folding and tiering that ranks a game list
/// for a live search box. No database, no UI.
/// </summary>
/// <remarks>
/// Three tiers:
///   0  the title starts with the query ("forza" in "Forza Horizon 5")
///   1  the query starts at a word boundary inside the title ("horizon" in "Forza Horizon 5")
///   2  the query appears mid-word ("mon" in "Pokemon Stadium 2"; ranked last, still found)
///   omitted: no match.
/// Titles with the query as a free-standing word outrank titles that merely contain it
/// mid-word: the word matches are the intent, the accidental ones are the fallback.
/// </remarks>
public static class GameSearch
{
    /// <summary>Tier sentinel for a title that does not match.</summary>
    public const int NoMatch = -1;

    /// <summary>
    /// A title or query reduced to a comparable form: lower case, one space between words,
    /// Unicode letters and digits only, so punctuation neither matches nor blocks a match.
    /// Diacritics are folded ('é' and 'E' compare equal) by FormD over FormC: NFD keeps the
    /// mark in a separate combining code point (FormC composes it back into a single char),
    /// so 'non-spacing mark' strips it. Apostrophes are dropped, so possessives join their
    /// word: "Assassin's Creed" is found by "assassins".
    /// </summary>
    public static string Normalize(string text)
    {
        if (String.IsNullOrWhiteSpace(text))
        {
            return String.Empty;
        }
        // Decomposing first puts each accent in its own code point, so the mark test below can
        // drop it while the base letter stays.
        string decomposed = text.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder(decomposed.Length);
        bool spacePending = false;
        foreach (char c in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    == System.Globalization.UnicodeCategory.NonSpacingMark
                || c == '\'' || c == '\u2019')
            {
                // Marks and apostrophes are skipped without setting spacePending, so "assassin's"
                // stays one word, "assassins", rather than becoming "assassin s".
                continue;
            }
            // Surrogate halves are kept as they are: Char.IsLetterOrDigit judges a single UTF-16
            // unit and would drop both halves of a character outside the BMP.
            if (Char.IsLetterOrDigit(c) || Char.IsSurrogate(c))
            {
                // A run of separators collapses into one space, and none is written before the
                // first kept character or after the last one. So " -Halo- 3 " becomes "halo 3".
                if (spacePending && builder.Length > 0)
                {
                    builder.Append(' ');
                }
                spacePending = false;
                builder.Append(Char.ToLowerInvariant(c));
            }
            else
            {
                spacePending = true;
            }
        }
        // Recomposing lets characters whose marks were not stripped (spacing marks, for example)
        // compare in composed form.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Which tier a normalized title falls into for a normalized query: 0, 1 or 2, else <see cref="NoMatch"/>.</summary>
    public static int Tier(string normalizedTitle, string normalizedQuery)
    {
        // An empty query would match at index 0 in every title, so it is refused here before the
        // search runs.
        if (normalizedQuery.Length == 0)
        {
            return NoMatch;
        }
        int index = normalizedTitle.IndexOf(normalizedQuery, StringComparison.Ordinal);
        if (index < 0)
        {
            return NoMatch;
        }
        if (index == 0)
        {
            return 0;
        }
        // Only the first hit can be at index 0, so every hit checked in this loop has index > 0.
        // It keeps stepping to later hits, so "mon" in "pokemon monster" finds the word start at 8
        // and is tier 1, not 2.
        while (index > 0)
        {
            if (normalizedTitle[index - 1] == ' ')
            {
                return 1;
            }
            // Searching from index + 1 also finds overlapping hits, for example "aa" at 0, 1 and 2
            // in "aaaa".
            index = normalizedTitle.IndexOf(normalizedQuery, index + 1, StringComparison.Ordinal);
        }
        return 2;
    }

    /// <summary>
    /// Orders a list by how well it matches the query, best first: tier, then installed
    /// ahead of not, then title by the given comparer, then the incoming order as the
    /// final, stable tie-break.
    /// </summary>
    /// <remarks>
    /// Between two titles that match equally well, the installed copy comes first.
    /// An empty query ranks nothing: this returns an empty list rather than restating the input.
    /// </remarks>
    public static List<T> Rank<T>(
        IReadOnlyList<T> items,
        string query,
        Func<T, string> title,
        Func<T, bool> installed,
        IComparer<string>? titleComparer)
    {
        // The query is normalized once here, and each title is normalized per item below, so both
        // sides go through the same folding.
        string normalizedQuery = Normalize(query);
        List<(T Item, int Tier, bool Installed, string Title, int Index)> matches = new List<(T, int, bool, string, int)>();
        if (normalizedQuery.Length == 0)
        {
            // An empty query returns a fresh empty list, never the input.
            return new List<T>();
        }
        for (int i = 0; i < items.Count; i++)
        {
            // A null title counts as empty, so that row simply fails to match.
            string itemTitle = title(items[i]) ?? String.Empty;
            int tier = Tier(Normalize(itemTitle), normalizedQuery);
            if (tier == NoMatch)
            {
                continue;
            }
            // The original position i is kept for the final tie-break, so rows that compare equal
            // on everything else keep their incoming order.
            matches.Add((items[i], tier, installed(items[i]), itemTitle, i));
        }
        return matches
            .OrderBy(m => m.Tier)
            .ThenBy(m => m.Installed ? 0 : 1)
            .ThenBy(m => m.Title, titleComparer)
            .ThenBy(m => m.Index)
            .Select(m => m.Item)
            .ToList();
    }
}
