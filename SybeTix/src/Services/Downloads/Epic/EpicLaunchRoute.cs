namespace SybeTix.Services.Downloads.Epic;

public static class EpicLaunchRule
{
    /// <summary>
    /// The source is matched without case and the installer marker exactly, so "epic" matches but
    /// "obdavel" does not.
    /// </summary>
    public static bool IsObdaVelCopy(string librarySource, string installedBy) =>
        string.Equals(librarySource, "Epic", StringComparison.OrdinalIgnoreCase)
        && string.Equals(installedBy, EpicInstalledGames.InstalledByObdaVel, StringComparison.Ordinal);
}

public static class EnrichedFoldRule
{
    public static EnrichedFold Decide(string rawSource, string? rawInstalledBy, string? holderSource)
    {
        // A ObdaVel copy folds only into a holder from the same source; otherwise it is kept
        // apart. Anything else is left as before.
        if (EpicLaunchRule.IsObdaVelCopy(rawSource, rawInstalledBy))
            return string.Equals(holderSource, rawSource, StringComparison.OrdinalIgnoreCase)
                ? EnrichedFold.FoldAndMarkObdaVel
                : EnrichedFold.KeepApart;

        return EnrichedFold.AsBefore;
    }
}
