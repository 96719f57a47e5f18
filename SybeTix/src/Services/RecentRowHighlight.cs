namespace SybeTix.Services;

/// <summary>
/// Which recent-row entry should be highlighted after navigation or a state
/// change, so that exactly one entry is lit at a time.
/// </summary>
public static class RecentRowHighlight
{
    /// <summary>
    /// Drives every entry's selected flag to true exactly at <paramref name="index"/>,
    /// clamped into the list, through the two callbacks. An existing highlight
    /// off target is cleared first, and the target is set only when it is not already
    /// set — so a rebuild that lands on the same index settles without a
    /// clear-then-set.
    /// </summary>
    /// <returns>The highlighted index; -1 when there are no entries.</returns>
    public static int SelectOnly(
        int count,
        int index,
        Func<int, bool> isSelected,
        Action<int, bool> setSelected)
    {
        if (count <= 0)
        {
            return -1;
        }

        // An out-of-range request still lights an entry: -4 becomes 0, and 9 with count 3 becomes
        // 2.
        var target = Math.Clamp(index, 0, count - 1);

        for (var i = 0; i < count; i++)
        {
            // Clearing happens before setting, so at no point are two entries lit together.
            if (i != target && isSelected(i))
            {
                setSelected(i, false);
            }
        }

        if (!isSelected(target))
        {
            setSelected(target, true);
        }

        return target;
    }
}
