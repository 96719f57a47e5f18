using System;
using System.Globalization;
namespace SybeTix.Services;

/// <summary>The text fields and playtimes of a game's overview metadata.</summary>
public sealed record GameMetadataText(
    string? Description,
    string? Developer,
    string? Publisher,
    string? ReleaseDate,
    string? Genre,
    int PlaytimeMain,
    int PlaytimeExtra,
    int PlaytimeCompletionist)
{
    /// <summary>False for blank values and the "N/A" placeholder.</summary>
    public static bool HasValue(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && !string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether any field holds a value worth showing.</summary>
    public bool HasAny => HasValue(Description) || HasValue(Developer) || HasValue(Publisher)
        || HasValue(ReleaseDate) || HasValue(Genre)
        || PlaytimeMain > 0 || PlaytimeExtra > 0 || PlaytimeCompletionist > 0;

    /// <summary>A yyyy-MM-dd date as "MMM dd, yyyy"; "N/A" when blank or unparsable.</summary>
    public static string NormalizeReleaseDate(string? serverDate)
    {
        // The exact format rejects unpadded dates, so "2023-4-5" gives "N/A". The value is trimmed
        // before parsing.
        if (string.IsNullOrWhiteSpace(serverDate)
            || !DateTime.TryParseExact(serverDate.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
            return "N/A";
        // Invariant culture keeps English month names: "2023-04-05" gives "Apr 05, 2023".
        return date.ToString("MMM dd, yyyy", CultureInfo.InvariantCulture);
    }
}
