/*
 * Formats store statistics for a given culture as grouped whole numbers, done/total ratios,
 * percentages and point counts.
 */
using System.Globalization;

namespace SybeTix.Services.StoreAccounts;

public static class StoreStatsFormat
{
    public static string Number(int value, CultureInfo culture) =>
        value.ToString("N0", culture);

    public static string Ratio(int done, int total, CultureInfo culture) =>
        $"{Number(done, culture)} / {Number(total, culture)}";

    public static string WholePercent(double fraction, CultureInfo culture) =>
        fraction.ToString("P0", culture);

    /// <summary>
    /// Rarity arrives on a 0–100 scale while P1 expects a fraction, so 12.5 is divided to 0.125 and
    /// formats as 12.5 percent in the culture's style; WholePercent instead takes a fraction
    /// already.
    /// </summary>
    public static string Rarity(double globalPercent, CultureInfo culture) =>
        (globalPercent / 100.0).ToString("P1", culture);

    /// <summary>
    /// The grouped number is passed as argument {0} to localizedPattern.
    /// </summary>
    public static string Points(int points, string localizedPattern, CultureInfo culture) =>
        string.Format(culture, localizedPattern, Number(points, culture));
}
