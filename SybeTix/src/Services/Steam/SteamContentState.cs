namespace SybeTix.Services.Steam;

/// <summary>The kind of a content_log.txt line (SteamContentLog.Parse).</summary>
public enum SteamLogKind
{
    Other,
    DownloadRate,
    UpdateStarted,
    AppUpdate,
    UpdateCanceled,
    SchedulerFinished,
    StateChanged
}

/// <summary>Where a download stands as the content log tells it (SteamContentLogReader).</summary>
public enum SteamContentState
{
    Downloading,
    Paused,
    Installing,
    Finished
}

/// <summary>What reading an app's manifest found: a reading, the manifest gone, or nothing usable.</summary>
public enum ManifestReadKind
{
    NoReading,
    Read,
    Gone
}
