using System;

namespace SybeTix.Services;

/// <summary>
/// Which folder a game is keyed by when the stored folder and the latest scan disagree.
///
/// Two things can say where a game is installed: the <c>InstallFolder</c> stored for it,
/// and the outcome of the latest scan. The stored folder wins while it still exists as a
/// real folder. The scan only steps in when the stored value is empty or gone, and only
/// with a folder that exists itself.
///
/// A folder that does not exist is never returned: <c>Directory.Exists</c> is false both
/// for a genuine removal and for a drive that is simply not there yet.
///
/// Kept apart from the view and the database so every caller applies the same rule.
/// </summary>
public static class InstallFolderRule
{
    /// <summary>
    /// True when a game should end this pass with a different <c>InstallFolder</c> -
    /// one was found and differs from what is stored. Comparison is
    /// case-insensitive because that is how the whole application treats a Windows
    /// path, so the same folder cannot look "changed" because of how it was typed.
    /// </summary>
    public static bool ShouldReplace(string? stored, string? scanned)
    {
        // An empty or whitespace scan result never counts as a replacement, so a scan that found
        // nothing cannot blank a stored folder.
        return !string.IsNullOrWhiteSpace(scanned) && !SamePath(stored, scanned);
    }

    /// <summary>
    /// True when two folder strings name the same place, ignoring case, surrounding
    /// whitespace and trailing separators. A null or empty value matches another empty
    /// one and nothing else.
    /// </summary>
    public static bool SamePath(string? a, string? b)
    {
        // Both sides go through the same trim, so "C:\Games\X\" and "c:\games\x" compare equal,
        // and null compares equal to "".
        return string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string Trim(string? path)
    {
        // Only trailing separators are removed; a drive root such as "C:\" becomes "C:", which
        // still compares consistently because both sides are trimmed alike.
        return (path ?? string.Empty).Trim().TrimEnd('\\', '/');
    }

    /// <summary>
    /// Decides which folder a game should be keyed by. Pure - no filesystem, no
    /// database - so every branch is testable without standing either up.
    /// </summary>
    /// <param name="stored">What <c>InstallFolder</c> holds right now.</param>
    /// <param name="storedExists">Whether that folder is reachable as a directory.
    /// Checked by the caller rather than here to keep this method free of the filesystem.</param>
    /// <param name="scanAvailable">True once a scan has completed. With it, "scanned says
    /// nothing" means "the last scan never found this game"; before any scan has run it
    /// only means "no scan has happened yet".</param>
    /// <param name="scanned">The folder the last scan found for this game, if any.</param>
    /// <param name="scannedExists">Whether the path found by the scan is still a folder.
    /// Checked for the same reason as <paramref name="storedExists"/>: a disconnected
    /// drive can still be named by a scan result, and the row must not be repointed at a
    /// path the application cannot use.</param>
    /// <param name="reason">Why the answer was reached, worded for a Debug trace.</param>
    /// <returns>The folder to use, or <c>null</c> when neither the stored value nor the
    /// scan gives a usable one.</returns>
    public static string? Choose(
        string? stored,
        bool storedExists,
        bool scanAvailable,
        string? scanned,
        bool scannedExists,
        out string reason)
    {
        // Whitespace counts as no stored folder, so the trace reads "no stored folder" rather than
        // naming a blank path.
        bool hasStored = !string.IsNullOrWhiteSpace(stored);

        // An existing stored folder wins even when the scan names another existing folder; the
        // scan is never consulted here.
        if (hasStored && storedExists)
        {
            reason = "stored folder exists";
            return stored;
        }

        // Reaching this branch means the stored value, if there is one, is not a
        // folder the application can use: it is empty or it no longer exists. Either
        // way the scan is all that is left to ask.
        string why = hasStored
            ? $"stored folder '{stored}' does not exist"
            : "no stored folder";

        // Before any scan has run, a missing stored folder may only be an offline drive, so
        // nothing is replaced yet.
        if (!scanAvailable)
        {
            reason = why + ", and no scan has completed yet to ask";
            return null;
        }

        if (string.IsNullOrWhiteSpace(scanned))
        {
            reason = why + ", and the last scan did not find this game";
            return null;
        }

        // A scan can name a folder that is not there: the drive it points at may be
        // offline. Repointing the row at it would save a path the application cannot
        // use, so no folder is given.
        if (!scannedExists)
        {
            reason = why + ", and the folder the last scan found, '" + scanned
                + "', does not exist either";
            return null;
        }

        // Only reached when the stored value is empty or gone and the scanned folder both exists
        // and is non-blank.
        reason = why + ", using the folder the last scan found";
        return scanned;
    }
}
