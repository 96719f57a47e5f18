using System;
using System.Collections.Generic;
using System.Linq;
namespace SybeTix.Services;
/// <summary>
/// Latest-wins change detection for a shown row. <see cref="NeedsRedraw"/> answers yes exactly
/// when the built row differs from what is already drawn, so a newer build paints while a
/// rebuild of the same row stays discarded.
/// </summary>
public sealed class RecentRowComposition
{
    /// <summary>
    /// Starts as a value that a joined key list would not normally produce, so the first
    /// NeedsRedraw call reports a change.
    /// </summary>
    private string _applied = "\0unset";

    /// <summary>
    /// Whether the shown row should be repainted with <paramref name="builtKeys"/>. True when
    /// it now holds different games than the drawn row. The applied value then becomes the
    /// built row, so a rebuild of the same game does not ask again.
    /// </summary>
    public bool NeedsRedraw(string builtKeys)
    {
        // Keys that differ only by case count as the same row: "A|b" against "a|B" gives no
        // redraw.
        if (string.Equals(builtKeys, _applied, StringComparison.OrdinalIgnoreCase)) return false;
        _applied = builtKeys;
        return true;
    }

    /// <summary>
    /// Called when the row is done drawing for <paramref name="liveKeys"/>: the drawn row is
    /// now that row, so a rebuild for the same game does not ask to redraw again.
    /// </summary>
    public void Shown(string liveKeys) => _applied = liveKeys;

    /// <summary>
    /// Stable identity for a row: its entries' keys in order. Two reads of the same underlying
    /// row compare equal.
    /// </summary>
    public static string Keys<T>(IEnumerable<T> row, Func<T, string> keyOf)
        => string.Join("|", row.Select(keyOf));
}
