using System.Globalization;

namespace SybeTix.Services;

/// <summary>
/// The pure rules behind the top bar's disk indicator: when a disk counts as
/// low, how a size reads, what kind a removable volume is, the drives' show
/// order and how many of them fit.
/// </summary>
public static class DiskSpaceRules
{
    /// <summary>A disk is low below this free fraction…</summary>
    public const double LowFraction = 20.0 / 200.0;

    /// <summary>…or below this many free bytes (20 GB).</summary>
    public const long LowBytes = 20L * 1024 * 1024 * 1024;

    /// <summary>A drive's free space has to move more than this (1 GiB) before a new reading is logged.</summary>
    public const long LogDeltaBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Binary gigabytes: FormatSize divides by this, so "GB" and "TB" here are powers of 1024.
    /// </summary>
    private const double GiB = 1024.0 * 1024 * 1024;

    /// <summary>Give up on one drive's read after this long.</summary>
    public static readonly TimeSpan PerDriveTimeout = TimeSpan.FromSeconds(2);

    /// <summary>How often the indicator re-reads while a download is in flight.</summary>
    public static readonly TimeSpan DownloadRefresh = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Either test alone marks a disk low: a 100 GiB drive with 15 GiB free is low by bytes even
    /// though it is 15% free. A zero total leaves only the byte test.
    /// </summary>
    public static bool IsLow(long freeBytes, long totalBytes) =>
        freeBytes < LowBytes || (totalBytes > 0 && freeBytes < totalBytes * LowFraction);

    /// <summary>907 GB, 469.2 GB, 4.3 TB: one decimal below 100 GB, above 1 TiB in TB, clipped so the top bar never over-promises.</summary>
    public static string FormatSize(long bytes, CultureInfo culture)
    {
        // Negative sizes read as 0 GB rather than a negative figure.
        double gigabytes = Math.Max(0, bytes) / GiB;

        // Strictly above 1024 GiB, so exactly 1 TiB still reads "1024 GB".
        if (gigabytes > 1024)
            return (gigabytes / 1024).ToString("0.0", culture) + " TB";

        // From 100 GiB up the decimals are dropped by flooring, so 907.9 GiB reads "907 GB", never
        // rounded up.
        if (gigabytes >= 100)
            return Math.Floor(gigabytes).ToString("0", culture) + " GB";

        // Floored to one decimal: 469.29 GiB reads "469.2 GB".
        return (Math.Floor(gigabytes * 10) / 10).ToString("0.0", culture) + " GB";
    }

    /// <summary>What the system says a removable volume is when it can be asked; an unasked or unknown bus is a plain <see cref="DiskKind.Removable"/>.</summary>
    public static DiskKind ClassifyRemovable(int? busType, bool knownCard) => knownCard
        ? DiskKind.Card
        : busType switch { BusTypeUsb => DiskKind.Usb, BusTypeSd or BusTypeMmc => DiskKind.Card, _ => DiskKind.Removable };

    /// <summary>The storage bus types the system reports for USB and for a removable card.</summary>
    public const int BusTypeUsb = 7, BusTypeSd = 12, BusTypeMmc = 13;

    /// <summary>System first, then the cards, then every other drive, each group by its root.</summary>
    public static List<DiskInfo> Order(IEnumerable<DiskInfo> drives) => drives
        .OrderBy(d => d.Kind switch { DiskKind.System => 0, DiskKind.Card => 1, _ => 2 })
        .ThenBy(d => d.Root, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>How many of the leading drives are always shown: the system and the cards.</summary>
    public static int Mandatory(IReadOnlyList<DiskInfo> ordered) =>
        ordered.Count(d => d.Kind is DiskKind.System or DiskKind.Card);

    /// <summary>
    /// How many drives fit in the pill: the mandatory ones always plus as many
    /// more as fit the available space, with room left over for the "+N"
    /// whenever a drive stays hidden.
    /// </summary>
    public static int Fit(IReadOnlyList<double> widths, double spacing, double plusWidth, double available, int mandatory)
    {
        // Mandatory drives are always counted, even when they alone overflow the available width.
        int shown = Math.Min(mandatory, widths.Count);
        double used = 0;
        for (int i = 0; i < shown; i++)
            used += widths[i] + (i > 0 ? spacing : 0);

        for (int i = shown; i < widths.Count; i++)
        {
            // Spacing only goes between drives, never before the first one.
            double next = used + (i > 0 ? spacing : 0) + widths[i];
            // The last drive needs no "+N" after it; any earlier one must leave room for spacing
            // plus the "+N" in case later drives stay hidden. Widths 100, 100, spacing 8, plus 30,
            // available 240: the first fits at 138, the second needs 208 and fits as the last.
            double afterIt = i == widths.Count - 1 ? next : next + spacing + plusWidth;
            // Stops at the first drive that doesn't fit, so later narrower drives never skip ahead
            // and the shown ones stay a prefix of the order.
            if (afterIt > available)
                break;
            used = next;
            shown = i + 1;
        }

        return shown;
    }

    /// <summary>
    /// Whether a new reading should be logged: the first one, a drive arriving
    /// or leaving, or any drive's free space having moved past 1 GiB since the
    /// last logged one.
    /// </summary>
    public static bool ShouldLog(IReadOnlyList<DiskInfo>? previous, IReadOnlyList<DiskInfo> current)
    {
        if (previous == null)
            return true;

        // Roots compare without case, matching Order. Two drives with the same root would throw
        // here.
        var before = previous.ToDictionary(d => d.Root, StringComparer.OrdinalIgnoreCase);
        // Same count and every current root known means the same set of drives, so the lookup
        // below can't miss.
        if (before.Count != current.Count || current.Any(d => !before.ContainsKey(d.Root)))
            return true;

        // Strictly more than 1 GiB of change in either direction is needed.
        return current.Any(d => Math.Abs(d.FreeBytes - before[d.Root].FreeBytes) > LogDeltaBytes);
    }
}
