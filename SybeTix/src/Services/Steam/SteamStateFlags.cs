using SybeTix.Models;

namespace SybeTix.Services.Steam;

/// <summary>The manifest's state bits, and the one place that projects them onto what a surface shows — the projection only; nothing here queues, pauses, repairs or uninstalls.</summary>
public static class SteamStateFlags
{
    /// <summary>
    /// Bit values as they appear in the manifest's StateFlags; other bits are ignored by the
    /// projection.
    /// </summary>
    public const int UpdateRequired = 2;
    public const int FullyInstalled = 4;
    public const int UpdateQueued = 8;
    public const int FilesMissing = 32;
    public const int FilesCorrupt = 128;
    public const int UpdateRunning = 256;
    public const int UpdatePaused = 512;
    public const int UpdateStarted = 1024;
    public const int Uninstalling = 2048;

    /// <summary>
    /// A total that falls from positive to 0 while the flags are exactly Started|Required, e.g.
    /// 1026, is treated as no reading rather than as a real total.
    /// </summary>
    public static bool IsNoReading(
        long? previousTotal,
        int flags,
        long? total) =>
        total is 0
        && previousTotal is > 0
        && flags == (UpdateStarted | UpdateRequired);

    public static bool Has(int flags, int bit) => (flags & bit) != 0;

    public static bool IsPaused(int flags) => Has(flags, UpdatePaused);

    /// <summary>The state a manifest's flags project onto, checked in order: <c>Uninstalling</c>; <c>FilesMissing</c> or <c>FilesCorrupt</c>; paused; a running job, installing with <c>FullyInstalled</c> clear and updating with it set; queued, or <c>UpdateRequired</c> alone; any other <c>UpdateRequired</c>; else none.</summary>
    public static GameUpdateState Map(int flags)
    {
        if (Has(flags, Uninstalling))
        {
            return GameUpdateState.Uninstalling;
        }
        // Repair comes before paused or running, so a corrupt game that is mid-update shows
        // NeedsRepair.
        if (Has(flags, FilesMissing) || Has(flags, FilesCorrupt))
        {
            return GameUpdateState.NeedsRepair;
        }
        if (Has(flags, UpdatePaused))
        {
            return GameUpdateState.Paused;
        }
        if (Has(flags, UpdateStarted) || Has(flags, UpdateRunning))
        {
            // FullyInstalled picks the label: with it set a job is an update, without it an
            // install.
            return Has(flags, FullyInstalled)
                ? GameUpdateState.Updating
                : GameUpdateState.Installing;
        }
        // UpdateRequired alone (flags == 2) means Steam has the work lined up, so it shows as
        // Queued.
        if (Has(flags, UpdateQueued) || flags == UpdateRequired)
        {
            return GameUpdateState.Queued;
        }
        // Reached only when UpdateRequired is mixed with bits that none of the checks above
        // handle, e.g. 6 with FullyInstalled.
        if (Has(flags, UpdateRequired))
        {
            return GameUpdateState.UpdateRequired;
        }
        return GameUpdateState.None;
    }
}
