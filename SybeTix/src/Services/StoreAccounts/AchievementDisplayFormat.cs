using System;
using System.Globalization;
namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// How far the player is through a game's achievements and in which unit, rendered.
/// Every string is supplied by the caller.
/// </summary>
public static class AchievementDisplayFormat
{
    /// <summary>
    /// Any unit not listed, including the default, has no label key, so the caller draws no label.
    /// </summary>
    public static string? LabelKey(AchievementPointsUnit unit) => unit switch
    {
        AchievementPointsUnit.Gamerscore => "store_stats_gamerscore",
        AchievementPointsUnit.Xp => "store_stats_xp",
        _ => null,
    };

    public static string? PointsPatternKey(AchievementPointsUnit unit) => unit switch
    {
        AchievementPointsUnit.Gamerscore => "store_stats_points",
        AchievementPointsUnit.Xp => "store_stats_points_xp",
        _ => null,
    };

    /// <summary>
    /// Points alone; null when there are none to report or the unit has no wording.
    /// </summary>
    public static string? Points(int? score, AchievementPointsUnit unit,
        Func<string, string?> strings, CultureInfo culture)
    {
        // Only a null score is skipped; a score of zero is still formatted.
        if (score is not { } points) return null;
        // A missing pattern string yields null, so no points text is drawn for that unit.
        var pattern = PointsPatternKey(unit) is { } key ? strings(key) : null;
        return pattern is null
            ? null
            : StoreStatsFormat.Points(points, pattern, culture);
    }

    /// <param name="isPercent">True to show the fraction as a whole percent; false to show
    /// current of target. The fraction drives the bar either way, so both arrive together.</param>
    public static (string Text, double Fraction) Progress(
        Models.AchievementProgress progress, bool isPercent, CultureInfo culture)
        => (isPercent
                ? StoreStatsFormat.WholePercent(progress.Fraction, culture)
                : StoreStatsFormat.Ratio(progress.Current, progress.Target, culture),
            progress.Fraction);
}
