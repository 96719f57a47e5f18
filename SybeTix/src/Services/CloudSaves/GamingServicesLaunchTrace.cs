using System;

namespace SybeTix.Services.CloudSaves;

/// <summary>
/// Reads the Gaming Services launch trace (<c>GamingServicesUITraces_*.txt</c>) and reports where a game's launch
/// is in its cloud-save sync.
///
/// <para><b>What the cases look like:</b></para>
/// <code>
///  already up to date   [CLOUD_SAVES_STATE] Cloud save status is up-to-date. Skipping sync operation.
///  a sync completed     [SMS] Transitioning from: SyncingCloudSaves to: Completed
///  a sync started       [SMS] Transitioning from: ... to: SyncingCloudSaves
/// </code>
/// </summary>
public static class GamingServicesLaunchTrace
{
    /// <summary>Glob for the trace files the caller enumerates.</summary>
    public const string FilePattern = "GamingServicesUITraces_*.txt";

    /// <summary>
    /// The phase the trace determines, for the package named by <paramref name="packageFamilyName"/>.
    /// A skip message wins over a later completed transition.
    /// </summary>
    /// <returns>The phase and the trimmed evidence line, or a short explanation when nothing was found.</returns>
    public static (XboxLaunchSyncPhase Phase, string Evidence) Read(string text, string packageFamilyName)
    {
        if (string.IsNullOrEmpty(text)) return (XboxLaunchSyncPhase.NotSeen, "empty trace");

        if (!NamesPackage(text, packageFamilyName))
            return (XboxLaunchSyncPhase.NotSeen, "trace is another package's");

        XboxLaunchSyncPhase phase = XboxLaunchSyncPhase.NotSeen;
        string evidence = "no cloud-save step yet";

        // Lines are scanned in order and the last matching line sets the evidence; a later Syncing
        // start overrides an earlier Done.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.Contains("[CLOUD_SAVES_STATE]", StringComparison.Ordinal)
                && line.Contains("Skipping sync", StringComparison.Ordinal))
            {
                phase = XboxLaunchSyncPhase.Skipped;
                evidence = line.Trim();
            }
            else if (line.Contains("[SMS] Transitioning from: SyncingCloudSaves to:", StringComparison.Ordinal))
            {
                // A skip stays sticky against a completed transition, but not against a later sync
                // start.
                if (phase != XboxLaunchSyncPhase.Skipped) phase = XboxLaunchSyncPhase.Done;
                evidence = line.Trim();
            }
            else if (line.Contains("[SMS] Transitioning from:", StringComparison.Ordinal)
                     && line.TrimEnd().EndsWith("to: SyncingCloudSaves", StringComparison.Ordinal))
            {
                phase = XboxLaunchSyncPhase.Syncing;
                evidence = line.Trim();
            }
        }
        return (phase, evidence);
    }

    /// <summary>
    /// Whether the trace belongs to <c>packageFamilyName</c>: the identity in the first
    /// <c>[BRIDGE] InitializeAsync: Called (</c> line must start with the family's name and end with its
    /// publisher id (the part after the last underscore).</summary>
    public static bool NamesPackage(string text, string packageFamilyName)
    {
        int underscore = packageFamilyName.LastIndexOf('_');
        // Zero rejects a family name that starts with its underscore, leaving an empty name.
        if (underscore <= 0) return false;
        string name = packageFamilyName.Substring(0, underscore);
        string publisher = packageFamilyName.Substring(underscore + 1);
        const string marker = "[BRIDGE] InitializeAsync: Called (";
        // Only the first marker is checked; a trace naming several packages is judged by its
        // first.
        int at = text.IndexOf(marker, StringComparison.Ordinal);
        if (at < 0) return false;
        int end = text.IndexOfAny(new[] { ',', ')' }, at + marker.Length);
        if (end < 0) return false;
        string id = text.Substring(at + marker.Length, end - at - marker.Length).Trim();
        return id.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)
            && id.EndsWith("__" + publisher, StringComparison.OrdinalIgnoreCase);
    }
}
