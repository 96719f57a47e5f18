using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SybeTix.Services.CloudSaves;

/// <summary>Who keeps a game's saves.</summary>
public enum CloudSaveProvider
{
    Xbox,
    Steam
}

/// <summary>What the game's saves did across the last account sync.</summary>
public enum CloudSaveState
{
    /// <summary>No verdict has been made.</summary>
    None,
    /// <summary>Every save is on the account.</summary>
    Synced,
    /// <summary>The state could not be established.</summary>
    Unknown,
    /// <summary>Saves are still queued for upload after the session went offline.</summary>
    Pending,
    /// <summary>A sync is running now.</summary>
    Syncing,
    /// <summary>The local and the account's saves disagree.</summary>
    Conflict,
    /// <summary>The last sync failed.</summary>
    Failed,
    /// <summary>Cloud saves are off for the game.</summary>
    Disabled
}

/// <summary>
/// One game's save-sync verdict plus the provenance behind it. <see cref="Cause"/> is not
/// shown in the UI; it is written to the diagnostics.
/// </summary>
public record struct CloudSaveStatus(CloudSaveState State, DateTime? SyncedAt, string Cause, bool UploadObserved = false)
{
    /// <summary>
    /// No timestamp goes with an unknown verdict; the cause string is the only record of why.
    /// </summary>
    public static CloudSaveStatus Unknown(string cause) => new(CloudSaveState.Unknown, null, cause);

    // State and timestamp both compare. The provenance string rides along with the verdict
    // and does not change what is shown.
    public bool SameAs(CloudSaveStatus other) => State == other.State && SyncedAt == other.SyncedAt;
}

/// <summary>
/// The date formatting a gamepage badge needs, taken from the culture's own patterns
/// instead of being left to the framework.
/// </summary>
public static class CloudSaveDates
{
    /// <summary>
    /// Today is the time alone, an earlier day this year the locale's short date without its
    /// year, anything older the short date with a two-digit year.
    /// </summary>
    public static string When(DateTime at, DateTime now, CultureInfo culture, bool twentyFourHour = false)
    {
        // Patterns come from the culture passed in, not the current thread culture.
        DateTimeFormatInfo format = culture.DateTimeFormat;
        // Same calendar day only; a sync just before midnight shows as a date once the day rolls
        // over.
        if (at.Date == now.Date)
            return at.ToString(twentyFourHour ? "HH:mm" : Custom(format.ShortTimePattern), culture);

        // For "dd.MM.yyyy" this gives "dd.MM" this year and "dd.MM.yy" for an older year.
        string pattern = at.Year == now.Year ? WithoutYear(format.ShortDatePattern) : TwoDigitYear(format.ShortDatePattern);
        // A pattern cut to one character by WithoutYear would otherwise be read as a standard
        // format.
        return at.ToString(Custom(pattern), culture);
    }

    /// <summary>The pattern with its year field and the separator that would then hang off the
    /// side both removed ("dd.MM" of "dd.MM.yyyy", "M/d" of "yyyy/M/d"), whichever side the
    /// culture writes the year on.</summary>
    public static string WithoutYear(string pattern) =>
        Regex.Replace(pattern, "^y+[^dM]*|[^dM]*y+", string.Empty).Trim();

    /// <summary>Any year field cut back to two digits.</summary>
    public static string TwoDigitYear(string pattern) => Regex.Replace(pattern, "y+", "yy");

    // A single-character pattern handed over bare is taken as a standard format; the % prefix
    // makes it a custom one.
    private static string Custom(string pattern) => pattern.Length == 1 ? "%" + pattern : pattern;
}
